namespace Shared.Client.Logic.Components.Setup;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;
using Shared.Utility.Json;

/// <summary>
/// The configured profiles, the selected one and the profile configurations waiting to be
/// applied, kept in JSON files of the data folder so that a restart finds them. Lock Profiles
/// while using it.
/// </summary>
public class Setup
{
    private readonly string _profilesFile;
    private readonly string _configurationsFile;

    public Setup(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        _profilesFile = Path.Combine(dataFolder, "profiles.json");
        _configurationsFile = Path.Combine(dataFolder, "profile-configurations.json");
        Load();
    }

    public List<Profile> Profiles { get; } = new();
    public string? SelectedId { get; set; }

    public void Load()
    {
        var stored = File.Exists(_profilesFile) ? Serializer.ToObject<Stored>(File.ReadAllText(_profilesFile)) : new Stored();
        lock (Profiles)
        {
            Profiles.Clear();
            Profiles.AddRange(stored.Profiles);
            SelectedId = stored.SelectedId;
        }
    }

    public void Save()
    {
        lock (Profiles)
        {
            File.WriteAllText(_profilesFile, new Stored { Profiles = Profiles, SelectedId = SelectedId }.ToJson());
        }
    }

    /// <summary>
    /// Profile configurations by collective (CA fingerprint), waiting to be applied.
    /// </summary>
    public Dictionary<string, ProfileSettingsContract> PendingConfigurations
    {
        get => File.Exists(_configurationsFile) ? Serializer.ToObject<Dictionary<string, ProfileSettingsContract>>(File.ReadAllText(_configurationsFile)) : new();
        set
        {
            if (value.Count == 0) File.Delete(_configurationsFile);
            else File.WriteAllText(_configurationsFile, value.ToJson());
        }
    }

    /// <summary>
    /// Moves the stored profiles of a collective from its current CA fingerprint to the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string existingCaFingerprint, string nextCaFingerprint)
    {
        lock (Profiles)
        {
            foreach (var profile in Profiles.Where(p => p.CaFingerprint.Equals(existingCaFingerprint, StringComparison.OrdinalIgnoreCase)))
            {
                Log.Info($"Migrating {profile.ToLogString()} to CA {nextCaFingerprint}.");
                profile.CaFingerprint = nextCaFingerprint;
                profile.NextCaFingerprint = null;
            }
        }

        Save();
    }

    private class Stored
    {
        public List<Profile> Profiles { get; set; } = new();
        public string? SelectedId { get; set; }
    }
}
