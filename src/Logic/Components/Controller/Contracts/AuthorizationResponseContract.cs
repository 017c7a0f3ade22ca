/*
 * Entitlement tokens and site entitlements start as empty lists. RingfenceRules, ClientSettings,
 * ProfileSettings and the string fields stay null when the reply leaves them out.
 * ProxyAutoConfigPersist is false by default.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using Shared.Client.Tokens;

/// <summary>
/// Reply of the authorization endpoint; read by TokenParser.ParseAuthorizationData.
/// </summary>
public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = new();
    public List<SiteEntitlement> SiteEntitlements { get; set; } = new();
    public List<object>? RingfenceRules { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? ClaimsToken { get; set; }
    public string? MessageOfTheDay { get; set; }
}
