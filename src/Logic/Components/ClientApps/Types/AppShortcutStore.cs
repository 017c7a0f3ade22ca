namespace Shared.Client.Logic.Components.ClientApps.Types;

using Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The app shortcuts of a session; an empty store is the default while no session is current.
/// </summary>
public class AppShortcutStore
{
    /// <summary>
    /// The apps of the gateways' last app-update, by id.
    /// </summary>
    public Dictionary<string, AppContract> Apps { get; set; } = new();
}
