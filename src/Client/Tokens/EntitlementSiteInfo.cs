namespace Shared.Client.Tokens;

public class EntitlementSiteInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? SpaKey { get; set; }
    public string? SpaKeyName { get; set; }
    public List<string>? Routes { get; set; }
    public List<string>? ExcludedRoutes { get; set; }
    public List<GatewayInfo> Gateways { get; set; } = new();
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();
    public bool EntitlementBasedRouting { get; set; }
}
