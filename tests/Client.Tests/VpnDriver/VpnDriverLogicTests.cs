/*
 * Drives VpnDriverLogic through repeated Process calls while the driver runs on a local port,
 * reached by RpcVpnDriver over a local text connection. Each test first signs in by storing a
 * client certificate and having CertificateProvider retrieve it. It then polls the
 * SiteStatusProvider until the sites reach the expected state. The token provider entitles the
 * user to two sites, office and lab, so states are compared as the key-sorted string
 * "lab:…,office:…". The certificates are generated once per run: a CA, a client certificate it
 * issued, which the driver accepts, and a self-signed one it refuses.
 */
namespace Client.Tests.VpnDriver;

using Shared.Base.Stream;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Stubs.VpnDriver;
using Xunit;

// VpnDriverLogic with the driver over VpnDriverCommunication, against the driver stand-in.
public sealed class VpnDriverLogicTests : IDisposable
{
    /// <summary>
    /// Static, so key generation runs once and every test instance shares the same PEM and PKCS#12
    /// strings.
    /// </summary>
    private static readonly (string Ca, string Client, string Stranger) Certificates = CreateCertificates();

    /// <summary>
    /// Created with 0; the port actually in use is read back from Port when the connection factory
    /// is built.
    /// </summary>
    private readonly VpnDriverStub _driver = VpnDriverStub.Start(0);
    /// <summary>
    /// Two entitlement tokens give the sites office and lab, each with its own allocated IPv4
    /// address. The claims token carries the distinguished name cn=alice, matching the
    /// certificates' CN=alice subject.
    /// </summary>
    private readonly Tokens _tokens = new()
    {
        ClaimsToken = new ClaimsToken { Info = { DistinguishedName = "cn=alice" } },
        AuthorizationData = new AuthorizationData { Tokens = { Token("office", "10.8.0.2"), Token("lab", "10.9.0.2") } },
    };
    private readonly Storage _storage = new();
    private readonly CertificateProvider _certificates;
    private readonly SiteStatusProvider _sites;
    private readonly VpnDriverLogic _logic;

    public VpnDriverLogicTests()
    {
        // Setting the generated CA is what lets the issued client certificate pass and the
        // self-signed one fail.
        _certificates = new CertificateProvider(_storage, _tokens) { CaCertificate = Certificates.Ca };
        _sites = new SiteStatusProvider(_tokens, _certificates);
        var driver = new RpcVpnDriver(new LocalTextCommunicationFactory($"127.0.0.1:{_driver.Port}"));
        _logic = new VpnDriverLogic(driver, new RetryTimer(60, RetryTimer.Behavior.Normal), _sites, _certificates);
    }

    public void Dispose()
    {
        _logic.Dispose();
        _driver.Dispose();
    }

    [Fact]
    public void DeploysTheEntitledSitesOnceAndUndeploysOnceWhenPrerequisitesAreLost()
    {
        SignIn(Certificates.Client);

        // After both sites connect, one more Process call must not deploy again, so Deploys stays
        // at 1. The driver has been given the "Info" log level, and the logic has settled to Idle.
        ProcessUntil(() => SiteStates() == "lab:Connected,office:Connected");
        _logic.Process(Time.Now);
        Assert.Equal(1, _driver.Deploys);
        Assert.Equal("Info", _driver.LogLevel);
        Assert.Equal(LogicStatus.Idle, _logic.Status);

        // A gateway reported as disconnected is expected to reach the driver as "site/gateway",
        // here "office/gw-office".
        _sites.AddDisconnectedGateway(new DisconnectedGateway { SiteId = "office", GatewayId = "gw-office" });
        _logic.Process(Time.Now);
        WaitUntil(() => _driver.DisconnectedGateways.Contains("office/gw-office"));

        // Cleaning the login tokens removes the prerequisites. Process runs twice, yet the driver
        // must see exactly one undeploy, and both sites end up Disconnected.
        _certificates.CleanLoginTokens();
        _logic.Process(Time.Now);
        _logic.Process(Time.Now);
        WaitUntil(() => _driver.Undeploys == 1);
        Assert.Equal("lab:Disconnected,office:Disconnected", SiteStates());
        Assert.Equal(1, _driver.Undeploys);
    }

    [Fact]
    public void AClientCertificateTheDriverRejectsForcesVpnCertificateRenewal()
    {
        // The self-signed certificate does not chain to the CA. The first Process is expected to
        // request a VPN certificate renewal and deploy nothing.
        SignIn(Certificates.Stranger);

        _logic.Process(Time.Now);

        Assert.Equal(CertificationForceUpdate.VpnCert, _certificates.CertificationForceUpdate);
        Assert.Equal(0, _driver.Deploys);
    }

    [Fact]
    public void ALogLevelTheDriverRefusesFailsTheProcess()
    {
        SignIn(Certificates.Client);
        // Dropping the current log level's name from the levels the driver accepts makes the level
        // request fail. Process then throws OperationFailedException before any deploy.
        _driver.LogLevels.Remove(Log.Level.ToString());

        Assert.Throws<OperationFailedException>(() => _logic.Process(Time.Now));
        Assert.Equal(0, _driver.Deploys);
    }

