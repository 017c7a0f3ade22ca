namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

// OnConnectionChanged comes from IVpnDriverControlChannelCommunication.
public interface IVpnDriver : IVpnDriverControlChannelCommunication, IDisposable
{
    string DriverName { get; }
    bool Connected { get; }
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate? OnSiteStatusChanged;
    event ErrorDelegate? OnError;
    event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    void Connect();
    void Close();
    void SetLogLevel(LogLevel logLevel);
    void SynchronizeSiteConfig(SiteConfig siteConfig);
    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    // Asks the driver to log extra diagnostics; drivers without such information do nothing.
    void LogExtraInfo()
    {
    }
}
