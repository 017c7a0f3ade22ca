namespace Client.Tests.Proxy;

using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Stubs.Gateway;
using Xunit;

// ProxyVpnDevice keeps its OS proxy settings in statics, so these tests run one at a time.
[CollectionDefinition("Proxy", DisableParallelization = true)]
public class ProxyCollection;

[Collection("Proxy")]
public class ProxyTests
{
    /// <summary>
    /// A static field, so the certificates are created once per run and shared by every test.
    /// </summary>
    private static readonly (string P12, string Ca) Certificates = CreateCertificates();

    [Fact]
    public void DeployedSiteComesUpFollowsRoutesRelaysMessagesReconnectsAndLogsOut()
    {
        using var gateway = GatewayServer.Start("gw");
        var os = new OsProxy();
        var driver = new ProxyVpnDriver(os);
        var statuses = new List<string>();
        // Records the status of the "deployed" site, or "-", on each change. The handler runs on
        // the driver's threads, hence the lock.
        driver.OnSiteStatusChanged += (sites, _, _) => { lock (statuses) statuses.Add(sites.Statuses!.TryGetValue("deployed", out var s) ? s.Status : "-"); };
        var received = new List<object?>();
        driver.OnControlChannelMessageReceived += (_, message) => { lock (received) received.Add(message); };

        // A gateway refusing the tunnel (bound, not listening) is marked dead; the site connects through the other.
        using var refused = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        refused.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var config = Config("deployed", gateway);
        // The refused gateway goes first with weight 1000 against 1, so the weighted choice tries
        // it before the real one.
        config.Sites[0].Gateways.Insert(0, new Gateway("refused", $"127.0.0.1:{((IPEndPoint)refused.LocalEndPoint!).Port}", "tcp", 1000));

        driver.Connect();
        // A PAC the proxy reports before anything is deployed leaves the OS settings alone.
        foreach (var running in SdpProxyWrapper.Proxies) running.PacChanged();
        Assert.Equal("", os.Last.AutoConfigUrl);
        driver.SynchronizeSiteConfig(config);

        WaitFor(() => Snapshot(statuses).Contains("connected"));
        // Leaving out disconnects, the site went only from connecting to connected; the refused
        // attempt produced no other status.
        Assert.Equal(["connecting", "connected"], Snapshot(statuses).Where(s => s != "disconnected").Distinct());
        var proxy = ProxyOf("deployed");
        // The default proxy and the no-proxy list come from the saved OS settings: the HTTP proxy
        // proxy.local:8080, and "*.corp" from the override "<local>;*.corp" without "<local>".
        Assert.Equal("proxy.local:8080", proxy.DefaultProxy);
        Assert.Equal(["*.corp"], proxy.NoProxy);
        var id = proxy.Gateways.Values.Single().Id;
        // Routes are kept as separate address and mask strings, tied to the id of the gateway in
        // use.
        Assert.Contains(new SdpProxyWrapper.ProxyRoute("10.0.0.0", "8", id), proxy.Routes);
        Assert.Contains(new SdpProxyWrapper.ProxyRoute("10.9.0.0", "16", id), proxy.ExcludedRoutes);
        Assert.StartsWith("http://localhost:3198/sdp_proxy_pac_", os.Last.AutoConfigUrl);

        var tunnel = gateway.Connections.Single();
        tunnel.SendRoutes(["172.16.0.0/12", "10.0.0.0/8"]);
        WaitFor(() => Routes(proxy).Contains("172.16.0.0/12"));
        tunnel.SendRoutes(["192.168.5.0/24"]);
        WaitFor(() => Routes(proxy).Contains("192.168.5.0/24") && !Routes(proxy).Contains("172.16.0.0/12"));
        Assert.Contains("10.0.0.0/8", Routes(proxy));
        // The true flag sends excluded routes instead of routes.
        tunnel.SendRoutes(["10.7.0.0/16", "10.9.0.0/16"], true);
        WaitFor(() => Routes(proxy, true).Contains("10.7.0.0/16"));
        // A static excluded route stays when an update no longer lists it.
        tunnel.SendRoutes(["10.6.0.0/16"], true);
        WaitFor(() => Routes(proxy, true).Contains("10.6.0.0/16") && !Routes(proxy, true).Contains("10.7.0.0/16"));
        Assert.Contains("10.9.0.0/16", Routes(proxy, true));

        // Both ways the message is too large for one packet even compressed.
        var big = Convert.ToBase64String(RandomNumberGenerator.GetBytes(90_000));
        string? atGateway = null;
        // The handler is attached before sending, so the message cannot arrive unseen.
        gateway.OnJsonRpcMessage += (_, text) => atGateway = text;
        driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract { SiteId = "deployed", Message = new JsonObject { ["data"] = big } });
        WaitFor(() => atGateway != null);
        Assert.Equal(big, JsonNode.Parse(atGateway!)!["data"]!.GetValue<string>());
        tunnel.SendJsonRpc(new JsonObject { ["reply"] = big }.ToJsonString());
        WaitFor(() => Snapshot(received).Count == 1);
        Assert.Equal(big, ((JsonNode)received[0]!)["reply"]!.GetValue<string>());

