namespace Shared.Client.Logic.Components.UserAction.Types;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The answer to a password remedy: a password, a SAML or ID token, or certificate-signed data.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; } = null!;
    public string? SamlToken { get; set; }
    public string? IdToken { get; set; }
    public SignedData? SignedData { get; set; }
    public string? Password { get; set; }

    // Logged, so the secrets only show as present or not.
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, Password: {Password != null}, SamlToken: {SamlToken != null}, IdToken: {IdToken != null}, SignedData: {SignedData != null}";
}
