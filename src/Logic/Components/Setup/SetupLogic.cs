namespace Shared.Client.Logic.Components.Setup;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

public class SetupLogic
{
    public event Action? OnSetupUpdated;

    public bool IsValidProfileUrl(string url) => throw new NotImplementedException();

    /// <summary>
    /// Adds the profile a URL describes and selects it; false when the URL is not a profile URL.
    /// </summary>
    public Task<bool> AddProfileFromUrlAsync(string url) => throw new NotImplementedException();

    public Task ReloadProfilesForWebAsync() => throw new NotImplementedException();

    public Task SetProfileAsync(string id) => throw new NotImplementedException();

    public Task RemoveProfileAsync(Profile profile) => throw new NotImplementedException();

    /// <summary>
    /// Returns true when the configuration is accepted and waits to be applied from disk.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) => throw new NotImplementedException();

    public Task ApplyProfileConfigurationsFromDiskAsync() => throw new NotImplementedException();
}
