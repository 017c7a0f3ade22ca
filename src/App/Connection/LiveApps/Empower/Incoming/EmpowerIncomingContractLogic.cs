namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;

/// <summary>
/// Runs incoming contract logic from the UI against the status provider and returns its result.
/// </summary>
public class EmpowerIncomingContractLogic
{
    private readonly StatusProvider _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public Task<object> ContractResponseAsync<TContract>(IncomingContractLogic<TContract> contractLogic) => throw new NotImplementedException();

    public void Logout() => throw new NotImplementedException();

    public Task SuspendAsync() => throw new NotImplementedException();

    public void Resume() => throw new NotImplementedException();

    public void Shutdown() => throw new NotImplementedException();
}
