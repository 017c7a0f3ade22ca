namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What the controller granted on authorization: entitlement tokens and the settings that come
/// with them.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; set; } = new();
    public List<SiteEntitlement> SiteEntitlements { get; set; } = new();
    public List<object>? RingfenceRules { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }

    /// <summary>
    /// Refreshed claims token, when the controller sent one.
    /// </summary>
    public ClaimsToken? ClaimsToken { get; set; }

    public string? MessageOfTheDay { get; set; }
}
