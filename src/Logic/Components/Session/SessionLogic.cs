namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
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
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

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
    private readonly AppSettings _appSettings;
    private readonly VpnDriverLogic _vpnDriverLogic;
    private readonly IVpnDriver _vpnDriver;
    private readonly IDeviceClaimsHandler _deviceClaimsHandler;
    private readonly LogPackageHandler? _logPackageHandler;
    private readonly IVersionUpdateLogic? _versionUpdateLogic;
    private string? _triggeredUpdateUrl;
    private string? _receivedProfileSettings;
    private SiteControlChannels? _controlChannels;
    private readonly RetryTimer _initializeRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
    private readonly Dictionary<string, SiteState> _siteStates = new();
    private ControllerLogic? _controllerLogic;
    private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
    private ProviderHandler? _providerHandler;
    private LoginAction? _loginAction;
    private LoginData? _loginData;
    private Tuple<Func<LoginData, Task>, TaskCompletionSource<bool>>? _pendingLogin;
    private bool _logoutPending;

    public SessionLogic(Profile profile, Setup.Setup setup, SessionCollection sessionCollection,
        ControllerApi controllerApi, ControllerLoginApi loginApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        SiteStatusProvider siteStatusProvider, ActionCenter actionCenter, VpnDriverLogic vpnDriverLogic, AppSettings appSettings,
        IVpnDriver vpnDriver, IDeviceClaimsHandler deviceClaimsHandler, LogPackageHandler? logPackageHandler, IVersionUpdateLogic? versionUpdateLogic = null)
    {
        _versionUpdateLogic = versionUpdateLogic;
        _vpnDriver = vpnDriver;
        _deviceClaimsHandler = deviceClaimsHandler;
        _logPackageHandler = logPackageHandler;
        Profile = profile;
        _setup = setup;
        _sessionCollection = sessionCollection;
        _controllerApi = controllerApi;
        _loginApi = loginApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _siteStatusProvider = siteStatusProvider;
        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _vpnDriverLogic = vpnDriverLogic;
        // Failover is asked for only when the group has other profiles to fail over to.
        _loginApi.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(Profile.Grouping != null);
        _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
    }

    public Profile Profile { get; }
    public ITokenProvider TokenProvider => _tokenProvider;
    public IActionCenter ActionCenter => _actionCenter;
    public ControllerDefinedClientSettings? ClientSettings => _tokenProvider.AuthorizationData?.ClientSettings;
    public string? HelpUrl => _tokenProvider.AuthorizationData?.HelpUrl;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Idle;
    public bool IsSuspended { get; private set; }
    public DateTimeOffset UnavailableAt { get; private set; } = DateTimeOffset.MinValue;
    public ErrorMessage? LoginErrorMessage { get; private set; }
    public IReadOnlyDictionary<string, SiteState> SiteStates { get; private set; } = new Dictionary<string, SiteState>();
    public DateTimeOffset LastActivity { get; private set; } = DateTimeOffset.Now;

    public event LogoutDelegate? OnLogout;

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
                await TriggerClientUpdateAsync().ConfigureAwait(false);
                await ReceiveProfileSettingsAsync().ConfigureAwait(false);
            }
            else
            {
                await ProcessLoginAsync(currentTime).ConfigureAwait(false);
            }
        }

        // Also runs while suspended or signed out: without prerequisites the driver logic undeploys.
        _vpnDriverLogic.Process(currentTime);
        UpdateSites(currentTime);
        _controlChannels?.Process();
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
            var identityProvider = Profile.IdentityProvider!;
            _userActionLifeCycleLogic = new UserActionLifeCycleLogic(_actionCenter, () => identityProvider, _controllerApi, _controllerApi);
            _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(identityProvider, _appSettings.PinCaching);
            _actionCenter.SamlUrl = $"{Profile.ControllerUrl.TrimEnd('/')}/saml/{Uri.EscapeDataString(identityProvider.Name)}";
            _loginAction = await _providerHandler.AddLoginActionAsync(_ => QueueLogin(loginData =>
            {
                if (identityProvider is SamlProvider saml) saml.SamlResponse = _providerHandler.SamlAnswer;
                return _loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
            })).ConfigureAwait(false);
        }

        if (Interlocked.Exchange(ref _pendingLogin, null) is not { } pending) return;

        var (login, done) = pending;
        var data = _loginData ??= new LoginData { IdentityProvider = Profile.IdentityProvider!, ControllerUrl = new ControllerUrl(Profile.ControllerUrl) };
        ConnectionStatus = ConnectionStatus.LoggingIn;
        try
        {
            await login(data).ConfigureAwait(false);
            // A sign-in cancelled meanwhile is dropped with what it stored, before the driver sees it.
            if (_loginData != data)
            {
                _loginApi.CleanUp();
                done.TrySetResult(false);
                return;
            }
            await SignedInAsync(data, currentTime).ConfigureAwait(false);
            done.TrySetResult(true);
        }
        catch (Exception) when (_loginData != data)
        {
            _loginApi.CleanUp();
            done.TrySetResult(false);
        }
        catch (OnBoardingOtpException e)
        {
            ConnectionStatus = ConnectionStatus.Idle;
            data.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
            var otpAction = new OnboardingOtpLoginAction { Message = e.OtpMessage ?? "", OtpMessage = e.OtpMessage, Seed = data.OnBoardingOtpSeed };
            otpAction.OnBackAsync = _ =>
            {
                CancelLogin();
                return Task.CompletedTask;
            };
            await _actionCenter.AddAsync(otpAction, _ => QueueLogin(d => LoginWithOnBoardingOtpAsync(d, otpAction))).ConfigureAwait(false);
            done.TrySetResult(true);
        }
        catch (Exception e)
        {
            ConnectionStatus = ConnectionStatus.Idle;
            // A failed on-boarding answer keeps its seed for the next answer.
            if (data.OnBoardingOtpSeed == null)
            {
                _loginData = null;
            }
            SetLoginError(e, currentTime);
            done.TrySetException(new ErrorMessageException(LoginErrorMessage?.Message ?? DisplayMessages.LoginFailed, LoginErrorMessage?.Code ?? 0));
        }
    }

    /// <summary>
    /// A wrong RADIUS answer ends its challenge: the prompt shows the error and asks again with a
    /// new one.
    /// </summary>
    private async Task LoginWithOnBoardingOtpAsync(LoginData data, OnboardingOtpLoginAction otpAction)
    {
        try
        {
            await _loginApi.LoginWithOnBoardingOtpAsync(data, otpAction.GetOtp(), () => !_actionCenter.IsPending(otpAction)).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            otpAction.Seed = data.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
            throw new ErrorMessageException(e.HttpMessage ?? DisplayMessages.InvalidOtp);
        }
    }

    /// <summary>
    /// Abandons the sign-in in progress: an answer not yet sent is dropped; a sign-in being sent
    /// (its late result is dropped) or waiting for its second factor ends signed out, with a new
    /// sign-in prompt.
    /// </summary>
    public void CancelLogin()
    {
        Interlocked.Exchange(ref _pendingLogin, null)?.Item2.TrySetResult(false);
        if (_loginData == null) return;
        _loginData = null;
        Logout(false, null);
    }

    /// <summary>
    /// Hands a sign-in to the next ProcessAsync; completes (or throws the error to show) when that
    /// pass is done with it.
    /// </summary>
    private async Task<bool> QueueLogin(Func<LoginData, Task> login)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _pendingLogin, Tuple.Create(login, done))?.Item2.TrySetResult(false);
        return await done.Task.ConfigureAwait(false);
    }

    private void InitializeController()
    {
        var controllerUrl = new ControllerUrl(Profile.ControllerUrl);
        _loginApi.InitializeController(controllerUrl, Profile.CaFingerprint, Profile.IdentityProviderName,
            Profile.NextCaFingerprint!, out var identityProvider, out var newCertificate, out var fingerprint);
        Profile.IdentityProvider = identityProvider;
        // A CA fetched from the controller and checked against the fingerprint is kept for later starts.
        if (newCertificate != null)
        {
            _certificateProvider.StoreCaCertificate(controllerUrl, newCertificate);
        }

        // The controller's CA matched the next fingerprint: the collective has moved to it.
        if (fingerprint != null && !fingerprint.Equals(Profile.CaFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            _setup.MigrateProfilesCaFingerprints(Profile.CaFingerprint, fingerprint);
        }
    }

    private async Task SignedInAsync(LoginData loginData, Time currentTime)
    {
        _loginData = null;
        _controllerLogic = new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, _userActionLifeCycleLogic!,
            _tokenProvider, _certificateProvider, _siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
        _controllerLogic.OnLogout += Logout;
        var controllerLogic = _controllerLogic;
        _controlChannels = new SiteControlChannels(_vpnDriver, _tokenProvider, _deviceClaimsHandler, controllerLogic,
            site => new ControlChannelRemedyEvents(site, _controlChannels!, _tokenProvider, _userActionLifeCycleLogic!,
                _actionCenter.AppShortcutStore, controllerLogic, _controllerApi, _logPackageHandler));
        _controllerLogic.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(Profile.Grouping != null);
        ConnectionStatus = ConnectionStatus.LoggedIn;
        LoginErrorMessage = null;
        UnavailableAt = DateTimeOffset.MinValue;
        LastActivity = currentTime.ToDateTimeOffset();
        Log.Info($"Signed in to {Profile.ToLogString()}.");
        await _actionCenter.RemoveAsync(typeof(OnboardingOtpLoginAction)).ConfigureAwait(false);
        foreach (var consumable in loginData.Consumables)
        {
            await _userActionLifeCycleLogic!.ConsumeAsync(consumable).ConfigureAwait(false);
        }

        await TriggerClientUpdateAsync().ConfigureAwait(false);
        await ReceiveProfileSettingsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Hands a profile configuration the controller sends with the entitlements on, once per content.
    /// </summary>
    private async Task ReceiveProfileSettingsAsync()
    {
        var settings = _tokenProvider.AuthorizationData?.ProfileSettings;
        var json = settings == null ? null : Serializer.ToJson(settings);
        if (json == null || json == _receivedProfileSettings) return;
        _receivedProfileSettings = json;
        await _sessionCollection.ReceiveProfileConfigurationAsync(settings!, Profile.CaFingerprint).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands a client update the controller offers (with the sign-in or an entitlement update) to
    /// the update logic, once per offered URL.
    /// </summary>
    private async Task TriggerClientUpdateAsync()
    {
        var settings = ClientSettings;
        if (_versionUpdateLogic == null || string.IsNullOrEmpty(settings?.ClientUpdateUrl) || settings.ClientUpdateUrl == _triggeredUpdateUrl) return;
        _triggeredUpdateUrl = settings.ClientUpdateUrl;
        Log.Info($"Client update offered by {Profile.ToLogString()}: {settings.ClientUpdateUrl}");
        await _versionUpdateLogic.TriggerVersionUpdateAsync(settings.ClientUpdateUrl, settings.ForceClientUpdate).ConfigureAwait(false);
    }

    /// <summary>
    /// A failover or an unreachable controller makes the session unavailable; a failover also
    /// selects the group again, so the next available profile of the group takes over.
    /// </summary>
    private void SetLoginError(Exception e, Time currentTime)
    {
        Log.Warn($"Sign-in to {Profile.ToLogString()} failed: {(e is ErrorMessageException ? e.Message : e)}");
        if (e is IOErrorMessageException or CollectiveFailoverPendingException)
        {
            UnavailableAt = currentTime.ToDateTimeOffset();
        }

        if (e is CollectiveFailoverPendingException)
        {
            _sessionCollection.QueueSessionSelection(Profile);
            return;
        }

        LoginErrorMessage = e is ErrorMessageException error ? new ErrorMessage(error.Message, error.Code) : new ErrorMessage(DisplayMessages.LoginFailed);
        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Follows the sites the driver reports: a site going up or down calls HandleSiteStateChanged,
    /// the control channels learn the sites that are down, and the session is unavailable from the
    /// moment all its sites are down.
    /// </summary>
    private void UpdateSites(Time currentTime)
    {
        var statuses = ConnectionStatus.IsLoggedIn() && !IsSuspended ? _siteStatusProvider.Sites.Statuses ?? new() : new();
        foreach (var (site, status) in statuses)
        {
            if (!_siteStates.TryGetValue(site, out var previous) || previous != status.SiteState)
            {
                _siteStates[site] = status.SiteState;
                HandleSiteStateChanged(site, status.SiteState);
            }
        }

        // All sites gone are removed first, so no state lists one of them again.
        var gone = _siteStates.Keys.Except(statuses.Keys).ToList();
        gone.ForEach(site => _siteStates.Remove(site));
        gone.ForEach(site => HandleSiteStateChanged(site, SiteState.Disconnected));

        _controlChannels?.SetUnreachableSites(statuses.Where(s => s.Value.SiteState == SiteState.Disconnected).Select(s => s.Key));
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
        SiteStates = new Dictionary<string, SiteState>(_siteStates);
        _actionCenter.SendCurrentState();
        _controlChannels?.OnSiteStateChanged(site, state);
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_tokenProvider.AuthenticationData?.NetworkInactivityTimeoutEnabled == true)
        {
            LastActivity = DateTimeOffset.Now.AddSeconds(-secondsIdle);
        }
    }

    /// <summary>
    /// Shows signed out at once; the controller sign-out and clean-up run on the next pass. Only the
    /// program's own sign-outs come with an error message, and only they raise OnLogout.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage)
    {
        Log.Info($"Signing out of {Profile.ToLogString()}.");
        ConnectionStatus = ConnectionStatus.Idle;
        SiteStates = new Dictionary<string, SiteState>();
        LoginErrorMessage = errorMessage;
        if (removeCredentials)
        {
            Profile.IdentityProvider?.DiscardToken(true);
            _certificateProvider.RemoveClientCertificate(new ControllerUrl(Profile.ControllerUrl));
        }

        _loginAction = null;
        _logoutPending = true;
        if (errorMessage != null)
        {
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }
    }

    private async Task SignOutAsync()
    {
        _controlChannels?.CloseAll();
        _controlChannels = null;
        var controllerLogic = _controllerLogic;
        _controllerLogic = null;
        if (controllerLogic != null)
        {
            await controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        _loginApi.CleanUp();
        _siteStatusProvider.Sites = new();
        // The signed-out user's prompts go; the next pass shows a new sign-in prompt.
        await _actionCenter.RemoveAsync(_ => true).ConfigureAwait(false);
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
        await _actionCenter.AddAsync(new ProfileConfigurationUpdateAction(applyProfileConfiguration)).ConfigureAwait(false);
    }

    public Task AbortPendingUserActionsAsync(Type userActionType) => _actionCenter.RemoveAsync(userActionType);

    public void LogExtraInfo(string systemTempDir)
    {
        File.WriteAllText(Path.Combine(systemTempDir, $"session-{Profile.ExtractedId}.txt"),
            $"{Profile.ToLogString()}\n{Profile.ControllerUrl}\nStatus: {ConnectionStatus}, suspended: {IsSuspended}\n" +
            string.Join("\n", _siteStates.Select(s => $"{s.Key}: {s.Value}")));
        _vpnDriverLogic.LogExtraInfo();
    }

    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _pendingLogin, null)?.Item2.TrySetResult(false);
        await SignOutAsync().ConfigureAwait(false);
        _loginApi.Dispose();
        _vpnDriverLogic.Dispose();
    }
}
