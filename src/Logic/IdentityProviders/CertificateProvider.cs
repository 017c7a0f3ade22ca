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

    public override bool RequireUiAction => throw new NotImplementedException();

    public override void DiscardToken(bool value) => throw new NotImplementedException();

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();
}
