/*
 * Checks small client providers on their own. It covers when the source-IP override raises its
 * change event, how an entitlement token becomes a site, and how the SPA key is named.
 */
namespace Client.Tests.Provider;

using Shared.Client.Logic.Provider;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Xunit;

public class ProviderTests
{
    [Fact]
    public void OverrideSrcIpRaisesOnlyWhenTheValueChanges()
    {
        var provider = new OverrideSrcIpProvider();
        var raised = 0;
        provider.OnOverrideSrcUpdated += () => raised++;

        provider.OverrideSrcIp = "127.0.0.2";
        provider.OverrideSrcIp = "127.0.0.2";
        provider.OverrideSrcIp = null;
        provider.OverrideSrcIp = null;

        Assert.Equal(2, raised);
    }

    [Fact]
    public void SiteParserBuildsASiteFromAnEntitlementToken()
    {
        var token = new EntitlementToken
        {
            TokenInfo = { AllocatedIpv4 = "10.8.0.2" },
            SiteInfo =
            {
                Name = "office",
                Gateways = { new GatewayInfo { Name = "gw1", Host = "gw1.localhost:8443", VpnProtocol = VpnProtocol.Dtls, Weight = 3 } },
                ConnectionBrokers = { new ConnectionBrokerInfo { Name = "b", Host = "broker.localhost" } },
            },
        };
        var spa = new SpaConfigWithMode { Mode = "tcp" };

        // The site's Id comes from the site name, and the Dtls protocol comes out as "dtls". A
        // token without routes gives empty route lists. The SPA config is kept as the same
        // instance.
        var site = SiteParser.CreateSite(token, spa);

        Assert.Equal("office", site.Id);
        Assert.Equal("10.8.0.2", site.AllocatedIpv4);
        Assert.Equal("dtls", Assert.Single(site.Gateways).Protocol);
        Assert.Equal("broker.localhost", Assert.Single(site.ConnectionBrokers).Host);
        Assert.Empty(site.Routes);
        Assert.Empty(site.ExcludedRoutes);
        Assert.Same(spa, site.SpaConfigWithMode);
    }

    [Fact]
    public void SpaKeyIsNamedByTheSiteWhenTheTokenGivesNoName()
    {
        // The two-argument constructor with null dependencies is enough for GetSpa.
        var certificates = new CertificateProvider(null!, null!);
        var token = new EntitlementToken { SiteInfo = { Id = "site-1", SpaKey = "key" } };

        // With no name in the token, the SPA name falls back to the site's Id. An empty token
        // gives a null key.
        var spa = certificates.GetSpa(token);
        Assert.Equal(("site-1", "key"), (spa.Name, spa.Key));
        Assert.Null(certificates.GetSpa(new EntitlementToken()).Key);
    }
}
