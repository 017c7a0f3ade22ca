/*
 * Lists the states a connection passes through: idle, logging in, logged in and logging out.
 */
namespace Shared.Client.App.Connection;

public enum ConnectionStatus
{
    Idle,
    LoggingIn,
    LoggedIn,
    LoggingOut
}
