/*
 * Confirms an enter-password-certificate action by passing its type and the contract's id to the
 * base AnswerAsync. No action property is changed.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondEnterPasswordCertificateContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<EnterPasswordCertificateAction>(statusProvider, Contract.Id);
}
