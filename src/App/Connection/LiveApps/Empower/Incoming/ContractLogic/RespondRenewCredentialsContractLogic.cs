/*
 * Sets the contract's Password on the RenewCredentialsAction with the contract's id, through the
 * base AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondRenewCredentialsContractLogic : IncomingContractLogic<RespondCredentialsContract>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<RenewCredentialsAction>(statusProvider, Contract.Id, action => action.Password = Contract.Password);
}
