namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for the certificate PIN to renew the sign-in.
/// </summary>
public class RenewCertificatePinAction : UserAction
{
    public string? Pin { get; set; }
    public override string Type => "renewCertificatePin";
}
