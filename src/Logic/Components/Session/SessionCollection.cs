namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The sessions of all profiles, the current one, and the queued removals, additions and
/// selections that SessionCollectionLogic works through.
/// </summary>
public class SessionCollection
{
    public event Action<ISessionLogic?>? OnSessionChanging;
    public event Action? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic { get; set; }
    public List<ISessionLogic> SessionLogics { get; } = new();
    public IEnumerable<Profile> Profiles => throw new NotImplementedException();
    public Profile? SelectedProfile => throw new NotImplementedException();

    public bool HasQueuedSessionSelections() => throw new NotImplementedException();

    /// <summary>
    /// The sessions of the profile's group (or of the profile alone).
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics) => throw new NotImplementedException();

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic) => throw new NotImplementedException();

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => throw new NotImplementedException();

    public bool TryDequeueSessionAddition(out Profile profile) => throw new NotImplementedException();

    public bool TryDequeueSessionSelection(out Profile profile) => throw new NotImplementedException();

    public Profile? GetFirstPrioritizedProfile() => throw new NotImplementedException();

    /// <summary>
    /// The highest-priority profile other than the excluded one.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile excludedProfile) => throw new NotImplementedException();

    public void QueueSessionSelection(Profile? profile) => throw new NotImplementedException();

    public Task ClearSessionsAsync() => throw new NotImplementedException();
}
