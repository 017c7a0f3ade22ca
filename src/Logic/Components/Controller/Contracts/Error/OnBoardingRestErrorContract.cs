namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// 412 body of an authentication request during on-boarding.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    public bool OtpRequired { get; set; }
    public string OtpMessage { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
}
