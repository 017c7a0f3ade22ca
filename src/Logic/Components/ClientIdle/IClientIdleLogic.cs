namespace Shared.Client.Logic.Components.ClientIdle;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
