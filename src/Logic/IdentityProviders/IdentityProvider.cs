namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider of the controller, able to build the login contract for its kind of
/// authentication.
/// </summary>
public abstract class IdentityProvider
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether renewing the claims token needs the user (credentials, certificate pin, SAML ...).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Drops the per-user authentication data the provider holds; true also drops what could be
    /// reused for a silent sign-in (a password, a cached pin).
    /// </summary>
    public abstract void DiscardToken(bool discardSecrets);

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        new() { ProviderName = Name, DeviceInfo = deviceInfo };

    /// <summary>
    /// Picks the provider class by the contract's type (case-insensitive); kinds not named here
    /// (RADIUS, LDAP ...) authenticate with credentials.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject)
    {
        IdentityProvider provider = providerNameObject.Type.ToLowerInvariant() switch
        {
            "certificate" => new CertificateProvider(),
            "saml" or "external" => new SamlProvider(),
            _ => new CredentialProvider(),
        };
        provider.Id = providerNameObject.Id;
        provider.Name = providerNameObject.Name;
        return provider;
    }

    public override string ToString() => Name;
}
