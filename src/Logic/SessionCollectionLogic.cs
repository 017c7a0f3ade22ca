using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.ClientIdle;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Owns the per-profile session list through SessionCollection and drives queued removals,
    /// additions and selections before processing the current session.
    /// </summary>
    public class SessionCollectionLogic : IAsyncDisposable
    {
        private readonly SessionLogicFactory _sessionLogicFactory;
        private readonly IClientIdleLogic _clientIdleLogic;
        private readonly SessionCollection _sessionCollection;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _clientIdleLogic = idleLogic;
        }

        public event Action OnSendCurrentState;
        public event FinishProfileSwitchDelegate OnFinishProfileSwitch;
        public event Action<string> OnProfileSelected;
        
        private CancellationTokenSource _profileSelectionCts;

        private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
        private ISessionLogic CurrentSessionLogic
        {
            get => _sessionCollection.CurrentSessionLogic;
            set => _sessionCollection.CurrentSessionLogic = value;
        }

        private bool _failoverPending;
        private bool _failoverJustCompleted;

        /// <summary>
        /// Marks that the next profile switch is part of a failover.
        /// When the switch completes, the new session's finish page will be skipped.
        /// </summary>
        public void MarkFailoverPending()
        {
            _failoverPending = true;
        }

        /// <summary>
        /// True if the last profile switch was a failover (set during the switch, 
        /// consumed by the Finish transition in SessionStateMachineLogic).
        /// </summary>
        public bool FailoverJustCompleted => _failoverJustCompleted;

        /// <summary>
        /// Called after Finish page has skipped the failover continuation.
        /// Consumes the one-time flag so the next connection attempt shows the Finish page normally.
        /// </summary>
        public void ClearFailoverJustCompleted()
        {
            _failoverJustCompleted = false;
        }

        /// <summary>
        /// Cancel any in-progress profile selection.
        /// </summary>
        public void AbortProfileSelection()
        {
            _profileSelectionCts?.Cancel();
        }

        /// <summary>
        /// True while a selection token exists and is not cancelled, or while further selections
        /// are still queued; after a switch finishes the token is null, so only the queue counts.
        /// </summary>
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false
                                               || _sessionCollection.HasQueuedSessionSelections();

        public bool IsFallbackSession()
        {
            // A weight of zero marks a fallback profile; a null session, profile or grouping
            // yields false rather than true.
            return CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;
        }

        /// <summary>
        /// Returns the earliest UnavailableAt among the sessions grouped with the current profile,
        /// or MinValue when the group is not found. Throws if there is no current session.
        /// </summary>
        public DateTimeOffset GetFirstUnavailableAtInGroup()
        {
            var currentProfile = CurrentSessionLogic.Profile;
            
            if (!_sessionCollection.TryGetSessionLogics(currentProfile, out var relatedProfiles))
            {
                return DateTimeOffset.MinValue;
            }

            return relatedProfiles.Min(s => s.UnavailableAt);
        }
        /// <summary>
        /// Order matters: removals run first so a removed current session queues its replacement
        /// selection, additions run next so selected profiles already have sessions, then
        /// selections. Returns false when no session could be made current.
        /// </summary>
        public async Task<bool> ProcessAsync(Time currentTime)
        {
            while (_sessionCollection.TryDequeueSessionRemoval(out var sessionToRemove))
            {
                await RemoveSessionAsync(sessionToRemove).ConfigureAwait(false);
                
            }
            while (_sessionCollection.TryDequeueSessionAddition(out var profile))
            {
                await CreateSessionLogicAsync(profile);
            }

            while (_sessionCollection.TryDequeueSessionSelection(out var sessionProfile))
            {
                // A profile added while an earlier switch ran gets its session before it is selected.
                while (_sessionCollection.TryDequeueSessionAddition(out var profile))
                {
                    await CreateSessionLogicAsync(profile);
                }
                await ProcessSwitchSessionAsync(currentTime, sessionProfile);
            }

            // Covers start-up and the case where every queued selection ended without a session.
            if (CurrentSessionLogic == null)
            {
                var profile = _sessionCollection.GetFirstPrioritizedProfile();
                if (profile != null)
                {
                    Log.Info($"No current session logic, selecting the highest prioritized profile.");
                    await ProcessSwitchSessionAsync(currentTime, profile);
                }
            }

            if (CurrentSessionLogic == null)
            {
                return false;
            }
            
            // Idle handling sees every session, but only the current one is processed each tick.
            await _clientIdleLogic.ProcessAsync(currentTime, SessionLogics);
            await CurrentSessionLogic.ProcessAsync(currentTime);

            return true;
        }

        /// <summary>
        /// Suspends a logged-in previous session before selecting a new one, so two sessions never
        /// stay connected at once. The finally block always clears the token and raises the finish
        /// and state events, even on cancellation.
        /// </summary>
        private async Task ProcessSwitchSessionAsync(Time currentTime, Components.Profiles.Profile profile)
        {
            Log.Info($"Switching to {profile.ToLogString()}");
            // Created before the state update so ProfileSelectionOngoing already reports true to
            // listeners.
            _profileSelectionCts = new CancellationTokenSource();
            OnSendCurrentState?.Invoke(); // Trigger a state update to register that we are connecting with another profile
            var lastSessionLogic = CurrentSessionLogic;
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() ?? false)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
                
                await CurrentSessionLogic.SuspendAsync(false);
                // One processing pass lets the suspension take effect before the next session is
                // selected.
                await CurrentSessionLogic.ProcessAsync(currentTime);
            }

            var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);
            try
            {
                CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Swallow the exception since the profile switch was aborted by the user
                Log.Info($"Profile selection was aborted by user. Keeping the previous profile.");
                // With nothing to keep, a session is still chosen by weight, ignoring
                // availability, so the client is never left without one after a cancel.
                if (CurrentSessionLogic == null)
                {
                    Log.Info("No previous profile. Selecting profile in group.");
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }

                CurrentSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
            }
            finally
            {
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;
                if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }

                // Compares by ExtractedId, so switching to another session within the same profile
                // group counts as not new when the IDs match.
                var isNewProfile = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;
                
                if (isNewProfile)
                {
                    // A null session gives true here, so nothing is cleared; a license-expired
                    // message is kept across the switch, and other login errors are cleared.
                    if (!(CurrentSessionLogic?.IsLicenseExpiredErrorMessage() ?? true))
                    {
                        CurrentSessionLogic?.ClearLoginErrorMessage();
                    }
                }

                // The pending flag is cleared whatever happens, so a failover mark never carries
                // over to a later, unrelated switch.
                if (_failoverPending && isNewProfile && (CurrentSessionLogic != null))
                {
                    // Failover just completed: signal that the session's finish page should be skipped.
                    // Only set the flag if we actually switched to a new profile (CurrentSessionLogic != null).
                    // Reset UI action back to login on the old profile so Finish page shows login form.
                    _failoverJustCompleted = true;
                    lastSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
                }
                _failoverPending = false;
                
                CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
                OnFinishProfileSwitch?.Invoke();
                OnSendCurrentState?.Invoke();
            }

            // The new session may have been suspended by an earlier switch away from it.
            if (CurrentSessionLogic?.IsSuspended ?? false)
            {
                Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
                CurrentSessionLogic.Resume();
            }
            
            Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
            await OfferPreferredProfileAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// On a fallback profile the user is offered to reconnect to the group's preferred one,
        /// which is then tried again at once.
        /// </summary>
        private Task OfferPreferredProfileAsync()
        {
            if (!IsFallbackSession() || !_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var group)
                || group.MinBy(s => s.Profile.Grouping?.Priority ?? 0) is not { } preferred || preferred == CurrentSessionLogic
                || CurrentSessionLogic.ActionCenter is not ActionCenter actionCenter)
            {
                return Task.CompletedTask;
            }

            return actionCenter.AddAsync(new ReconnectFallbackProfileAction($"Connected to the fallback profile '{CurrentSessionLogic.Profile.Name}'. Reconnect to '{preferred.Profile.Name}'?", () =>
            {
                preferred.ResetAllSitesDownTimeStamp();
                _sessionCollection.QueueSessionSelection(preferred.Profile);
                return Task.CompletedTask;
            }));
        }

        /// <summary>
        /// Returns the existing group for the profile, or a one-element list holding a newly
        /// created session.
        /// </summary>
        private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Components.Profiles.Profile profile)
        {
            // If the profile is not found in the collection of profiles (SessionLogics), create a session logic for it
            return (_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
                ? sessionLogics
                : new List<ISessionLogic>(1) {await CreateSessionLogicAsync(profile)};
        }

        /// <summary>
        /// Ignores duplicates by profile so a profile never has two sessions.
        /// </summary>
        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
            {
                return; // Already exists, don't add it twice
            }

            SessionLogics.Add(sessionLogic);
        }
        
        /// <summary>
        /// Idempotent: an existing session for the profile is returned instead of creating a second
        /// one.
        /// </summary>
        private async Task<ISessionLogic> CreateSessionLogicAsync(Components.Profiles.Profile profile)
        {
            if (_sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
            {
                Log.Warn($"Session for {profile.ToLogString()} already exists " );
                return sessionLogic;
            }
            
            Log.Info($"Creating session for {profile.ToLogString()}.");
            var newSessionLogic = await _sessionLogicFactory.CreateAsync(profile);
            AddSessionLogic(newSessionLogic);

            return newSessionLogic;
        }

        private async Task RemoveSessionAsync(ISessionLogic session)
        {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");
            // A second removal of the same session is a no-op and raises no state event.
            if (!SessionLogics.Remove(session))
            {
                // Session may not exist since this may run on the message queue and we might have called RemoveSessionAsync twice for the same session.
                // It's not a big deal, the call had no effect here but it's cleaner to debug event logs.
                Log.Info("Could not find the session.");
                return;
            }

            if (session == CurrentSessionLogic)
            {
                // Cleared before the selection is queued so the next ProcessAsync switches without
                // suspending the disposed session.
                CurrentSessionLogic = null;
                // We'll still need another session, select the highest prioritized session that is not the session that was removed.
                _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }
            
            // Disposed only after it is detached from the collection and from the current slot.
            await session.DisposeAsync().ConfigureAwait(false);
            OnSendCurrentState?.Invoke();
        }

        public async Task SuspendAsync()
        {
            if (CurrentSessionLogic != null)
            {
                await CurrentSessionLogic.SuspendAsync(false);
            }
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }

        /// <summary>
        /// Logs out every logged-in session in the current profile's group, not just the current
        /// one. OnFinishProfileSwitch is raised on every path.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage errorMessage)
        {
            if (CurrentSessionLogic?.Profile == null)
            {
                Log.Warn("No session logics found for the current profile.");
                OnFinishProfileSwitch?.Invoke();
                return;
            }

            if (!_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var sessionLogics))
            {
                Log.Warn("No session logics found for the current profile.");
                OnFinishProfileSwitch?.Invoke();
                return;
            }
            
            foreach (var sessionLogic in sessionLogics.Where(s => s.ConnectionStatus.IsLoggedIn()))
            {
                sessionLogic.Logout(removeCredentials, errorMessage);
            }
            
            OnFinishProfileSwitch?.Invoke();
        }
        
        /// <summary>
        /// Only used for Entra and LinOTP to show if the portal is currently being displayed.
        /// </summary>
        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        /// <summary>
        /// Both user-action methods require a current session and throw otherwise.
        /// </summary>
        public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
        {
            await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
        }

        public async Task RemoveProfileConfigurationUserActionAsync()
        {
            await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
        }
    }
}
