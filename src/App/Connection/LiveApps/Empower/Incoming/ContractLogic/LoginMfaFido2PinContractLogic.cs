/*
 * Works like the plain FIDO2 choice but also passes the contract's Pin, so Fido2 and Pin are set
 * together on the onboarding OTP login action.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginMfaFido2PinContractLogic : IncomingContractLogic<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<OnboardingOtpLoginAction>(statusProvider, null, action =>
        {
            action.Fido2 = true;
            action.Pin = Contract.Pin;
        });
}
