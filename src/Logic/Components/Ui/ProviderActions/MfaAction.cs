namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a second factor: a code, a FIDO2 authenticator (with PIN) or a push approval.
/// </summary>
public class MfaAction : UserAction
{
    public string? Otp { get; set; }
    public string? Pin { get; set; }
    public bool Fido2 { get; set; }
    public bool Push { get; set; }
    public override string Type => "mfa";
}
