/*
 * Turns one proxy site status change into SiteStatus entries keyed by site name.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Vpn;

public static class SiteConfigToDeploy
{
    // The status entries (keyed by site name) that a proxy site status change produces.
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp,
        VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        // Up maps to connected, Connected to connecting, and anything else to disconnected. An
        // empty host or IP becomes null. Example: Connected with host "" gives connecting and a
        // null Host.
        var siteStatus = new SiteStatus
        {
            Status = status switch
            {
                VpnSiteStatus.Up => SiteStatus.StatusConnected,
                VpnSiteStatus.Connected => SiteStatus.StatusConnecting,
                _ => SiteStatus.StatusDisconnected
            },
            Host = string.IsNullOrEmpty(gatewayHost) ? null : gatewayHost,
            Ip = string.IsNullOrEmpty(gatewayIp) ? null : gatewayIp,
            NatMode = natMode,
            VpnErrorCode = vpnErrorCode
        };
        // Always a single entry, keyed by the given site.
        return new Dictionary<string, SiteStatus> { [site] = siteStatus };
    }
}