        // The gateway closes the tunnel, and the driver reconnects by itself. The first status
        // after the close is disconnected and the last is connected, and the gateway entry gets a
        // new id.
        lock (statuses) statuses.Clear();
        tunnel.Close();
        WaitFor(() => Snapshot(statuses).LastOrDefault() == "connected");
        Assert.Equal("disconnected", Snapshot(statuses)[0]);
        Assert.NotEqual(id, proxy.Gateways.Values.Single().Id);
        WaitFor(() => Routes(proxy, true).Contains("10.6.0.0/16"));

        // A deployment without sites returns, and closes the tunnel of the site it replaces.
        var none = Config("none", gateway);
        none.Sites.Clear();
        // Running on another task with a 5-second limit turns a hang into a failure instead of a
        // stuck test run.
        Assert.True(Task.Run(() => driver.SynchronizeSiteConfig(none)).Wait(5000));
        WaitFor(() => gateway.Connections.Length == 0);

        // Logout empties the gateways and writes back exactly the settings read at start, the same
        // instance.
        driver.UnDeploy();
        Assert.Empty(proxy.Gateways);
        Assert.Same(os.Saved, os.Last);
        // After logout a control message finds no site.
        Assert.Throws<KeyNotFoundException>(() => driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract { SiteId = "deployed", Message = new JsonObject() }));
    }

    [Fact]
    public void LogoutKeepsAPersistentPolicyPacUrl()
    {
        using var gateway = GatewayServer.Start("gw");
        var os = new OsProxy();
        var driver = new ProxyVpnDriver(os);
        var config = Config("persist", gateway);
        config.ProxyAutoConfigUrl = "http://127.0.0.1:9/policy.pac";
        // The persist flag marks the policy PAC URL to survive logout.
        config.ProxyAutoConfigUrlPersist = true;

        driver.Connect();
        // Writing the OS settings fails once; the same config synchronized again is deployed.
        os.FailOn = Thread.CurrentThread;
        Assert.Throws<IOException>(() => driver.SynchronizeSiteConfig(config));
        driver.SynchronizeSiteConfig(config);
        Assert.StartsWith("http://localhost:3198/sdp_proxy_pac_", os.Last.AutoConfigUrl);
        driver.UnDeploy();

        // After logout the OS gets the persistent policy URL, enabled, instead of the saved
        // settings.
        Assert.Equal("http://127.0.0.1:9/policy.pac", os.Last.AutoConfigUrl);
        Assert.True(os.Last.IsAutoConfigUrlEnabled);
    }

    [Theory]
    [InlineData("dns.server.10.0.0.53.default", "10.1.1.1,10.0.0.53", "corp.example.com,v6.example", "10.0.0.53", ",dns.server.10.0.0.53.default")]
    [InlineData("plain.example", "10.1.1.1,169.254.254.169", "corp.example.com,v6.example,plain.example", "169.254.254.169", "")]
    public void SearchDomainTagsNameTheirDnsServers(string extraDomain, string servers, string domains, string rewriterServers, string extraTag)
    {
        using var gateway = GatewayServer.Start("gw");
        var driver = new ProxyVpnDriver(new OsProxy());
        // The site name takes the extra domain's length (28 or 13), so each row gets its own name
        // and ProxyOf finds one proxy.
        var site = "dns" + extraDomain.Length;
        var config = Config(site, gateway);
        config.DnsServers = ["10.1.1.1", "fd00::1"];
        config.SearchDomains = ["dns.server.10.42.20.69.corp.example.com", "dns.server.fd00::53.v6.example", "dns.server.10.0.0.54.nxdomain", extraDomain];

        driver.Connect();
        driver.SynchronizeSiteConfig(config);
        var proxy = ProxyOf(site);
        // Logout happens before the checks; the captured proxy state still holds the values that
        // were deployed.
        driver.UnDeploy();

        Assert.Equal(servers, string.Join(",", proxy.DnsServers));
        Assert.Equal(domains, string.Join(",", proxy.DnsSearchDomains));
        Assert.Equal((rewriterServers, "dns.server.10.42.20.69.corp.example.com,dns.server.fd00::53.v6.example,dns.server.10.0.0.54.nxdomain" + extraTag), proxy.DnsRewriter);
    }

    [Fact]
    public void PingIsAnsweredWithPong()
    {
        using var gateway = GatewayServer.Start("gw");
        var (site, _) = ConnectedSite(gateway);
        byte[]? pong = null;
        gateway.OnControlPacket += (_, subType, data) => { if (subType == 3) pong = data; };

        // The gateway sees the reply under subtype 3, carrying the ping's last two bytes as its
        // data.
        site.HandleControlPacket([250, 2, 0, 2, 7, 9], 6, true);

        WaitFor(() => pong != null);
        Assert.Equal(new byte[] { 7, 9 }, pong);
    }

    [Fact]
    public void JsonRpcIsDecompressedAndFragmentsAreReassembledOnlyInOrder()
    {
        using var gateway = GatewayServer.Start("gw");
        var (site, messages) = ConnectedSite(gateway);
        var packed = Zlib("{\"n\":1}");

        // Only messages 1 and 2 arrive. The zlib packet is unpacked and the plain one is taken as
        // is, while the one with 5 in the same byte is dropped.
        site.HandleControlPacket([250, 7, 0, 0, 2, .. packed], 5 + packed.Length);
        site.HandleControlPacket([250, 7, 0, 0, 0, .. "{\"n\":2}"u8], 12);
        site.HandleControlPacket([250, 7, 0, 0, 5, .. "{\"n\":3}"u8], 12);
        // Fragments: subtype, compression, bytes after this one, data.
        var text = Encoding.UTF8.GetBytes("{\"n\":4,\"pad\":\"abcdefgh\"}");
        // The text is 24 bytes, so the pieces 0–10, 10–20 and 20–24 announce 14, 4 and 0 bytes
        // still to come, after a 10-byte header.
        byte[] Fragment(int from, int to) => [250, 8, 0, 0, 7, 0, 0, 0, 0, (byte)(text.Length - to), .. text[from..to]];
        // The first run skips the middle piece, going from 14 remaining straight to the last, and
        // yields nothing. The complete run that follows yields message 4.
        site.HandleControlPacket(Fragment(0, 10), 20);
        site.HandleControlPacket(Fragment(20, text.Length), 10 + text.Length - 20);
        site.HandleControlPacket(Fragment(0, 10), 20);
        site.HandleControlPacket(Fragment(10, 20), 20);
        site.HandleControlPacket(Fragment(20, text.Length), 10 + text.Length - 20);

        Assert.Equal([1, 2, 4], messages.Select(m => ((JsonNode)m!)["n"]!.GetValue<int>()));
    }

    [Fact]
    public void ShortAndMalformedPacketsAreIgnored()
    {
        using var gateway = GatewayServer.Start("gw");
        var (site, messages) = ConnectedSite(gateway);

        // None of these four short or inconsistent packets reaches the message list.
        site.HandleControlPacket([250, 7, 0], 3, true);
        site.HandleControlPacket([250, 7, 0, 9, 0, .. "{}"u8], 7, true);
        site.HandleControlPacket([250, 7, 0, 1, 0], 5, true);
        site.HandleControlPacket([250, 8, 0, 6, 7, 0, 0, 0, 0, 0], 10, true);

        Assert.Empty(messages);
    }

    [Fact]
    public void UnhealthyAppsMoveTheSiteToAHealthierGateway()
    {
        using var first = GatewayServer.Start("gw1");
        using var second = GatewayServer.Start("gw2");
        var (site, _) = ConnectedSite(first, second);
        WaitFor(() => first.Connections.Length == 1);
        // DeadAt of MinValue counts as alive, as in ConnectedSite, so the second gateway becomes a
        // candidate.
        site.Gateways[1].DeadAt = DateTime.MinValue;

        // The report leaves the first gateway with 2 unhealthy apps, as asserted below. After the
        // tunnel is closed and reconnected, the site connects to the second gateway.
        site.HandleControlPacket([250, 9, 0, 9, 0, 0, 0, 0, 5, 0, 0, 0, 2], 13, true);
        site.CloseTunnel(false);
        site.Connect(Certificates.P12, Certificates.Ca);

        Assert.Equal(2u, site.Gateways[0].AppsUnhealthy);
        WaitFor(() => second.Connections.Length == 1);
    }

    [Fact]
    public void ADeployWaitsForARestartStillRedeploying()
    {
        using var first = GatewayServer.Start("gw1");
        using var second = GatewayServer.Start("gw2");
        var connects = 0;
        second.OnConnected += _ => Interlocked.Increment(ref connects);
        var device = new ProxyVpnDevice(new OsProxy());
        device.Deploy(Config("restart1", first).ConvertToVpnDeployment().ToJson(), Certificates.P12, Certificates.Ca);

        // A Restart pauses a second before it redeploys; a Deploy meanwhile waits for it, so the new
        // site connects once.
        device.Restart();
        device.Deploy(Config("restart2", second).ConvertToVpnDeployment().ToJson(), Certificates.P12, Certificates.Ca);
        // The sleep covers the restart's one-second pause, and the second gateway counts a single
        // connection.
        Thread.Sleep(1500);
        device.Logout();

        Assert.Equal(1, connects);
    }

    // A site of a bare device (nothing deployed) connected to the first gateway; the others are
    // marked dead so the weighted choice cannot pick them.
    private static (VpnProxySite Site, List<object?> Messages) ConnectedSite(params GatewayServer[] gateways)
    {
        var device = new ProxyVpnDevice(new OsProxy());
        var messages = new List<object?>();
        device.OnControlChannelMessageReceived += (_, message) => messages.Add(message);
        var vpnSite = new VpnSite
        {
            Name = "packets",
            Ip4 = "10.8.0.2",
            Gateways = gateways.Select((g, i) => new VpnGateway { Id = g.Name, Hostname = "127.0.0.1", Port = g.Port, Protocol = "tcp", Weight = 1, DeadAt = i == 0 ? DateTime.MinValue : DateTime.Now }).ToList()
        };
        var site = new VpnProxySite(vpnSite, device);
        Assert.Equal(VpnErrorCode.None, site.Connect(Certificates.P12, Certificates.Ca));
        return (site, messages);
    }

    private static SiteConfig Config(string site, GatewayServer gateway) => new()
    {
        Sites = [new Site(site, "10.8.0.2", "", [new Gateway(gateway.Name, $"127.0.0.1:{gateway.Port}", "tcp", 1)], [], true, ["10.0.0.0/8"], ["10.9.0.0/16"], null!)],
        ClientCertificateP12 = Certificates.P12,
        CaCert = Certificates.Ca
    };

    /// <summary>
    /// Finds the proxy by a gateway named like the site, locking each state while it is read.
    /// Single throws unless exactly one matches.
    /// </summary>
    private static SdpProxyWrapper.ProxyState ProxyOf(string site) =>
        SdpProxyWrapper.Proxies.Single(p => { lock (p) return p.Gateways.Values.Any(g => g.Name == site); });

    /// <summary>
    /// Formats routes as address/mask while holding the proxy's lock.
    /// </summary>
    private static List<string> Routes(SdpProxyWrapper.ProxyState proxy, bool excluded = false)
    {
        lock (proxy)
            return (excluded ? proxy.ExcludedRoutes : proxy.Routes).Select(r => r.Ip + "/" + r.Mask).ToList();
    }

    /// <summary>
    /// Copies the list under the same lock the event handlers take.
    /// </summary>
    private static List<T> Snapshot<T>(List<T> list)
    {
        lock (list)
            return list.ToList();
    }

    /// <summary>
    /// Polls every 20 ms and fails with "Timed out" after 10 seconds.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out");
            Thread.Sleep(20);
        }
    }

    private static byte[] Zlib(string text)
    {
        var packed = new MemoryStream();
        // The zlib stream is disposed before ToArray so its trailer is written;
        // MemoryStream.ToArray still works after disposal.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            zlib.Write(Encoding.UTF8.GetBytes(text));
        return packed.ToArray();
    }

    /// <summary>
    /// An EC CA valid one day either side of now signs a client certificate valid one hour either
    /// side, with serial 1. The client certificate is returned as password-less PKCS#12 in base64,
    /// together with the CA as PEM.
    /// </summary>
    private static (string, string) CreateCertificates()
    {
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var key = ECDsa.Create();
        using var client = new CertificateRequest("CN=user", key, HashAlgorithmName.SHA256).Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), [1]);
        using var withKey = client.CopyWithPrivateKey(key);
        return (Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12)), ca.ExportCertificatePem());
    }

    // OS proxy settings: an HTTP proxy and exceptions to restore; records what is set.
    private sealed class OsProxy : IProxyAutoConfig
    {
        /// <summary>
        /// These saved settings supply the default proxy and no-proxy list, and they are what
        /// logout restores.
        /// </summary>
        public OsProxyConfig Saved { get; } = new() { HttpProxy = { IsEnabled = true, Server = "proxy.local", Port = 8080 }, TotalProxies = 1, ProxyOverride = "<local>;*.corp" };
        public OsProxyConfig Last { get; private set; } = new();

        // A write on this thread fails, once.
        public Thread? FailOn { get; set; }

        /// <summary>
        /// Always the same instance, which is why the logout test can assert Assert.Same.
        /// </summary>
        public OsProxyConfig GetOsProxyConfig() => Saved;

        public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
        {
            if (FailOn == Thread.CurrentThread)
            {
                // FailOn is cleared before the throw, so only one write fails.
                FailOn = null;
                throw new IOException("The OS proxy settings cannot be written.");
            }
            Last = osProxyConfig;
        }
    }
}
