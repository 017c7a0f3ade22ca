namespace Shared.Client.Logic.Components.Activities.Session.Types;

/// <summary>
/// The pages a session moves through in the interface.
/// </summary>
public enum SessionActivity
{
    Login,
    Connecting,
    Finish,
    Connected
}
