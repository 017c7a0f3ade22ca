namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of the authentication requests, built by the identity provider; only the fields of the
/// provider's kind are set.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; } = string.Empty;
    public DeviceInfo? DeviceInfo { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public SignedData? SignedData { get; set; }
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
}
