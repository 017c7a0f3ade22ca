/*
 * Chooses FIDO2 for the MfaAction with the contract's id by setting Fido2 through the base
 * AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMfaFido2ContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondMfaFido2ContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<MfaAction>(statusProvider, Contract.Id, action => action.Fido2 = true);
}
