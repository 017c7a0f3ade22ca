/*
 * Builds a site's control channel end to end. The constructor starts a VPN driver stub and gives
 * it a GatewayRelay that checks tokens against the public half of a static test key and answers
 * from the JSON in _data. It connects an RpcVpnDriver, deploys one site with a new CA and client
 * certificate, and wires tokens, controller API, action center and SiteControlChannels together.
 * Tests set _data, report the site as connected and poll the action center until the gateway's
 * remedy becomes a pending action, or call the channel and the gateway directly to check login
 * results and error codes.
 */
namespace Client.Tests.ControlChannel;

using Shared.Base.Stream;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Proxy;
using Stubs.Gateway;
using Stubs.VpnDriver;
using Xunit;

// The control channel of a site deployed to the VPN driver stand-in, with the gateway stand-in
// behind it checking tokens signed by a test key. One test runs over the proxy driver, whose
// statics the proxy tests share.
[Collection("Proxy")]
public sealed class ControlChannelTests : IDisposable
{
    /// <summary>
    /// One key for the whole class; a token signed with any other key is refused, which the
    /// foreign-key login case relies on.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    private readonly VpnDriverStub _stub = VpnDriverStub.Start(0);
    private readonly GatewayRelay _gateways;
    private readonly RpcVpnDriver _driver;
    private readonly Tokens _tokens = new();
    private readonly ActionCenter _actions = new();
    private readonly Func<string, IControlChannelRemedyEvents> _events;
    private readonly SiteControlChannels _channels;
    private readonly ControllerLogic _controller;
    /// <summary>
    /// Read through a lambda each time the gateway needs it, so tests can set it after
    /// construction.
    /// </summary>
    private JsonNode? _data;

    public ControlChannelTests()
    {
        _gateways = new GatewayRelay(_stub, Key.ExportSubjectPublicKeyInfoPem(), () => _data);
        // Tests later index the relay by site name to make gateway-side calls to the client.
        _stub.GatewayRelay = _gateways;
        _driver = new RpcVpnDriver(new LocalTextCommunicationFactory($"127.0.0.1:{_stub.Port}"));
        _driver.Connect();
        var (ca, client) = Certificates();
        // Deploys one site, office, with one gateway, gw, and the CA and client certificate made
        // by Certificates.
        _driver.SynchronizeSiteConfig(new SiteConfig
        {
            Sites = { new Site("office", "10.8.0.2", "", [new Gateway("gw", "gw.localhost", "tls", 1)], [], false, [], [], null!) },
            CaCert = ca,
            ClientCertificateP12 = client,
        });

        // A claims token valid for an hour and signed by Key, which the gateway accepts.
        _tokens.ClaimsToken = Claims(3600, Key);
        // The entitlement token names office, the same site as the deployment, and expires in an
        // hour.
        _tokens.AuthorizationData = new AuthorizationData { Tokens = { new EntitlementToken { Raw = Jwt(Key, new { name = "office", exp = Expiry(3600) }), SiteInfo = { Name = "office" } } } };
        var certificates = new CertificateProvider(null!, _tokens, null!);
        var deviceClaims = new DeviceClaimsHandler();
        var api = new ControllerApi(null!, null!, certificates, _tokens, null!, deviceClaims, new OverrideSrcIpProvider(), 5);
        var lifeCycle = new UserActionLifeCycleLogic(_actions, () => null, api, api);
        _controller = new ControllerLogic(new ControllerUrl("https://127.0.0.1:1"), null, api, lifeCycle, _tokens, certificates, new SiteStatusProvider(_tokens, certificates), 60);
        // The factory reads _channels only when it is called, which is after the next line assigns
        // it; that lets channels and events refer to each other.
        _events = site => new ControlChannelRemedyEvents(site, _channels!, _tokens, lifeCycle, _actions.AppShortcutStore, _controller, api, null);
        _channels = new SiteControlChannels(_driver, _tokens, deviceClaims, _controller, _events);
    }

    public void Dispose()
    {
        // Channels are closed before the driver and the stub they run over are disposed.
        _channels.CloseAll();
        _driver.Dispose();
        _stub.Dispose();
    }

