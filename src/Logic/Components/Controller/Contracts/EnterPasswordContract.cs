/*
 * Password remedy answer: the claim suffix plus an optional SAML response, ID token, signed data,
 * password and provider id.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; } = string.Empty;
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public SignedData? SignedData { get; set; }
    public string? Password { get; set; }
    public string? ProviderId { get; set; }
}
