namespace Shared.Client.Logic.Components.Setup;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

public class SetupLogic
{
    public event Action? OnSetupUpdated;

    /// <summary>
    /// Tells whether the URL is a profile URL; unless validateOnly, also adds the profile and
    /// selects it.
    /// </summary>
    public bool AddProfileFromUrl(string url, bool validateOnly) => throw new NotImplementedException();

    public Task ReloadProfilesForWebAsync() => throw new NotImplementedException();

    public Task SetProfileAsync(string id) => throw new NotImplementedException();

    public Task RemoveProfileAsync(Profile profile) => throw new NotImplementedException();

    /// <summary>
    /// Returns true when the configuration is accepted and waits to be applied from disk.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) => throw new NotImplementedException();

    public Task ApplyProfileConfigurationsFromDiskAsync() => throw new NotImplementedException();
}
