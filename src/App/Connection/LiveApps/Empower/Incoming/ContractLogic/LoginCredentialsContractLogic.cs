namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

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

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => throw new NotImplementedException();
}