    [Fact]
    public void ASiteThatComesUpLogsInAndTheGatewaysReasonRemedyBecomesAPendingUserAction()
    {
        _data = JsonNode.Parse("""{ "users": [ { "username": "alice", "sites": [ { "name": "office", "remedy": "reason" } ] } ] }""");

        // Reporting the site as connected makes the channels open its control channel and log in.
        _channels.OnSiteStateChanged("office", SiteState.Connected);

        // The action id and message come from the site name and the remedy, e.g. office and reason
        // give office-reason and office: reason.
        WaitUntil(() => _actions.Find<ReasonAction>() is { Id: "office-reason", Message: "office: reason" });
    }

    [Fact]
    public async Task TokensThatChangeGoToTheGatewayAgain()
    {
        _data = JsonNode.Parse("""{ "users": [ { "username": "alice", "sites": [ { "name": "office", "remedy": "reason" } ] } ] }""");
        // A claims token that expired a minute ago makes the first login fail.
        _tokens.ClaimsToken = Claims(-60, Key);
        _channels.OnSiteStateChanged("office", SiteState.Connected);

        // The failed login is tried again with the new claims token.
        _tokens.ClaimsToken = Claims(3600, Key);
        // ProcessUntil calls Process on every poll, so the channels retry the login with the valid
        // token.
        ProcessUntil(() => _actions.Find<ReasonAction>() != null);

        // Signed in, a new claims token goes with update-tokens; still without the claim, the
        // gateway asks again.
        await _actions.RemoveAsync(typeof(ReasonAction));
        // A newly signed token replaces the current one; processing sends it to the gateway, which
        // raises the remedy again.
        _tokens.ClaimsToken = Claims(3600, Key);
        ProcessUntil(() => _actions.Find<ReasonAction>() != null);
    }

    [Fact]
    public void OverTheProxyDriverASiteLogsInToItsGatewayThroughTheTunnel()
    {
        _data = JsonNode.Parse("""{ "users": [ { "username": "alice", "sites": [ { "name": "office", "remedy": "reason" } ] } ] }""");
        // A gateway server reached through the tunnel, checking tokens with the same key and
        // answering from the same data.
        using var gateway = GatewayServer.Start("gw").UseControlChannels(Key.ExportSubjectPublicKeyInfoPem(), () => _data);
        using var driver = new ProxyVpnDriver(new NullProxyAutoConfig());
        SiteStatus? status = null;
        // Records the office site's status each time the proxy driver reports a change.
        driver.OnSiteStatusChanged += (sites, _, _) => status = sites.Statuses?.GetValueOrDefault("office");
        var (ca, client) = Certificates();
        driver.Connect();
        driver.SynchronizeSiteConfig(new SiteConfig
        {
            Sites = { new Site("office", "10.8.0.2", "", [new Gateway("gw", $"127.0.0.1:{gateway.Port}", "tls", 1)], [], false, [], [], null!) },
            CaCert = ca,
            ClientCertificateP12 = client,
        });
        // A second channel set over the proxy driver, sharing tokens, controller and events with
        // the fixture.
        var channels = new SiteControlChannels(driver, _tokens, new DeviceClaimsHandler(), _controller, _events);

        // The tunnel must be up before the site is reported connected, or the login would have no
        // route to the gateway.
        WaitUntil(() => status?.SiteState == SiteState.Connected);
        channels.OnSiteStateChanged("office", SiteState.Connected);

        // The gateway raises its remedy only after a login it accepted.
        WaitUntil(() => _actions.Find<ReasonAction>() is { Id: "office-reason" });
        // Closed here because Dispose closes only the fixture's own channels.
        channels.CloseAll();
    }

