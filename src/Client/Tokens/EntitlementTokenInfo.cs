namespace Shared.Client.Tokens;

using Shared.Client.Tokens.Interfaces;

public class EntitlementTokenInfo : ITokenInfo
{
    public string TokenId { get; set; } = string.Empty;
    public string AllocatedIpv4 { get; set; } = string.Empty;
    public string AllocatedIpv6 { get; set; } = string.Empty;
}
