namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Vpn;

// The sites of a session together with the VPN client certificate (PKCS#12) and the CA.
public class SiteConfig
{
    // Gateways without a port in their host are reached on the TLS port.
    private const int DefaultGatewayPort = 443;

    public List<Site> Sites { get; set; } = new();
    public string ClientCertificateP12 { get; set; } = "";
    public string CaCert { get; set; } = "";
    // DNS and proxy auto-config settings of the session, deployed with the sites.
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public VpnDeployment ConvertToVpnDeployment()
    {
        return new VpnDeployment
        {
            Sites = Sites.Select(site => new VpnSite
            {
                Name = site.Id,
                Ip4 = string.IsNullOrEmpty(site.AllocatedIpv4) ? null : site.AllocatedIpv4,
                Ip6 = string.IsNullOrEmpty(site.AllocatedIpv6) ? null : site.AllocatedIpv6,
                Routes = site.Routes ?? new List<string>(),
                ExcludedRoutes = site.ExcludedRoutes ?? new List<string>(),
                Gateways = site.Gateways.Select(gateway => new VpnGateway
                {
                    Id = gateway.Name,
                    Hostname = VpnGateway.HostOf(gateway.Host),
                    Port = VpnGateway.PortOf(gateway.Host, DefaultGatewayPort),
                    Protocol = gateway.Protocol,
                    Weight = gateway.Weight
                }).ToList(),
                SpaConfigWithMode = site.SpaConfigWithMode,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                // Handed to the TLS shim as a comma-separated host list.
                ConnectionBrokers = site.ConnectionBrokers is { Count: > 0 } brokers
                    ? string.Join(",", brokers.Select(broker => broker.Host))
                    : null
            }).ToList(),
            DnsServers = DnsServers,
            SearchDomains = SearchDomains,
            ProxyAutoConfigUrl = ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = ProxyAutoConfigUrlPersist
        };
    }
}
