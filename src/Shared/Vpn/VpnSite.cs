/*
 * One site as deployed: name, addresses, routes, excluded routes, gateways, SPA config, routing
 * flag and connection brokers, with value equality over all of them.
 */
namespace Shared.Vpn;

using Shared.Client.Spa;

public class VpnSite
{
    public string Name { get; set; } = "";
    public string? Ip4 { get; set; }
    public string? Ip6 { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();
    public List<VpnGateway> Gateways { get; set; } = new();
    public SpaConfigWithMode? SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }
    public string? ConnectionBrokers { get; set; }

    /// <summary>
    /// SpaConfigWithMode is compared through SpaEquals on Mode, Name and Key, not through its own
    /// Equals. Lists go through ListEquality.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is VpnSite other &&
        Name == other.Name &&
        Ip4 == other.Ip4 &&
        Ip6 == other.Ip6 &&
        ListEquality.Equal(Routes, other.Routes) &&
        ListEquality.Equal(ExcludedRoutes, other.ExcludedRoutes) &&
        ListEquality.Equal(Gateways, other.Gateways) &&
        SpaEquals(SpaConfigWithMode, other.SpaConfigWithMode) &&
        EntitlementBasedRouting == other.EntitlementBasedRouting &&
        ConnectionBrokers == other.ConnectionBrokers;

    /// <summary>
    /// SpaConfigWithMode is left out of the hash. This still keeps the rule that equal sites hash
    /// alike. Sites that differ only in SPA config simply share a hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Name, Ip4, Ip6, ListEquality.Hash(Routes), ListEquality.Hash(ExcludedRoutes), ListEquality.Hash(Gateways), EntitlementBasedRouting, ConnectionBrokers);

    /// <summary>
    /// The same instance or two nulls count as equal, and a single null does not. Otherwise Mode,
    /// Name and Key must all match.
    /// </summary>
    private static bool SpaEquals(SpaConfigWithMode? a, SpaConfigWithMode? b) =>
        ReferenceEquals(a, b) || (a != null && b != null && a.Mode == b.Mode && a.Name == b.Name && a.Key == b.Key);
}
