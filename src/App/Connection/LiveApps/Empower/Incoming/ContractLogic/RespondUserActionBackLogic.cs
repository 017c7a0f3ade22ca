/*
 * Steps a user action back: it looks up the action by the contract's id and awaits its BackAsync
 * before answering Ok.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondUserActionBackLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // If the id matches no UserAction, the UnknownAction answer is awaited and returned
        // instead, and nothing is stepped back.
        if (statusProvider.GetUserActionFromId(Contract.Id!) is not UserAction action)
        {
            return await UnknownAction(Contract.Id).ConfigureAwait(false);
        }

        await action.BackAsync().ConfigureAwait(false);
        return ContractResult.Ok;
    }
}
