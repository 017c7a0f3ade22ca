/*
 * Starts an external login by copying the switch-user choice and the live app instance from the
 * contract onto the ExternalLoginAction. AnswerAsync gets no id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginSamlContractLogic : IncomingContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<ExternalLoginAction>(statusProvider, null, action =>
        {
            action.SwitchUser = Contract.SwitchUser;
            action.LiveAppInstance = Contract.LiveAppInstance;
        });
}
