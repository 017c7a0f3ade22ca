/*
 * Reverses activation: it clears Active on the user action with the contract's id and sends the
 * new state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class DeactivateActionContractLogic : IncomingContractLogic<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // An unknown id returns the UnknownAction answer before anything changes, so no state is
        // sent.
        if (statusProvider.GetUserActionFromId(Contract.Id) is not UserAction action)
        {
            return UnknownAction(Contract.Id);
        }

        action.Active = false;
        statusProvider.SendCurrentState();
        return Ok;
    }
}
