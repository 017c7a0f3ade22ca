namespace Shared.Client.Logic.Components.ClientIdle;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

/// <summary>
/// Signs sessions out after the inactivity timeout the controller sent.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics) => throw new NotImplementedException();
}
