/*
 * Starts a certificate login through the base AnswerAsync with no id. It sets the action's
 * certificate thumbprint and copies the pin caching setting from the app settings.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginCertificateContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<CertificateLoginAction>(statusProvider, null, action =>
        {
            // The null-forgiving operator only silences the compiler; a null Thumbprint is passed
            // on as it is.
            action.SetCertificateThumbprint(Contract.Thumbprint!);
            action.UsePinCaching = statusProvider.AppSettings.PinCaching;
        });
}
