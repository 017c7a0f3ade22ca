namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;

/// <summary>
/// The sites of one session: the configuration to deploy, built from the entitlement tokens and
/// the certificates, and the statuses the driver reports.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private SiteConfig? _siteConfig;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
    }

    public event Action<SiteConfig>? OnSiteConfigUpdated;

    public bool Suspended { get; set; }

    public Sites Sites { get; set; } = new();

    // Built from the current tokens on each read; the previous instance is kept while it is equal,
    // so the driver deploys once per change. Null without entitled sites or VPN certificate.
    public SiteConfig? SiteConfig
    {
        get
        {
            var siteConfig = CreateSiteConfig();
            if (siteConfig == null)
            {
                return _siteConfig = null;
            }
            if (_siteConfig == null || !IsSame(siteConfig, _siteConfig))
            {
                _siteConfig = siteConfig;
                OnSiteConfigUpdated?.Invoke(siteConfig);
            }
            return _siteConfig;
        }
    }

    public bool ArePrerequisitesFulfilled() =>
        !Suspended &&
        _tokenProvider.ClaimsToken != null &&
        _tokenProvider.AuthorizationData != null &&
        !string.IsNullOrEmpty(_certificateProvider.VpnCertificate);

    // Queues a gateway the session lost; the VPN driver logic reports it to the driver.
    public void AddDisconnectedGateway(DisconnectedGateway gateway)
    {
        lock (_disconnectedGateways)
        {
            _disconnectedGateways.Add(gateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            var gateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return gateways;
        }
    }

    public void SetAllSitesDisconnected()
    {
        Sites = new Sites(Sites.Statuses?.ToDictionary(site => site.Key, _ => new SiteStatus()) ?? new());
    }

    private SiteConfig? CreateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens;
        var certificate = _certificateProvider.VpnCertificate;
        if (tokens is not { Count: > 0 } || string.IsNullOrEmpty(certificate))
        {
            return null;
        }
        return new SiteConfig
        {
            Sites = tokens.Select(token =>
            {
                var spa = _certificateProvider.GetSpa(token);
                return SiteParser.CreateSite(token, new SpaConfigWithMode { Name = spa.Name, Key = spa.Key });
            }).ToList(),
            ClientCertificateP12 = certificate,
            CaCert = _certificateProvider.CaCertificate ?? "",
            DnsServers = _tokenProvider.AuthenticationData?.DnsServers,
            SearchDomains = _tokenProvider.AuthenticationData?.DnsSearchDomains,
            ProxyAutoConfigUrl = _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false
        };
    }

    private static bool IsSame(SiteConfig a, SiteConfig b) =>
        a.ClientCertificateP12 == b.ClientCertificateP12 &&
        a.CaCert == b.CaCert &&
        a.ConvertToVpnDeployment().Equals(b.ConvertToVpnDeployment());
}
