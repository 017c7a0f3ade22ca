namespace Shared.Client.App.Connection.LiveApps.Empower.View;

using Shared.Client.Logic.Components.Ui;

/// <summary>
/// Base of the UI's remote-call target; holds the status provider the calls act on.
/// </summary>
public class EmpowerRpcServiceHandshake
{
    public EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    public StatusProvider StatusProvider { get; }
}
