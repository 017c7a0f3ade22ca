/*
 * Drives the VPN driver connection from a periodic Process call. Each time the reconnect retry
 * timer expires, it connects if needed, pushes the log level, and then either closes the driver or
 * synchronizes the site config, depending on whether the site status provider's prerequisites
 * hold. It then applies queued site updates and reports disconnected gateways. Driver callbacks
 * park site snapshots in _updatedSites under a lock on the provider and publish connection state
 * and addresses right away through OnVpnStatusUpdated. Every driver callback is ignored while the
 * provider is suspended.
 */
using System;
using System.IO;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Base.Exceptions;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        /// <summary>
        /// Follows driver connection events rather than _vpnDriver.Connected. Site updates are
        /// dropped while it is false.
        /// </summary>
        private bool _connected;
        private string _ipV4;
        private string _ipV6;

        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;
        /// <summary>
        /// Set on connect and on every log level change, and cleared only after SetLogLevel
        /// returns. If SetLogLevel throws, the next pass tries again.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Becomes true in any pass where the prerequisites hold. It lets a later loss of
        /// prerequisites close the driver exactly once.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// The newest site snapshot from the driver, waiting for Process. It is guarded by locking
        /// _siteStatusProvider.
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public LogicStatus Status { get; private set; }

        public VpnDriverLogic(
            IVpnDriver vpnDriver,
            RetryTimer reconnectRetryTimer,
            ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;
            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            // Every call starts as Working. Status becomes Idle only after a full pass with the
            // driver in sync.
            Status = LogicStatus.Working;

            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is restarted before the work, so a pass that throws is simply retried
                // at the next expiry.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime);
                // ProcessInternal returns true on every path, so only an exception keeps this
                // branch from running.
                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // Without prerequisites no connection is attempted, and the pass still counts as
                // successful.
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // Example: prerequisites held in the last pass, so _canUnDeploy is true, and now
                // they fail. The driver is closed once and the flag is cleared, so later failing
                // passes skip the close.
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));

                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;

                // Connected is checked again because the prerequisites branch can be reached
                // without a connect in this pass.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // This is the same lock the status and connection handlers take. A disconnect that
            // clears the snapshot therefore cannot interleave with applying it.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();

            // Only a non-empty batch is passed to the driver.
            if (disconnectedSites.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            // A rejected client certificate forces a VPN certificate renewal, unless a CA
            // certificate update is already forced, in which case that request is left in place.
            if (code.IsBadClientCertificate() &&
                _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            string status = String.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog("Statuses: '" + status + "'"));

            lock (_siteStatusProvider)
            {
                // Only the newest snapshot survives. An older one not yet applied is overwritten.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }
                _updatedSites = sites;
            }

            // Addresses are published at once, while the site statuses wait for the next Process
            // pass.
            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            // A new config only sets Status back to Working. The actual synchronization happens in
            // the next Process pass the timer allows.
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                // Under the same lock, the queued snapshot is discarded and every site is marked
                // disconnected, so a stale snapshot cannot mark them connected again.
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            // The addresses are not cleared on disconnect, so subscribers get the last known ones
            // together with false.
            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Picked up in the next Process pass that gets past the timer, whether or not the
            // driver is connected.
            _trySetLogLevel = true;
        }
    }
}
