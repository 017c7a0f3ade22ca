/*
 * Sets the contract's Pin as the Otp of the MfaAction with the contract's id, through the base
 * AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMfaContractLogic : IncomingContractLogic<RespondMfaContract>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<MfaAction>(statusProvider, Contract.Id, action => action.Otp = Contract.Pin);
}
