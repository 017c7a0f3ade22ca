namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply of the OTP initialization endpoints; Type selects the seed ("Secret", "RadiusChallenge",
/// "Push", "Fido2" or none when already initialized).
/// </summary>
public class OtpInitializationResponseContract
{
    public string? Type { get; set; }
    public string Secret { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string OtpAuthUrl { get; set; } = string.Empty;
    public string InputType { get; set; } = string.Empty;
    public string ResponseMessage { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string Challenge { get; set; } = string.Empty;
    public bool IsRegistrationFlow { get; set; }
}
