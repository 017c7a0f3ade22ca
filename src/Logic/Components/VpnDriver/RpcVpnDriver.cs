/*
 * Adapts the driver link to IVpnDriver. The constructor subscribes to every VpnDriverCommunication
 * event and re-raises each one through this class's own events, and it turns link status into the
 * Connected flag. Site configs are deployed only while connected. The last deployed config is kept
 * so that the same config is not sent twice. Connect clears that record and marks the driver out
 * of sync, so the next SynchronizeSiteConfig call deploys again. Close undeploys first when the
 * link is still up.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

/// <summary>
/// IVpnDriver over the JSON-RPC link to the local VPN driver (VpnDriverCommunication).
/// </summary>
public class RpcVpnDriver : IVpnDriver
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// Last config deployed over the current link, or null when nothing is deployed;
    /// SynchronizeSiteConfig compares it with ==.
    /// </summary>
    private SiteConfig? _siteConfig;

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ErrorDelegate? OnError;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;

    public RpcVpnDriver(ITextCommunicationFactory communicationFactory)
    {
        _communication = new VpnDriverCommunication(communicationFactory);
        // Connected is set before OnConnectionChanged fires, so handlers that read the property
        // see the new value.
        _communication.OnStatusChanged += status =>
        {
            Connected = status == VpnDriverCommunicationStatus.Connected;
            OnConnectionChanged?.Invoke(Connected);
        };
        _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    public string DriverName => "VPN Driver";

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    public void Connect()
    {
        // A new link has nothing deployed; the current config goes out again.
        _siteConfig = null;
        OutOfSync = true;
        _communication.Connect();
    }

    public void Close()
    {
        // Only a live link can carry the undeploy; an IOException from it is logged so that the
        // link is still closed.
        if (Connected)
        {
            try
            {
                UnDeploy();
            }
            catch (IOException e)
            {
                Log.Warn($"Undeploy failed: '{e.Message}'.");
            }
        }
        _communication.Close();
    }

    public void Dispose() => Close();

    public void UnDeploy()
    {
        // Nothing should be deployed after this, so there is nothing left to catch up and
        // OutOfSync is false.
        _siteConfig = null;
        OutOfSync = false;
        _communication.UnDeploy();
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Deploys each new config once; a failed deploy is tried again on the next call.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }
        // The record is written only after Deploy returns, so a throwing Deploy leaves _siteConfig
        // and OutOfSync unchanged.
        _communication.Deploy(siteConfig);
        _siteConfig = siteConfig;
        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
        // Each gateway is reported to the driver with its own call; an empty list sends nothing.
        foreach (var gateway in disconnectedSites)
        {
            _communication.Disconnect(gateway);
        }
    }

    public void LogExtraInfo() => _communication.LogExtraInfo();

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);
}
