/*
 * Sets the contract's Pin on the EnterPasswordCertificatePinAction with the contract's id, through
 * the base AnswerAsync. The PIN is passed as it arrives, whereas the certificate login handler
 * builds a SecureString.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondEnterPasswordCertificatePinContractLogic : IncomingContractLogic<RespondCertificatePinContract>
{
    public RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<EnterPasswordCertificatePinAction>(statusProvider, Contract.Id, action => action.Pin = Contract.Pin);
}
