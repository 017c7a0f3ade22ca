namespace Shared.Client.Tokens;

/// <summary>
/// An entitlement token (JWT) for one site as received and its parsed content.
/// </summary>
public class EntitlementToken
{
    public string Raw { get; set; } = string.Empty;
    public EntitlementTokenInfo TokenInfo { get; set; } = new();
    public EntitlementSiteInfo SiteInfo { get; set; } = new();
}
