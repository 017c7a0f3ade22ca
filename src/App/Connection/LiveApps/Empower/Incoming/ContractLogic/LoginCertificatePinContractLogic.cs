/*
 * Delivers a PIN for a certificate login, or cancels the PIN prompt, through the base AnswerAsync
 * with no id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Security;

public class LoginCertificatePinContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<CertificateLoginAction>(statusProvider, null, action =>
        {
            // A cancel takes priority over any PIN that was sent: the action is told to cancel,
            // and Pin and ShowPinUi are left untouched.
            if (Contract.CancelPin)
            {
                action.SetCancelPin();
                return;
            }

            var pin = new SecureString();
            // A null Pin becomes an empty SecureString. The characters are copied one by one and
            // the string is then made read-only.
            foreach (var c in Contract.Pin ?? "")
            {
                pin.AppendChar(c);
            }
            pin.MakeReadOnly();
            action.Pin = pin;
            action.ShowPinUi = false;
        });
}
