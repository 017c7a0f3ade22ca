/*
 * Maps an entitlement token's site and token details, plus the given SPA configuration, into a
 * Site with its gateways and connection brokers.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            // The site id comes from SiteInfo.Name, not SiteInfo.Id.
            var id = entitlementToken.SiteInfo.Name;
            // Null route lists become empty lists. Gateways and ConnectionBrokers get no such
            // guard, and a null there throws.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
            // The VPN protocol is passed as its lowercased enum name.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
            var brokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();
            return new Site(id, allocatedIpv4, allocatedIpv6, gateways, brokers, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
