/*
 * Event signatures for the VPN driver layer: link status, connection state, control-channel
 * messages and errors, driver errors, seconds of network idle time, and site status with optional
 * IPv4 and IPv6 addresses.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
public delegate void ConnectionChangedDelegate(bool connected);
public delegate void ControlChannelErrorReceivedDelegate(string siteId);
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object? message);
public delegate void ErrorDelegate(VpnErrorCode vpnErrorCode, string message);
public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
public delegate void SiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);
