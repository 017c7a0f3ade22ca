namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;

/// <summary>
/// The sign-in and connection of one profile, driven by ProcessAsync: first connection to the
/// controller, the login action, sign-in, then token upkeep and the VPN driver on every pass.
/// </summary>
public class SessionLogic : ISessionLogic
{
    private const int UpdateDeviceClaimsFrequencySeconds = 3600;

    private readonly Setup.Setup _setup;
    private readonly SessionCollection _sessionCollection;
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _loginApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ActionCenter _actionCenter;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly VpnDriverLogic _vpnDriverLogic;
    private readonly RetryTimer _initializeRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
    private readonly Dictionary<string, SiteState> _siteStates = new();
    private ControllerLogic? _controllerLogic;
    private LoginAction? _loginAction;
    private LoginData? _onBoardingLoginData;
    private Tuple<LoginAction, TaskCompletionSource>? _submitted;
    private bool _logoutPending;

    public SessionLogic(Profile profile, Setup.Setup setup, SessionCollection sessionCollection,
        ControllerApi controllerApi, ControllerLoginApi loginApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        SiteStatusProvider siteStatusProvider, ActionCenter actionCenter, UserActionLifeCycleLogic userActionLifeCycleLogic, VpnDriverLogic vpnDriverLogic)
    {
        Profile = profile;
        _setup = setup;
        _sessionCollection = sessionCollection;
        _controllerApi = controllerApi;
        _loginApi = loginApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _siteStatusProvider = siteStatusProvider;
        _actionCenter = actionCenter;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _vpnDriverLogic = vpnDriverLogic;
        // Failover is asked for only when the group has other profiles to fail over to.
        _loginApi.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(Profile.Grouping != null);
        _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
    }

    public Profile Profile { get; }
    public IActionCenter ActionCenter => _actionCenter;
    public ControllerDefinedClientSettings? ClientSettings => _tokenProvider.AuthorizationData?.ClientSettings;
    public string? HelpUrl => _tokenProvider.AuthorizationData?.HelpUrl;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Idle;
    public bool IsSuspended { get; private set; }
    public DateTimeOffset UnavailableAt { get; private set; } = DateTimeOffset.MinValue;
    public ErrorMessage? LoginErrorMessage { get; private set; }
    public DateTimeOffset LastActivity { get; private set; } = DateTimeOffset.Now;

    public TimeSpan? InactivityTimeout =>
        _tokenProvider.AuthenticationData?.InactivityTimeoutMinutes is > 0 and int minutes ? TimeSpan.FromMinutes(minutes) : null;

    public async Task ProcessAsync(Time currentTime)
    {
        if (_logoutPending)
        {
            _logoutPending = false;
            await SignOutAsync().ConfigureAwait(false);
        }

        if (!IsSuspended)
        {
            if (ConnectionStatus.IsLoggedIn())
            {
                await _controllerLogic!.ProcessAsync(currentTime).ConfigureAwait(false);
            }
            else
            {
                await ProcessLoginAsync(currentTime).ConfigureAwait(false);
            }
        }

        // Also runs while suspended or signed out: without prerequisites the driver logic undeploys.
        _vpnDriverLogic.Process(currentTime);
        UpdateSites(currentTime);
    }

    /// <summary>
    /// Connects to the controller once (learning the identity provider), shows the login action,
    /// and signs in with the answer the user submitted.
    /// </summary>
    private async Task ProcessLoginAsync(Time currentTime)
    {
        if (!_loginApi.IsControllerInitialized())
        {
            if (!_initializeRetryTimer.HasTimedOut(currentTime)) return;
            _initializeRetryTimer.RestartTimer(currentTime);
            try
            {
                InitializeController();
                _initializeRetryTimer.Reset();
            }
            catch (ErrorMessageException e)
            {
                SetLoginError(e, currentTime);
                return;
            }
        }

        if (_loginAction == null)
        {
            await ShowLoginActionAsync(CreateLoginAction(Profile.IdentityProvider!)).ConfigureAwait(false);
        }

        if (Interlocked.Exchange(ref _submitted, null) is not { } submitted) return;
        var (action, done) = submitted;

        ConnectionStatus = ConnectionStatus.LoggingIn;
        try
        {
            await LoginAsync(action).ConfigureAwait(false);
            ConnectionStatus = ConnectionStatus.LoggedIn;
            LoginErrorMessage = null;
            UnavailableAt = DateTimeOffset.MinValue;
            LastActivity = currentTime.ToDateTimeOffset();
            await _actionCenter.RemoveAsync(a => a == _loginAction).ConfigureAwait(false);
            _loginAction = null;
            Log.Info($"Signed in to {Profile.ToLogString()}.");
        }
        catch (OnBoardingOtpException e)
        {
            ConnectionStatus = ConnectionStatus.Idle;
            await ShowLoginActionAsync(new OnboardingOtpLoginAction { OtpMessage = e.OtpMessage }).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ErrorMessageException or CollectiveFailoverPendingException)
        {
            ConnectionStatus = ConnectionStatus.Idle;
            SetLoginError(e, currentTime);
        }
        catch (Exception e)
        {
            Log.Error($"Sign-in to {Profile.ToLogString()} failed. {e}");
            ConnectionStatus = ConnectionStatus.Idle;
            LoginErrorMessage = new ErrorMessage(DisplayMessages.LoginFailed);
        }
        finally
        {
            action.Processing = false;
            done.TrySetResult();
        }
    }

