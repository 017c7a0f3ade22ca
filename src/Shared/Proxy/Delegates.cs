/*
 * Callback signatures for proxy events: a status change carrying the sites and optional IPv4/IPv6
 * addresses, and a control-channel message or error for a site id.
 */
namespace Shared.Proxy;

using Shared.Client.Logic.Components.Sites.Types;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);
public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object? message);
public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
