namespace Shared.Client.App;

using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

/// <summary>
/// The program's settings, kept in the secure storage file under "settings/" keys.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    private const string Prefix = "settings/";
    private readonly FileSecureStorage _storage;

    public FileSettingsManager(FileSecureStorage storage)
    {
        _storage = storage;
    }

    public bool HasPendingVersionUpdate { get => GetBool(); set => SetBool(value); }
    public string? Profile { get => _storage.Get(Prefix + nameof(Profile)); set => _storage.Set(Prefix + nameof(Profile), value); }
    public bool AutoSaml { get => GetBool(); set => SetBool(value); }
    public bool NoIntroMessage { get => GetBool(); set => SetBool(value); }
    public bool AutoStart { get => GetBool(); set => SetBool(value); }
    public bool PinCaching { get => GetBool(); set => SetBool(value); }
    public bool IsService => false;

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _storage.Get(Prefix + nameof(ProfilesControlledByAdminCollectives)) is { } json ? Serializer.ToObject<List<string>>(json) : new List<string>();
        set => _storage.Set(Prefix + nameof(ProfilesControlledByAdminCollectives), Serializer.ToJson(value));
    }

    public void Wipe() => _storage.RemoveAll(Prefix);

    private bool GetBool([System.Runtime.CompilerServices.CallerMemberName] string name = "") => _storage.Get(Prefix + name) == "true";

    private void SetBool(bool value, [System.Runtime.CompilerServices.CallerMemberName] string name = "") => _storage.Set(Prefix + name, value ? "true" : "false");
}
