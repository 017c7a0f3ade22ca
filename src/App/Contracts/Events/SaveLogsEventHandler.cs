namespace Shared.Client.App.Contracts.Events;

using Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// Raised while a log package is saved; returns the shortcut store to include in it.
/// </summary>
public delegate AppShortcutStore SaveLogsEventHandler(string systemTempDir);
