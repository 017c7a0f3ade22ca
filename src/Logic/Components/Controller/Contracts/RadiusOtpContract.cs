namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// OTP answer to a RADIUS challenge; State ties it to the challenge.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    public string State { get; set; } = string.Empty;
}
