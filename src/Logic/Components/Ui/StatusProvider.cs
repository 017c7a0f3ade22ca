/*
 * Connects the interface to the current session. Interface requests (logout, suspend, profile
 * switch, settings, updates) are forwarded to the session, setup, storage and update logic, and
 * their events are relayed back as this class's own events. Most state changes end in
 * SendCurrentState, which only raises OnSendCurrentState. The SessionCollectionLogic setter must
 * run before any member that calls it. Session changes move the action center and details-handler
 * subscriptions over to the new session. AppSettings holds the update, profile-switch and
 * user-toggle state that the interface reads.
 */
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Shared.Client.Logic.Components.Ui
{
    public class StatusProvider : IActionCenterConsumer
    {
        /// <summary>
        /// Defaults returned by the accessors below when no session is current, so callers get an
        /// empty store, settings and details handler instead of null.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();

        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Shared settings changed by the handlers here. UpdateSettings copies its toggles into the
        /// settings manager.
        /// </summary>
        public readonly AppSettings AppSettings;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        /// <summary>
        /// Set when a web-profile reload is signalled while the connection is not Idle. The next
        /// Logout runs the deferred reload and clears this flag.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;

        /// <summary>
        /// Assigned only through the SessionCollectionLogic setter; members that call it directly
        /// throw a NullReferenceException if they are used before that assignment.
        /// </summary>
        private SessionCollectionLogic _sessionCollectionLogic;

        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event Action OnWebStatusUpdated;

        public SetupLogic SetupLogic { get; }

        /// <summary>
        /// Has no public getter. The setter wires up state pushes, profile-switch completion and
        /// profile selection on the assigned object.
        /// </summary>
        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            set
            {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                // A selected profile id is stored as the settings manager's current profile.
                _sessionCollectionLogic.OnProfileSelected += (profileId) => { _settingsManager.Profile = profileId; };
            }
        }

        /// <summary>
        /// These members call the session collection logic directly and need the setter to have run
        /// first.
        /// </summary>
        public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();
        public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

        /// <summary>
        /// Every session-dependent member below reads through this property, so their values follow
        /// whichever session the collection holds at the moment.
        /// </summary>
        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
        public string HelpUrl => CurrentSessionLogic?.HelpUrl;
        public bool ShouldAutoLogin { get; set; }
        /// <summary>
        /// Has no null guard like its neighbours, so a current session must exist when this is
        /// read.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;
        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
        /// <summary>
        /// Without a session the status reads as Idle, which lets ReloadWebProfiles reload
        /// immediately.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;
        public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }
        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic.FailoverJustCompleted;

        /// <summary>
        /// Subscribes to update, setup, log-package, secure-storage and session-collection events.
        /// The session collection logic is wired separately through its setter.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;

            _versionUpdateLogic = versionUpdateLogic;
            _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
            SetupLogic.OnSetupUpdated += SendCurrentState;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;

            _settingsManager = settingsManager;

            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;

            _systemInformationProvider = systemInformationProvider;

            AppSettings = appSettings;

            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
            _sessionCollection.OnProfileConfigurationReceivedAsync += NotifyOnProfileConfigurationsUpdatedAsync;
        }

        public List<IAction> GetPendingConsumerActions()
        {
            // Without an action center an empty list is returned rather than null.
            return ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            return ActionCenter?.GetUserActionFromId(id);
        }

        /// <summary>
        /// Lets the interface set the updating flag directly; the error flag is left untouched.
        /// </summary>
        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        /// <summary>
        /// A failed download or forced start is shown as an update error; a ready update is read
        /// through HasPendingVersionUpdate.
        /// </summary>
        private Task HandleUpdateStateChangedAsync(UpdateClientResult result)
        {
            // Only the Error state changes the flags; any other state just pushes the current
            // state. Within this class, HasError is cleared again only by a successful
            // StartUpdatingAsync.
            if (result.State == UpdateClientState.Error)
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }

            SendCurrentState();
            return Task.CompletedTask;
        }

        private void HandleOnStartProfileSwitch()
        {
            // Records the start with a local timestamp. The finish handler only moves a Switching
            // record to Done.
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation { SwitchingStatus = ProfileSwitching.Switching, Timestamp = DateTime.Now };
            SendCurrentState();
        }

        private void HandleOnFinishProfileSwitch()
        {
            // A finish without a preceding start leaves the record as it is. No state is pushed
            // here, unlike at the start.
            if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation { SwitchingStatus = ProfileSwitching.Done, Timestamp = DateTime.Now };
        }

        /// <summary>
        /// Detaches from the session the collection reports right now, then attaches to the given
        /// one. If that is already the new session, its handlers are removed and then added again,
        /// so none is attached twice.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
                CurrentSessionLogic.OnLogout -= NotifyOnLogout;
            }

            // With no current session this targets the default handler, and removing a delegate
            // that was never attached has no effect.
            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }

            // A null session leaves everything detached, so no session events reach the interface
            // until a later change supplies a session.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }

            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised right away so listeners refresh the web status for the newly attached
            // session.
            OnWebStatusUpdated?.Invoke();

            Log.Debug("Session has been updated");

            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
            // The current session's own sign-outs (not the interface's Logout) go to the interface.
            sessionLogic.OnLogout += NotifyOnLogout;
        }

        /// <summary>
        /// The central push point; most state changes in this class end with this call.
        /// </summary>
        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Passes no error message. A web-profile reload deferred by ReloadWebProfiles starts here,
        /// after the logout call, without being awaited.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            _sessionCollectionLogic.Logout(clearCredentials, null);

            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                _ = SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// The suspension is awaited before listeners are notified; Resume below is synchronous.
        /// </summary>
        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            await SessionCollectionLogic.SuspendAsync();
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// The task is discarded, so this returns before the switch completes and failures of
        /// SetProfileAsync are not observed here.
        /// </summary>
        public void SwitchProfile(string id)
        {
            Log.Debug($"Switch profile {id}");
            _ = SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

        public void MarkCollectiveFailoverPending() => _sessionCollectionLogic.MarkFailoverPending();

        public void ClearCollectiveFailoverJustCompleted() => _sessionCollectionLogic.ClearFailoverJustCompleted();

        /// <summary>
        /// For example, under any non-Idle status a reload signal only sets _profilesNeedReload and
        /// waits for the next Logout. When Idle, the reload starts immediately without being
        /// awaited.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                _ = SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        /// <summary>
        /// Starts one removal per profile without awaiting any of them, so removals may overlap and
        /// the method returns before they finish.
        /// </summary>
        public void ClearProfiles()
        {
            foreach (Profile profile in _sessionCollection.Profiles)
            {
                _ = SetupLogic.RemoveProfileAsync(profile);
            }
        }

        /// <summary>
        /// Wipes secure storage, then the settings; no event or state push follows.
        /// </summary>
        public void WipeData()
        {
            Log.Debug("Wiping data");
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// A non-empty blob is loaded into secure storage, and only after that load are AutoSaml
        /// and NoIntroMessage read from the settings manager. A null or empty blob skips all of
        /// this.
        /// </summary>
        public void Ready(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            }

            Log.Trace("Received ready");
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info($"Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    // With the intro message disabled, the banner is marked as shown on the
                    // current details handler, or on the default one when there is no session.
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            OnReady?.Invoke();
            SendCurrentState();
            // Assigned after OnReady and the state push, so handlers of those two still see the
            // previous value.
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Each toggle setter updates AppSettings and persists it through UpdateSettings. In
        /// service mode the change stays in AppSettings only and no state is pushed.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Changes the language only; nothing is persisted and no state is pushed.
        /// </summary>
        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            // The host is kept in AppSettings rather than handed to the system information
            // provider.
            AppSettings.BrowserHost = host;
        }

        public Task<string> SaveLogsAsync()
        {
            return _logPackageHandler.SaveLogsAsync();
        }

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        /// <summary>
        /// Only relays the blob to listeners; nothing is stored here.
        /// </summary>
        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// Writes all four toggles together, so each Set method also rewrites the other three with
        /// their current AppSettings values. The early return in service mode skips both persisting
        /// and the state push.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            if (_settingsManager.IsService) return;

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning PIN caching off removes the cached PIN, but only when the selected profile's
            // identity provider is a CertificateProvider.
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }

            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Pushes state twice, first to show updating and then with the result. On success
        /// IsClientUpdating stays true and the error fields are cleared. On failure the error text
        /// is stored and updating is turned off, which needs a non-null errorMessage.
        /// </summary>
        public async Task<(bool, ErrorMessage)> StartUpdatingAsync()
        {
            AppSettings.UpdateClientData.IsClientUpdating = true;
            SendCurrentState();
            var (success, errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();

            if (success)
            {
                AppSettings.UpdateClientData.HasError = false;
                AppSettings.UpdateClientData.ErrorMessage = null;
            }
            else
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.ErrorMessage = errorMessage.Message;
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }

            SendCurrentState();

            return (success, errorMessage);
        }

        /// <summary>
        /// A null settings contract or identifier returns early without a state push.
        /// applyProfilesDirectly also turns on auto-login. If HandleProfileConfiguration returns
        /// true, a user action is added whose callback applies the configurations from disk;
        /// otherwise that user action is removed.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");

            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            if (applyProfilesDirectly)
            {
                ShouldAutoLogin = true;
            }

            if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
            {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }

            SendCurrentState();
        }

        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            // The state push comes only after the awaited invocation of the async subscribers has
            // finished.
            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
            SendCurrentState();
        }

        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");

            // Without an instance, only the first subscriber, in subscription order, receives the
            // link, through DynamicInvoke with a null instance. With an instance, every subscriber
            // gets it. For example, with two listeners and no instance, only the one added first
            // is called.
            if (!instance.HasValue)
            {
                var samlLinkDelegate = OnSendSamlLink;
                samlLinkDelegate?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
            }
            else
            {
                OnSendSamlLink?.Invoke(url, instance);
            }
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private void NotifyOnLogout(bool clearCredentials, ErrorMessage errorMessage)
        {
            Log.Trace("[NotifyOnLogout]");
            OnLogout?.Invoke(clearCredentials, errorMessage);
        }

        /// <summary>
        /// Lets the current session add its extra info to the temp directory, then returns the
        /// shortcut store (the default store when there is no session) to whoever raised
        /// OnSaveLogs.
        /// </summary>
        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }
    }
}
