/*
 * Holds one site's configuration: its id, the IPv4 and IPv6 addresses allocated to it, its
 * gateways and connection brokers, routes and excluded routes, an entitlement-based routing flag
 * and its SPA configuration. The constructor stores the lists as given, without copying, so later
 * changes made through the caller's references show here. Every property can also be replaced
 * afterwards.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

public class Site
{
    public Site(string id, string allocatedIpv4, string allocatedIpv6, List<Gateway> gateways, List<ConnectionBroker> connectionBrokers,
        bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
        Id = id;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
        Gateways = gateways;
        ConnectionBrokers = connectionBrokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfigWithMode = spaConfigWithMode;
    }

    public string Id { get; set; }
    public string AllocatedIpv4 { get; set; }
    public string AllocatedIpv6 { get; set; }
    public List<Gateway> Gateways { get; set; }
    public List<ConnectionBroker> ConnectionBrokers { get; set; }
    public bool EntitlementBasedRouting { get; set; }
    public List<string> Routes { get; set; }
    public List<string> ExcludedRoutes { get; set; }
    public SpaConfigWithMode SpaConfigWithMode { get; set; }
}
