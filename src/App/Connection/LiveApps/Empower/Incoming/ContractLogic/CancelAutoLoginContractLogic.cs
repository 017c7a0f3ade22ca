/*
 * Stops automatic sign-in. It turns off the provider's auto-login flag, clears AutoLoginOngoing on
 * every pending AuthenticationLoginAction, and then sends the current state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class CancelAutoLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelAutoLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = false;
        // OfType skips pending consumer actions of any other type; if none are pending, the loop
        // does nothing.
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<AuthenticationLoginAction>())
        {
            action.AutoLoginOngoing = false;
        }

        statusProvider.SendCurrentState();
        return Ok;
    }
}
