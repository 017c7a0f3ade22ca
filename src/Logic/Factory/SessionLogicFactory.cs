namespace Shared.Client.Logic.Factory;

using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;

/// <summary>
/// Builds the session logic, with all its components, for a profile.
/// </summary>
public class SessionLogicFactory
{
    public Task<ISessionLogic> CreateAsync(Profile profile) => throw new NotImplementedException();
}
