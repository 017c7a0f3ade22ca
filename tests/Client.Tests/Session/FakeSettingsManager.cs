/*
 * An in-memory ISettingsManager whose settings are plain properties, so tests can read back what
 * SetupLogic wrote, such as the admin-controlled collectives; Wipe does nothing and IsService is
 * always false.
 */
namespace Client.Tests.Session;

using Shared.Client.App.Interfaces;

public class FakeSettingsManager : ISettingsManager
{
    public bool HasPendingVersionUpdate { get; set; }
    public string? Profile { get; set; }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; } = [];
    public bool AutoSaml { get; set; }
    public bool NoIntroMessage { get; set; }
    public bool AutoStart { get; set; }
    public bool PinCaching { get; set; }
    public bool IsService => false;
    public void Wipe() { }
}
