namespace Shared.Client.Logic.Components.Session;

public static class SessionLogicListExtensions
{
    /// <summary>
    /// Chooses the session of a group to use, waiting for availability until cancelled.
    /// </summary>
    public static Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now, CancellationToken cancellationToken) => throw new NotImplementedException();

    /// <summary>
    /// Weighted random choice by profile weight, ignoring availability.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random) => throw new NotImplementedException();
}
