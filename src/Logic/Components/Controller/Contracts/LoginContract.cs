namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of the authentication requests, built by the identity provider.
/// </summary>
public class LoginContract
{
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
}
