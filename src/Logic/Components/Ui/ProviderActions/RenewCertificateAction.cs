namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks to renew the sign-in with the client certificate.
/// </summary>
public class RenewCertificateAction : UserAction
{
    public override string Type => "renewCertificate";
}
