/*
 * Copies the contract's Refresh value onto the certificate login action. AnswerAsync gets no id,
 * only the CertificateLoginAction type and the setter.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginCertificateRefreshLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<CertificateLoginAction>(statusProvider, null, action => action.Refresh = Contract.Refresh);
}