    [Fact]
    public void ADroppedLinkMarksTheSitesDisconnectedAndIsBuiltAgain()
    {
        SignIn(Certificates.Client);
        ProcessUntil(() => SiteStates() == "lab:Connected,office:Connected");

        // Dropping the connection turns the sites Disconnected without any Process call. The
        // following Process calls rebuild the link and deploy a second time.
        _driver.DropClients();
        WaitUntil(() => SiteStates() == "lab:Disconnected,office:Disconnected");
        ProcessUntil(() => SiteStates() == "lab:Connected,office:Connected");
        Assert.Equal(2, _driver.Deploys);

        // With the driver gone, connecting fails and is retried later.
        _driver.Dispose();
        WaitUntil(() => SiteStates() == "lab:Disconnected,office:Disconnected");
        // With nothing listening, Process does not throw; the status stays Working, so the connect
        // is tried again later.
        _logic.Process(Time.Now);
        Assert.Equal(LogicStatus.Working, _logic.Status);
    }

    private void SignIn(string clientCertificate)
    {
        _storage.ClientCertificate = clientCertificate;
        // Retrieval must succeed for both certificates; the rejection only surfaces later, in
        // Process.
        Assert.True(_certificates.RetrieveVpnCertificate(null!, _storage, "alice"));
    }

    private string SiteStates() =>
        string.Join(",", (_sites.Sites.Statuses ?? new()).OrderBy(s => s.Key).Select(s => $"{s.Key}:{s.Value.SiteState}"));

    /// <summary>
    /// Calls Process before every check, because connecting and deploying only advance inside
    /// Process.
    /// </summary>
    private void ProcessUntil(Func<bool> done) => WaitUntil(() =>
    {
        _logic.Process(Time.Now);
        return done();
    });

    private static void WaitUntil(Func<bool> done)
    {
        // Polls up to 250 times with 20 ms sleeps, about 5 seconds. The final assert makes a
        // timeout fail the test instead of falling through.
        for (var i = 0; i < 250 && !done(); i++)
        {
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Site "office" gets SpaKey "key-office" and one gateway "gw-office" at office.gw.localhost
    /// with weight 1. That gateway name matches the disconnected gateway in the first test.
    /// </summary>
    private static EntitlementToken Token(string site, string ip) => new()
    {
        TokenInfo = { AllocatedIpv4 = ip },
        SiteInfo =
        {
            Id = site, Name = site, SpaKey = "key-" + site,
            Gateways = { new GatewayInfo { Name = "gw-" + site, Host = site + ".gw.localhost", Weight = 1 } },
        },
    };

    // A CA (PEM), a client certificate it issued and a self-signed one (base64 PKCS#12).
    private static (string, string, string) CreateCertificates()
    {
        // Validity starts before now: one day either side for the CA and one hour either side for
        // the client certificates. This way they are already valid when checked.
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA, with no path length limit and the extension critical, so
        // it can issue the client certificate.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));

        string Client(X509Certificate2? issuer)
        {
            using var key = ECDsa.Create();
            var request = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256);
            using var certificate = issuer == null
                ? request.CreateSelfSigned(now.AddHours(-1), now.AddHours(1))
                : request.Create(issuer, now.AddHours(-1), now.AddHours(1), [1, 2, 3]).CopyWithPrivateKey(key);
            return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
        }

        return (ca.ExportCertificatePem(), Client(ca), Client(null));
    }

    /// <summary>
    /// Plain settable properties; only ClaimsToken and AuthorizationData are filled in.
    /// </summary>
    private sealed class Tokens : ITokenProvider
    {
        public ClaimsToken? ClaimsToken { get; set; }
        public TokenValidity ClaimsTokenValidity { get; set; }
        public TokenValidity EntitlementTokensValidity { get; set; }
        public AuthenticationData? AuthenticationData { get; set; }
        public AuthorizationData? AuthorizationData { get; set; }
    }

    // Holds the stored VPN certificate; nothing else is used here.
    private sealed class Storage : ISecureStorage
    {
        public string? ClientCertificate { get; set; }
        /// <summary>
        /// Subscriptions are ignored, so a reload is never raised.
        /// </summary>
        public event Action? OnReload { add { } remove { } }
        /// <summary>
        /// Returns the same stored certificate whatever storage name is asked for.
        /// </summary>
        public string? FetchClientCertificate(string storageName) => ClientCertificate;
        public string? FetchOnBoardingCookie(string key) => throw new NotSupportedException();
        public void StoreOnBoardingCookie(string key, string cookie) => throw new NotSupportedException();
        public string? FetchNextCaCertificate(string host) => throw new NotSupportedException();
        public void MigrateNextCaCertificate(string host, string existingPrefix, string newPrefix) => throw new NotSupportedException();
        public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => throw new NotSupportedException();
        public void StoreNextCaCertificate(string host, string certificate) => throw new NotSupportedException();
        public void StoreCaCertificate(string host, string certificate) => throw new NotSupportedException();
        public void StoreClientCertificate(string storageName, string certificate) => throw new NotSupportedException();
        public void RemoveClientCertificate(string storageName) => throw new NotSupportedException();
        public void Wipe() => throw new NotSupportedException();
        public void SaveFromBlob(string blob) => throw new NotSupportedException();
    }
}
