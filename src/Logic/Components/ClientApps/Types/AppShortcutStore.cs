namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts of a session; an empty store is the default while no session is current.
/// </summary>
public class AppShortcutStore
{
}
