namespace Shared.Client.Tokens;

/// <summary>
/// The claims token (JWT) as received and its parsed content.
/// </summary>
public class ClaimsToken
{
    public string Token { get; set; } = string.Empty;
    public ClaimsTokenInfo Info { get; set; } = new();
}
