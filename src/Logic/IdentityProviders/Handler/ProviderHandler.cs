namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the user actions an identity provider needs to renew its authentication.
/// </summary>
public class ProviderHandler
{
    public ProviderHandler(IdentityProvider identityProvider, bool usePinCaching, Components.Ui.ActionCenter actionCenter) => throw new NotImplementedException();

    public string? SamlAnswer => throw new NotImplementedException();

    public Task<Components.Ui.ProviderActions.LoginAction> AddLoginActionAsync(Func<Components.Ui.ProviderActions.LoginAction, Task<bool>> signInAsync) => throw new NotImplementedException();
}
