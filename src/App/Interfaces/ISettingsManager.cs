namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    bool HasPendingVersionUpdate { get; set; }
    string? Profile { set; }
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }
    bool AutoSaml { get; set; }
    bool NoIntroMessage { get; set; }
    bool AutoStart { set; }
    bool PinCaching { set; }
    bool IsService { get; }
    void Wipe();
}
