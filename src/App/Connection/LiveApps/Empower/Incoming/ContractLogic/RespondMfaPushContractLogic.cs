/*
 * Chooses push approval for the MfaAction with the contract's id by setting Push through the base
 * AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMfaPushContractLogic : IncomingContractLogic<UserActionContract>
{
    public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<MfaAction>(statusProvider, Contract.Id, action => action.Push = true);
}
