namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider of the controller, able to build the login contract for its kind of
/// authentication.
/// </summary>
public abstract class IdentityProvider
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether renewing the claims token needs the user (credentials, certificate pin, SAML ...).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Drops the per-user authentication data the provider holds.
    /// </summary>
    public abstract void DiscardToken(bool value);

    public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject) =>
        throw new NotImplementedException();

    public override string ToString() => Name;
}
