namespace Shared.Client.Logic.Components.Setup;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

/// <summary>
/// Adds, selects, removes and reloads profiles: keeps them in the setup and queues the matching
/// session work on the session collection.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly SessionCollection _sessionCollection;
    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Every stored profile gets its session; the last selected one is selected again.
    /// </summary>
    public SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager)
    {
        _setup = setup;
        _sessionCollection = sessionCollection;
        _settingsManager = settingsManager;
        foreach (var profile in _sessionCollection.Profiles)
        {
            _sessionCollection.QueueSessionAddition(profile);
        }

        _sessionCollection.QueueSessionSelection(_sessionCollection.Profiles.FirstOrDefault(p => p.ExtractedId == _setup.SelectedId));
    }

    public event Action? OnSetupUpdated;

    /// <summary>
    /// Tells whether the URL is a profile URL; unless validateOnly, also adds the profile (an
    /// existing one with the same id is kept) and selects it.
    /// </summary>
    public bool AddProfileFromUrl(string url, bool validateOnly)
    {
        var profile = Profile.FromUrl(url);
        if (profile == null || validateOnly)
        {
            return profile != null;
        }

        Select(Add(profile));
        OnSetupUpdated?.Invoke();
        return true;
    }

    public Task ReloadProfilesForWebAsync()
    {
        var before = _sessionCollection.Profiles.ToList();
        _setup.Load();
        var after = _sessionCollection.Profiles.ToList();
        foreach (var removed in before.Where(p => after.All(a => a.ExtractedId != p.ExtractedId)))
        {
            QueueRemoval(removed);
        }

        foreach (var added in after.Where(p => before.All(b => b.ExtractedId != p.ExtractedId)))
        {
            _sessionCollection.QueueSessionAddition(added);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public Task SetProfileAsync(string id)
    {
        var profile = _sessionCollection.Profiles.FirstOrDefault(p => p.ExtractedId == id);
        if (profile == null)
        {
            Log.Warn($"No profile with id '{id}'.");
            return Task.CompletedTask;
        }

        Select(profile);
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}.");
        lock (_setup.Profiles)
        {
            _setup.Profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
        }

        _setup.Save();
        QueueRemoval(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the configuration on disk and records whether the collective's admin controls the
    /// profiles. Forced or directly applied configurations are applied at once (false is returned,
    /// so no user action is queued); otherwise true: it waits for the user.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        var collective = configuringCollectiveIdentifier.CaFingerprint;
        var configurations = _setup.PendingConfigurations;
        configurations[collective] = profileSettings;
        _setup.PendingConfigurations = configurations;

        var controlled = (_settingsManager.ProfilesControlledByAdminCollectives ?? []).Where(c => c != collective).ToList();
        if (profileSettings.ControlledByAdmin) controlled.Add(collective);
        _settingsManager.ProfilesControlledByAdminCollectives = controlled;

        if (!applyProfilesDirectly && !profileSettings.Force)
        {
            return true;
        }

        _ = ApplyProfileConfigurationsFromDiskAsync();
        return false;
    }

    /// <summary>
    /// Adds each configured profile URL; for a collective whose admin controls the profiles, its
    /// other profiles are removed.
    /// </summary>
    public async Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var configurations = _setup.PendingConfigurations;
        _setup.PendingConfigurations = new();
        foreach (var (collective, settings) in configurations)
        {
            Log.Info($"Applying the profile configuration of collective {collective}: {settings}");
            var profiles = settings.Profiles.Select(Profile.FromUrl).OfType<Profile>().Select(Add).ToList();
            if (!settings.ControlledByAdmin) continue;
            foreach (var stale in _sessionCollection.Profiles.Where(p => p.CaFingerprint == collective && profiles.All(n => n.ExtractedId != p.ExtractedId)))
            {
                await RemoveProfileAsync(stale).ConfigureAwait(false);
            }
        }

        OnSetupUpdated?.Invoke();
    }

    private Profile Add(Profile profile)
    {
        lock (_setup.Profiles)
        {
            var existing = _setup.Profiles.Find(p => p.ExtractedId == profile.ExtractedId);
            if (existing != null) return existing;
            _setup.Profiles.Add(profile);
        }

        Log.Info($"Added {profile.ToLogString()}.");
        _setup.Save();
        _sessionCollection.QueueSessionAddition(profile);
        return profile;
    }

    private void Select(Profile profile)
    {
        _setup.SelectedId = profile.ExtractedId;
        _setup.Save();
        _sessionCollection.QueueSessionSelection(profile);
    }

    private void QueueRemoval(Profile profile)
    {
        if (_sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
        {
            _sessionCollection.QueueSessionRemoval(sessionLogic);
        }
    }
}
