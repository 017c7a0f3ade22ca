namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the user actions an identity provider needs to renew its authentication.
/// </summary>
public class ProviderHandler
{
}
