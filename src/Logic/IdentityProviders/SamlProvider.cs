namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider authenticating through a SAML identity provider in the browser.
/// </summary>
public class SamlProvider : IdentityProvider
{
    /// <summary>
    /// The identity provider's answer the browser brought back; good for one sign-in.
    /// </summary>
    public string? SamlResponse { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken(bool discardSecrets) => SamlResponse = null;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = SamlResponse;
        return contract;
    }
}
