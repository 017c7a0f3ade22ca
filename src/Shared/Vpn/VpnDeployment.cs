/*
 * Describes one full deployment (sites, DNS servers, search domains, PAC URL and its persist flag)
 * and gives it field-by-field value equality.
 */
namespace Shared.Vpn;

/// <summary>
/// What the proxy device deploys; compared by value so an identical redeploy is skipped.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Lists go through ListEquality, including the nullable DNS and search-domain lists; sites are
    /// compared by VpnSite's own Equals; the strings and the flag are compared directly.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is VpnDeployment other &&
        ListEquality.Equal(Sites, other.Sites) &&
        ListEquality.Equal(DnsServers, other.DnsServers) &&
        ListEquality.Equal(SearchDomains, other.SearchDomains) &&
        ProxyAutoConfigUrl == other.ProxyAutoConfigUrl &&
        ProxyAutoConfigUrlPersist == other.ProxyAutoConfigUrlPersist;

    /// <summary>
    /// Hashes exactly the fields Equals compares, so deployments that are equal always get the same
    /// hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(ListEquality.Hash(Sites), ListEquality.Hash(DnsServers), ListEquality.Hash(SearchDomains), ProxyAutoConfigUrl, ProxyAutoConfigUrlPersist);
}
