/*
 * Sets Fido2 and the contract's Pin together on the MfaAction with the contract's id, so both
 * arrive in one answer.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMfaFido2PinContractLogic : IncomingContractLogic<RespondMfaContract>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<MfaAction>(statusProvider, Contract.Id, action =>
        {
            action.Fido2 = true;
            action.Pin = Contract.Pin;
        });
}
