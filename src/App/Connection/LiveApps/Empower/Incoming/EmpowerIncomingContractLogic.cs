namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;

/// <summary>
/// Runs incoming contract logic from the UI against the status provider and returns its result.
/// </summary>
public class EmpowerIncomingContractLogic
{
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollection _sessions;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider, SessionCollection sessions)
    {
        _statusProvider = statusProvider;
        _sessions = sessions;
    }

    public Task<object> ContractResponseAsync<TContract>(IncomingContractLogic<TContract> contractLogic)
    {
        contractLogic.Sessions = _sessions;
        return contractLogic.ExecuteAsync(_statusProvider);
    }

    /// <summary>
    /// A sign-out from the UI keeps remembered credentials.
    /// </summary>
    public void Logout() => _statusProvider.Logout(false);

    public Task SuspendAsync() => _statusProvider.SuspendAsync();

    public void Resume() => _statusProvider.Resume();

    public void Shutdown() => _statusProvider.Shutdown();
}
