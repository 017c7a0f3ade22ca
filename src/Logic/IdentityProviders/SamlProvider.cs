namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider authenticating through a SAML identity provider in the browser.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public string? SamlResponse { get; set; }

    public override bool RequireUiAction => throw new NotImplementedException();

    public override void DiscardToken(bool value) => throw new NotImplementedException();

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();
}
