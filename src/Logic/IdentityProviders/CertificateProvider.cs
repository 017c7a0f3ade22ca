namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

/// <summary>
/// Identity provider authenticating with a client certificate. Not to be confused with
/// Shared.Client.Logic.Provider.CertificateProvider, which holds the CA and VPN certificates.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public SecureCertificate SecureCertificate { get; set; } = new();

    /// <summary>
    /// Data signed with the selected certificate for the next sign-in.
    /// </summary>
    public SignedData? SignedData { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken(bool discardSecrets)
    {
        SignedData = null;
        if (discardSecrets)
        {
            SecureCertificate.RemoveCertificatePin();
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = SignedData;
        return contract;
    }
}
