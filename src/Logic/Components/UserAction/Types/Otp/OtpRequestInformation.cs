namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; } = null!;
    public string Otp { get; set; } = "";
    /// <summary>
    /// The RADIUS challenge state, if the OTP answers one.
    /// </summary>
    public string? State { get; set; }
    public bool SendPassword { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public int Timeout { get; set; }

    // Logged, so the OTP itself is left out.
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, State: {State}, SendPassword: {SendPassword}, Push: {Push}, FIDO2: {FIDO2}, Timeout: {Timeout}";
}
