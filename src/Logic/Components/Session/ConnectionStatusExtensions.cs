/*
 * IsLoggedIn is true only for LoggedIn; every other connection status counts as not logged in.
 */
namespace Shared.Client.Logic.Components.Session;

using Shared.Client.App.Connection;

public static class ConnectionStatusExtensions
{
    public static bool IsLoggedIn(this ConnectionStatus connectionStatus) => connectionStatus == ConnectionStatus.LoggedIn;
}
