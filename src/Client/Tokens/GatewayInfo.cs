namespace Shared.Client.Tokens;

public class GatewayInfo
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public VpnProtocol VpnProtocol { get; set; }
    public int Weight { get; set; }
}
