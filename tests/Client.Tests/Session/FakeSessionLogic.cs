namespace Client.Tests.Session;

using Shared.Base.Types;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// A session that records what SessionCollectionLogic asks of it.
/// </summary>
public class FakeSessionLogic(Profile profile) : ISessionLogic
{
    /// <summary>
    /// Tags are "process", "suspend", "resume", "logout" and "dispose" in call order; tests compare
    /// the whole list, so an extra or reordered call fails them.
    /// </summary>
    public List<string> Calls { get; } = new();
    public IActionCenter ActionCenter { get; } = new ActionCenter();
    public ControllerDefinedClientSettings? ClientSettings => null;
    public string? HelpUrl => null;
    public Profile Profile { get; } = profile;
    public ITokenProvider TokenProvider => null!;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public ConnectionStatus ConnectionStatus { get; set; }
    public bool IsSuspended { get; set; }
    /// <summary>
    /// MinValue puts the last unavailability as far back as possible; tests set a recent time here
    /// to make the session count as unavailable.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;
    public ErrorMessage? LoginErrorMessage { get; set; }
    public IReadOnlyDictionary<string, SiteState> SiteStates { get; } = new Dictionary<string, SiteState>();
    public TimeSpan? InactivityTimeout { get; set; }
    public DateTimeOffset LastActivity { get; set; }
    /// <summary>
    /// Handlers are discarded, so OnLogout never fires.
    /// </summary>
    public event LogoutDelegate? OnLogout { add { } remove { } }

    public void LogExtraInfo(string systemTempDir) { }
    public Task ProcessAsync(Time currentTime) { Calls.Add("process"); return Task.CompletedTask; }
    /// <summary>
    /// The argument is ignored: any suspend marks the fake suspended.
    /// </summary>
    public Task SuspendAsync(bool value) { Calls.Add("suspend"); IsSuspended = true; return Task.CompletedTask; }
    public void Resume() { Calls.Add("resume"); IsSuspended = false; }
    /// <summary>
    /// removeCredentials is ignored; the error message is kept so a test can check that an idle
    /// logout gave a reason.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage) { Calls.Add("logout"); ConnectionStatus = ConnectionStatus.Idle; LoginErrorMessage = errorMessage; }
    public void CancelLogin() { }
    public bool IsLicenseExpiredErrorMessage() => LoginErrorMessage?.Code == 402;
    public void ClearLoginErrorMessage() => LoginErrorMessage = null;
    public void ResetAllSitesDownTimeStamp() { }
    public void PortalBannerShown() { }
    public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration) => Task.CompletedTask;
    public Task AbortPendingUserActionsAsync(Type userActionType) => Task.CompletedTask;
    public ValueTask DisposeAsync() { Calls.Add("dispose"); return ValueTask.CompletedTask; }
}
