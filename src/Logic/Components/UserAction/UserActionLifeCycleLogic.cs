namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Turns consumables into user actions, and removes them again, for one session.
/// </summary>
public class UserActionLifeCycleLogic
{
    public UserActionLifeCycleLogic(Ui.ActionCenter actionCenter, IdentityProvider? identityProvider, Controller.IControllerApi controllerApi, IRemedyActionHandler remedyActionHandler)
    {
    }

    public Task RequestLoginMfaAsync(Types.Otp.IOtpSeed seed, string message, Func<string, Func<bool>, Task> loginWithOtpAsync) => throw new NotImplementedException();

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool value) => throw new NotImplementedException();

    /// <summary>
    /// Ends the pending token renewal; null when it ends without a result.
    /// </summary>
    public Task TokenRenewalResultAsync(object? result) => throw new NotImplementedException();

    public Task ConsumeAsync(IConsumable consumable) => throw new NotImplementedException();

    public Task RemoveRequestsAsync(Type userActionType) => throw new NotImplementedException();
}
