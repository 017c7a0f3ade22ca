namespace Shared.Client.Logic.Components.Session;

using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The sessions of all profiles, the current one, and the queued removals, additions and
/// selections that SessionCollectionLogic works through. The profiles come from the setup.
/// </summary>
public class SessionCollection
{
    private readonly Setup.Setup _setup;
    private readonly ConcurrentQueue<ISessionLogic> _removals = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private ISessionLogic? _currentSessionLogic;

    public SessionCollection(Setup.Setup setup)
    {
        _setup = setup;
    }

    /// <summary>
    /// Raised with the new session before it becomes current.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;
    public event Action? OnStartProfileSwitch;

    /// <summary>
    /// Raised with a profile configuration a session's controller sent, its collective, and
    /// whether to apply it directly.
    /// </summary>
    public event Func<ProfileSettingsContract, Setup.ConfiguringCollectiveIdentifier, bool, Task>? OnProfileConfigurationReceivedAsync;

    public Task ReceiveProfileConfigurationAsync(ProfileSettingsContract settings, string caFingerprint) =>
        OnProfileConfigurationReceivedAsync.InvokeAsync(settings, new Setup.ConfiguringCollectiveIdentifier { CaFingerprint = caFingerprint }, false);

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (value == _currentSessionLogic) return;
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public List<ISessionLogic> SessionLogics { get; } = new();

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_setup.Profiles) return _setup.Profiles.ToList();
        }
    }

    public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    /// <summary>
    /// The sessions of the profile's group (or of the profile alone).
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        var group = profile.Grouping?.Name;
        lock (SessionLogics)
        {
            sessionLogics = SessionLogics.Where(s => s.Profile.ExtractedId == profile.ExtractedId || (group != null && s.Profile.Grouping?.Name == group)).ToList();
        }

        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        lock (SessionLogics)
        {
            sessionLogic = SessionLogics.Find(s => s.Profile.ExtractedId == profile.ExtractedId)!;
        }

        return sessionLogic != null;
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => _removals.TryDequeue(out sessionLogic!);

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile!);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile!);

    public void QueueSessionRemoval(ISessionLogic sessionLogic) => _removals.Enqueue(sessionLogic);

    public void QueueSessionAddition(Profile profile) => _additions.Enqueue(profile);

    /// <summary>
    /// A null profile (nothing left to select) is ignored.
    /// </summary>
    public void QueueSessionSelection(Profile? profile)
    {
        if (profile == null) return;
        _selections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    public Profile? GetFirstPrioritizedProfile() => Profiles.OrderBy(p => p.Grouping?.Priority ?? 0).FirstOrDefault();

    /// <summary>
    /// The highest-priority profile other than the excluded one.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile excludedProfile) =>
        Profiles.Where(p => p.ExtractedId != excludedProfile.ExtractedId).OrderBy(p => p.Grouping?.Priority ?? 0).FirstOrDefault();

    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        List<ISessionLogic> sessionLogics;
        lock (SessionLogics)
        {
            sessionLogics = SessionLogics.ToList();
            SessionLogics.Clear();
        }

        foreach (var sessionLogic in sessionLogics)
        {
            await sessionLogic.DisposeAsync().ConfigureAwait(false);
        }
    }
}
