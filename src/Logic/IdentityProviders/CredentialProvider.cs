namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider authenticating with username and password.
/// </summary>
public class CredentialProvider : IdentityProvider
{
    public Credentials Credentials { get; set; } = new();

    public override bool RequireUiAction => throw new NotImplementedException();

    public override void DiscardToken(bool value) => throw new NotImplementedException();

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();
}
