namespace Shared.Client.Tokens;

using Shared.Client.Tokens.Interfaces;

public class ClaimsTokenInfo : ITokenInfo
{
    public string TokenId { get; set; } = string.Empty;
    public string? DistinguishedName { get; set; }
    public string Username { get; set; } = string.Empty;

    public override string ToString() => $"Id: {TokenId}, Username: {Username}, Distinguished Name: {DistinguishedName}";
}
