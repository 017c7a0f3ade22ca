/*
 * Fills the credentials login action from the contract: the username, the password, the
 * remember-me choice and whether stored credentials should be used.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using System.Text;

public class LoginCredentialsContractLogic : IncomingContractLogic<LoginCredentialsContract>
{
    private readonly string _cryptoKey;

    /// <summary>
    /// cryptoKey protects the credentials kept when RememberMe is set.
    /// </summary>
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) =>
        AnswerAsync<CredentialsLoginAction>(statusProvider, null, action =>
        {
            action.Username = Contract.Username;
            // The action receives the password as UTF-8 bytes wrapped in SecureBytes, not as a
            // string; for example, "abc" becomes the three bytes 0x61 0x62 0x63.
            action.Password = new SecureBytes(Encoding.UTF8.GetBytes(Contract.Password));
            action.RememberMe = Contract.RememberMe;
            action.UseStoredCredentials = Contract.UseStoredCredentials;
        });
}
