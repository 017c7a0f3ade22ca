namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The sign-in and connection of one profile.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }
    Profile Profile { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    DateTimeOffset UnavailableAt { get; }
    ITokenProvider TokenProvider { get; }
    /// <summary>The last sign-in error shown to the user, until cleared.</summary>
    ErrorMessage? LoginErrorMessage { get; }

    void LogExtraInfo(string systemTempDir);
    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool value);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage? errorMessage);
    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type userActionType);
}
