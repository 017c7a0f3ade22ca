/*
 * Sets the contract's Pin on the RenewCertificatePinAction with the contract's id, through the
 * base AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondRenewCertificatePinContractLogic : IncomingContractLogic<RespondCertificatePinContract>
{
    public RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<RenewCertificatePinAction>(statusProvider, Contract.Id, action => action.Pin = Contract.Pin);
}
