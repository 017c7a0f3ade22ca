/*
 * Adapts a ProxyVpnDevice to the IVpnDriver contract. The constructor creates the device for
 * localhost and forwards its site-status and control-channel events to the driver's own events.
 * Connect marks the driver connected but out of sync until SynchronizeSiteConfig deploys a site
 * config converted to JSON. Close, Dispose and UnDeploy reset this state and log the device out.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver
{
    private bool _connected;
    private SiteConfig? _siteConfig;
    private readonly ProxyVpnDevice _proxyVpnDevice;

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public bool OutOfSync { get; private set; }

    /// <summary>
    /// The setter raises OnConnectionChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public bool Connected
    {
        get => _connected;
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "SDP_PROXY Driver";

    /// <summary>
    /// The device connects first, so if its Connect throws, Connected and OutOfSync keep their old
    /// values.
    /// </summary>
    public void Connect()
    {
        _proxyVpnDevice.Connect();
        OutOfSync = true;
        Connected = true;
    }

    public void Dispose()
    {
        Log.Info("Disposing ProxyVpnDriver");
        Close();
    }

    public void Close()
    {
        UnDeploy();
    }

    /// <summary>
    /// Clearing _siteConfig makes the next SynchronizeSiteConfig after a reconnect deploy again,
    /// even with the same config.
    /// </summary>
    public void UnDeploy()
    {
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // A config equal by == to the last deployed one is skipped, so repeated calls do not
        // redeploy; nothing is deployed while disconnected.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        Log.Debug($"Site Config received to deploy '{siteConfig}'");

        var deploy = siteConfig.ConvertToVpnDeployment().ToJson();

        Log.Debug($"Deploying '{deploy}'.");

        _proxyVpnDevice.Deploy(deploy, siteConfig.ClientCertificateP12, siteConfig.CaCert);

        // Stored once deployed, so if Deploy throws, a retry with the same config deploys it.
        _siteConfig = siteConfig;
        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel)
    {
    }

    public void GatewayDisconnected(List<Client.Logic.Components.Gateway.Types.DisconnectedGateway> disconnectedSites)
    {

    }

    private void NotifyOnSiteStatusChanged(Sites sites, string? ip4, string? ip6)
    {
        Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        // OnSiteStatusChanged subscribers get every update first, even ones with null Statuses.
        // Each site then reported as Disconnected raises one OnControlChannelErrorReceived with
        // its site key.
        if (sites.Statuses == null) return;

        foreach (var sitesStatus in sites.Statuses.Where(sitesStatus =>
                     sitesStatus.Value.SiteState == SiteState.Disconnected)) 
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object? message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        // Passes the contract straight to the device, without checking Connected.
        _proxyVpnDevice.SendToServer(contract);
    }
}