    [Theory]
    [InlineData(3600, false, null)]
    [InlineData(-60, false, typeof(NewClaimsTokenRequiredException))]
    [InlineData(3600, true, typeof(ClaimsTokenInvalidException))]
    public async Task LoginAnswersTrueOrTheMappedExceptionForTheClaimsToken(int lifetime, bool foreignKey, Type? expected)
    {
        // Opens the channel directly, without SiteControlChannels, so the login result can be
        // read.
        using var channel = new VpnDriverControlChannel(_driver, "office");
        using var client = ControlChannelMessageHandler.Connect(channel, _events("office"), 1, "office");

        // The three cases are a valid token, a token expired a minute ago, and a valid-looking
        // token signed with a fresh key the gateway does not know.
        var result = await client.BeginLogin(Claims(lifetime, foreignKey ? RSA.Create(2048) : Key), new DeviceClaimsToken(), _tokens.AuthorizationData!.Tokens[0])
            .Result.WaitAsync(TimeSpan.FromSeconds(5));

        // Success means Result is true and there is no exception; a refused login gives false with
        // the mapped exception type.
        Assert.Equal(expected == null, result.Result);
        Assert.Equal(expected, result.Exception?.GetType());
    }

    [Theory]
    [InlineData("reason", "null", -32600)]
    [InlineData("otp-authentication", """{ "providerId": "not-a-guid" }""", -32000)]
    [InlineData("send-logs", """{ "id": "1", "hostname": "localhost" }""", -33000)]
    public async Task GatewayCallsTheClientCannotTakeGetTheirErrorCodes(string method, string parameters, int code)
    {
        _channels.OnSiteStateChanged("office", SiteState.Connected);

        // The gateway calls the client; e.g. reason with null parameters is answered with -32600,
        // JSON-RPC's invalid request code.
        var answer = await _gateways["office"].CallAsync(method, JsonNode.Parse(parameters)).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(code, (int)answer["error"]!["code"]!);
        // None of the refused calls may leave a pending action.
        Assert.Empty(_actions.GetPendingConsumerActions());
    }

    /// <summary>
    /// Info repeats the username and tokenId that are in the signed payload; the claims list is
    /// empty.
    /// </summary>
    private static ClaimsToken Claims(int lifetime, RSA key) => new()
    {
        Token = Jwt(key, new { username = "alice", tokenId = "claims-1", exp = Expiry(lifetime), claims = Array.Empty<string>() }),
        Info = { TokenId = "claims-1", Username = "alice" },
    };

    /// <summary>
    /// A negative lifetime gives a time already past, e.g. -60 is one minute ago.
    /// </summary>
    private static long Expiry(int seconds) => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;

    private static string Jwt(RSA key, object payload)
    {
        // Builds an RS256 JWT by hand: base64url header and payload joined by a dot, then a PKCS#1
        // SHA-256 signature over that ASCII text appended after another dot.
        var signed = Base64Url.EncodeToString("{\"alg\":\"RS256\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    // A CA and a client certificate it issued (PEM), for the deploy.
    private static (string, string) Certificates()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        // Critical basic constraints mark the certificate as a CA, so it can issue the client
        // certificate.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        using var key = ECDsa.Create();
        // Serial number is the single byte 1; the two-hour validity lies inside the CA's two days.
        using var client = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256).Create(ca, now.AddHours(-1), now.AddHours(1), [1]);
        // Only the certificates are exported as PEM; neither private key leaves this method.
        return (ca.ExportCertificatePem(), client.ExportCertificatePem());
    }

    private void ProcessUntil(Func<bool> done) => WaitUntil(() =>
    {
        _channels.Process();
        return done();
    });

    private static void WaitUntil(Func<bool> done)
    {
        // Polls up to 250 times with 20 ms sleeps, about five seconds, then checks once more so a
        // timeout fails the test.
        for (var i = 0; i < 250 && !done(); i++)
        {
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    /// <summary>
    /// A plain settable token store; tests replace ClaimsToken to drive the channels.
    /// </summary>
    private sealed class Tokens : ITokenProvider
    {
        public ClaimsToken? ClaimsToken { get; set; }
        public TokenValidity ClaimsTokenValidity { get; set; }
        public TokenValidity EntitlementTokensValidity { get; set; }
        public AuthenticationData? AuthenticationData { get; set; }
        public AuthorizationData? AuthorizationData { get; set; }
    }
}
