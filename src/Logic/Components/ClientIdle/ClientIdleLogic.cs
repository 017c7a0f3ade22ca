namespace Shared.Client.Logic.Components.ClientIdle;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

/// <summary>
/// Signs signed-in sessions out once they were inactive for the timeout the controller sent.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            if (!sessionLogic.ConnectionStatus.IsLoggedIn() || sessionLogic.InactivityTimeout is not { } timeout
                || currentTime.ToDateTimeOffset() - sessionLogic.LastActivity < timeout)
            {
                continue;
            }

            Log.Info($"Signing out {sessionLogic.Profile.ToLogString()} after {timeout.TotalMinutes} minutes of inactivity.");
            sessionLogic.Logout(false, new ErrorMessage("You were signed out after a period of inactivity."));
        }

        return Task.CompletedTask;
    }
}
