namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements granted on one site.
/// </summary>
public class SiteEntitlement
{
    public string SiteName { get; set; } = string.Empty;
    public List<Entitlement> Entitlements { get; set; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s)" +
        (Entitlements.Count == 0 ? "." : ": " + string.Join(", ", Entitlements.Select(entitlement => entitlement.Name)));
}
