/*
 * Sets the contract's Password, as it arrives, on the EnterPasswordCredentialsAction with the
 * contract's id, through the base AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondEnterPasswordContractLogic : IncomingContractLogic<RespondCredentialsContract>
{
    public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<EnterPasswordCredentialsAction>(statusProvider, Contract.Id, action => action.Password = Contract.Password);
}
