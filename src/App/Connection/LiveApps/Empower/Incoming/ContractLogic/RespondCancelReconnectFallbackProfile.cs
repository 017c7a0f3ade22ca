/*
 * Cancels a reconnect to a fallback profile by setting Cancel on the
 * ReconnectFallbackProfileAction with the contract's id, through the base AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondCancelReconnectFallbackProfile : IncomingContractLogic<RespondGenericContract>
{
    public RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<ReconnectFallbackProfileAction>(statusProvider, Contract.Id, action => action.Cancel = true);
}
