/*
 * Sets the contract's Reason on the ReasonAction with the contract's id, through the base
 * AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondReasonContractLogic : IncomingContractLogic<RespondReasonContract>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<ReasonAction>(statusProvider, Contract.Id, action => action.Reason = Contract.Reason);
}