    private void InitializeController()
    {
        _loginApi.InitializeController(new ControllerUrl(Profile.ControllerUrl), Profile.CaFingerprint, Profile.IdentityProviderName,
            Profile.NextCaFingerprint, out var identityProvider, out _, out var fingerprint);
        Profile.IdentityProvider = identityProvider;
        // The controller's CA matched the next fingerprint: the collective has moved to it.
        if (fingerprint != null && !fingerprint.Equals(Profile.CaFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            _setup.MigrateProfilesCaFingerprints(Profile.CaFingerprint, fingerprint);
        }
    }

    private static LoginAction CreateLoginAction(IdentityProvider identityProvider) => identityProvider switch
    {
        SamlProvider => new ExternalLoginAction { Provider = identityProvider.Name },
        IdentityProviders.CertificateProvider => new CertificateLoginAction(),
        _ => new CredentialsLoginAction()
    };

    private async Task ShowLoginActionAsync(LoginAction loginAction)
    {
        if (_loginAction != null)
        {
            await _actionCenter.RemoveAsync(a => a == _loginAction).ConfigureAwait(false);
        }

        _loginAction = loginAction;
        await _actionCenter.AddAsync(loginAction, SubmitLoginAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the answer to the next ProcessAsync; completes when that pass is done with it.
    /// </summary>
    private Task SubmitLoginAsync(UserAction action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _submitted, Tuple.Create((LoginAction)action, done))?.Item2.TrySetResult();
        return done.Task;
    }

    private async Task LoginAsync(LoginAction action)
    {
        var identityProvider = Profile.IdentityProvider!;
        var loginData = _onBoardingLoginData ?? new LoginData { IdentityProvider = identityProvider, ControllerUrl = new ControllerUrl(Profile.ControllerUrl) };
        switch (action)
        {
            case OnboardingOtpLoginAction otp when _onBoardingLoginData != null:
                await _loginApi.LoginWithOnBoardingOtpAsync(loginData, otp.Otp, () => false).ConfigureAwait(false);
                break;
            default:
                if (action is CredentialsLoginAction credentials && identityProvider is CredentialProvider credentialProvider)
                {
                    credentialProvider.Credentials = new Credentials { Username = credentials.Username, SecurePassword = credentials.Password };
                }
                else if (action is CertificateLoginAction certificate && identityProvider is IdentityProviders.CertificateProvider certificateProvider)
                {
                    certificateProvider.SecureCertificate = certificate.SelectedCertificate;
                }

                try
                {
                    await _loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages()).ConfigureAwait(false);
                }
                catch (OnBoardingOtpException)
                {
                    loginData.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
                    _onBoardingLoginData = loginData;
                    throw;
                }

                break;
        }

        _onBoardingLoginData = null;
        _controllerLogic = new ControllerLogic(loginData.ControllerUrl, identityProvider, _controllerApi, _userActionLifeCycleLogic,
            _tokenProvider, _certificateProvider, _siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
        _controllerLogic.OnLogout += Logout;
        _controllerLogic.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(Profile.Grouping != null);
        foreach (var consumable in loginData.Consumables)
        {
            await _userActionLifeCycleLogic.ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A failover or an unreachable controller makes the session unavailable; a failover also
    /// selects the group again, so the next available profile of the group takes over.
    /// </summary>
    private void SetLoginError(Exception e, Time currentTime)
    {
        Log.Warn($"Sign-in to {Profile.ToLogString()} failed: {e.Message}");
        if (e is IOErrorMessageException or CollectiveFailoverPendingException)
        {
            UnavailableAt = currentTime.ToDateTimeOffset();
        }

        if (e is CollectiveFailoverPendingException)
        {
            _sessionCollection.QueueSessionSelection(Profile);
            return;
        }

        LoginErrorMessage = new ErrorMessage(e.Message, (e as ErrorMessageException)?.Code ?? 0);
    }

    /// <summary>
    /// Follows the sites the driver reports: a site going up or down calls HandleSiteStateChanged,
    /// and the session is unavailable from the moment all its sites are down.
    /// </summary>
    private void UpdateSites(Time currentTime)
    {
        var statuses = ConnectionStatus.IsLoggedIn() ? _siteStatusProvider.Sites.Statuses ?? new() : new();
        foreach (var (site, status) in statuses)
        {
            if (!_siteStates.TryGetValue(site, out var previous) || previous != status.SiteState)
            {
                _siteStates[site] = status.SiteState;
                HandleSiteStateChanged(site, status.SiteState);
            }
        }

        foreach (var site in _siteStates.Keys.Except(statuses.Keys).ToList())
        {
            _siteStates.Remove(site);
            HandleSiteStateChanged(site, SiteState.Disconnected);
        }

        if (statuses.Count > 0 && statuses.Values.All(s => s.SiteState == SiteState.Disconnected))
        {
            if (UnavailableAt == DateTimeOffset.MinValue) UnavailableAt = currentTime.ToDateTimeOffset();
        }
        else if (statuses.Count > 0)
        {
            UnavailableAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Where a site's control channel is opened (Connected) and closed (otherwise).
    /// </summary>
    private void HandleSiteStateChanged(string site, SiteState state)
    {
        Log.Info($"Site '{site}' of {Profile.ToLogString()} is {state}.");
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_tokenProvider.AuthenticationData?.NetworkInactivityTimeoutEnabled == true)
        {
            LastActivity = DateTimeOffset.Now.AddSeconds(-secondsIdle);
        }
    }

    /// <summary>
    /// Shows signed out at once; the controller sign-out and clean-up run on the next pass.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage)
    {
        Log.Info($"Signing out of {Profile.ToLogString()}.");
        ConnectionStatus = ConnectionStatus.Idle;
        LoginErrorMessage = errorMessage;
        if (removeCredentials)
        {
            Profile.IdentityProvider?.DiscardToken(true);
            _certificateProvider.RemoveClientCertificate(new ControllerUrl(Profile.ControllerUrl));
        }

        _logoutPending = true;
    }

    private async Task SignOutAsync()
    {
        var controllerLogic = _controllerLogic;
        _controllerLogic = null;
        if (controllerLogic != null)
        {
            await controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        _loginApi.CleanUp();
    }

    public async Task SuspendAsync(bool value)
    {
        Log.Info($"Suspending {Profile.ToLogString()}.");
        IsSuspended = true;
        _siteStatusProvider.Suspended = true;
        await Task.CompletedTask;
    }

    public void Resume()
    {
        IsSuspended = false;
        _siteStatusProvider.Suspended = false;
        LastActivity = DateTimeOffset.Now;
        _controllerLogic?.ResetRetryTimer();
    }

    public bool IsLicenseExpiredErrorMessage() => LoginErrorMessage?.Code == 402;

    public void ClearLoginErrorMessage() => LoginErrorMessage = null;

    public void ResetAllSitesDownTimeStamp() => UnavailableAt = DateTimeOffset.MinValue;

    public void PortalBannerShown() => SessionDetailsHandler.SetPortalBannerShown();

    /// <summary>
    /// Asks the user to apply the profile configuration; a newer one replaces a pending request.
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        await AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
        await _actionCenter.AddAsync(new ProfileConfigurationUpdateAction(), async action =>
        {
            await _actionCenter.RemoveAsync(a => a == action).ConfigureAwait(false);
            await applyProfileConfiguration().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public Task AbortPendingUserActionsAsync(Type userActionType) => _actionCenter.RemoveAsync(userActionType.IsInstanceOfType);

    public void LogExtraInfo(string systemTempDir)
    {
        File.WriteAllText(Path.Combine(systemTempDir, $"session-{Profile.ExtractedId}.txt"),
            $"{Profile.ToLogString()}\n{Profile.ControllerUrl}\nStatus: {ConnectionStatus}, suspended: {IsSuspended}\n" +
            string.Join("\n", _siteStates.Select(s => $"{s.Key}: {s.Value}")));
        _vpnDriverLogic.LogExtraInfo();
    }

    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _submitted, null)?.Item2.TrySetResult();
        await SignOutAsync().ConfigureAwait(false);
        _loginApi.Dispose();
        _vpnDriverLogic.Dispose();
    }
}
