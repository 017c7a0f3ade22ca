namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The sign-in and connection of one profile.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings? ClientSettings { get; }
    string? HelpUrl { get; }
    Profile Profile { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    /// <summary>
    /// When the session became unavailable (controller unreachable, all sites down); MinValue while it is not.
    /// </summary>
    DateTimeOffset UnavailableAt { get; }
    ITokenProvider TokenProvider { get; }
    ErrorMessage? LoginErrorMessage { get; }
    /// <summary>
    /// The state of each site the driver reports, by site id.
    /// </summary>
    IReadOnlyDictionary<string, SiteState> SiteStates { get; }

    /// <summary>
    /// The inactivity timeout the controller sent; null when it sent none.
    /// </summary>
    TimeSpan? InactivityTimeout { get; }
    DateTimeOffset LastActivity { get; }

    /// <summary>
    /// Raised when the session signs itself out (the controller's sign-out, inactivity), with the error to show.
    /// </summary>
    event LogoutDelegate? OnLogout;

    void LogExtraInfo(string systemTempDir);
    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool value);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage? errorMessage);
    void CancelLogin();
    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type userActionType);
}
