// Stand-in for the local VPN driver service: JSON-RPC (newline-delimited JSON) on a loopback
// port. It deploys what it is sent, reports the sites through the status callback and relays
// control-channel messages. Written for this project.
namespace Stubs.VpnDriver;

using Stubs.Gateway;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

public sealed class VpnDriverStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<Link> _links = new();

    private VpnDriverStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public IGatewayRelay? GatewayRelay { get; set; }

    // Log levels the driver knows; setloglevel answers non-zero for any other.
    public HashSet<string> LogLevels { get; } = new() { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" };

    public string? LogLevel { get; private set; }
    public int Deploys { get; private set; }
    public int Undeploys { get; private set; }
    public List<string> DisconnectedGateways { get; } = new();

    // Port 0 picks a free port.
    public static VpnDriverStub Start(int port) => new(port);

    // Relays a gateway's message for a site to the client that deployed it.
    public void SendTo(string siteId, JsonNode? message) =>
        Notify(link => link.Sites.ContainsKey(siteId), "send-to", new JsonObject { ["id"] = siteId, ["siteId"] = siteId, ["message"] = message?.DeepClone() });

    public void SendToError(string siteId) =>
        Notify(link => link.Sites.ContainsKey(siteId), "send-to-error", new JsonObject { ["id"] = siteId, ["siteId"] = siteId });

    public void SendPauseResume(bool pause) => Notify(_ => true, pause ? "pause" : "resume", null);

    public void SendNetworkIdleStatus(uint secondsIdle) => Notify(_ => true, "network-idle-status", new JsonObject { ["secondsIdle"] = secondsIdle });

    // Drops every client connection, as a driver restart would.
    public void DropClients()
    {
        lock (_links)
        {
            _links.ForEach(link => link.Client.Dispose());
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        DropClients();
    }

    private void Notify(Func<Link, bool> to, string method, JsonNode? parameters)
    {
        lock (_links)
        {
            _links.Where(to).ToList().ForEach(link => link.Notify(method, parameters?.DeepClone()));
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(new Link(client));
        }
    }

    private async Task ServeAsync(Link link)
    {
        lock (_links)
        {
            _links.Add(link);
        }
        try
        {
            using var reader = new StreamReader(link.Client.GetStream());
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                var id = request["id"]?.DeepClone();
                if (request["method"]?.GetValue<string>() is not { } method)
                {
                    continue;
                }
                var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
                Action? then = null;
                try
                {
                    reply["result"] = Handle(link, method, request["params"], out then);
                }
                catch (RpcFault fault)
                {
                    reply["error"] = new JsonObject { ["code"] = fault.Code, ["message"] = fault.Message };
                }
                if (id != null)
                {
                    link.Send(reply);
                }
                then?.Invoke();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_links)
            {
                _links.Remove(link);
            }
            link.Client.Dispose();
        }
    }

    private JsonNode? Handle(Link link, string method, JsonNode? parameters, out Action? then)
    {
        then = null;
        Console.Error.WriteLine($"vpn driver: {method}");
        switch (method)
        {
            case "hello":
            case "log-extra-info":
                return null;
            case "setloglevel":
                LogLevel = parameters?[0]?.GetValue<string>();
                return LogLevel != null && LogLevels.Contains(LogLevel) ? 0 : 1;
            case "deploy":
                CheckCertificates(parameters!);
                Deploys++;
                link.Sites = parameters!["sites"]!.AsArray().Select(site => site!.AsObject()).ToDictionary(site => site["id"]!.GetValue<string>());
                then = () => link.Sites.Keys.ToList().ForEach(link.ConnectSite);
                return null;
            case "undeploy":
                Undeploys++;
                link.Sites = new();
                return null;
            case "disconnect":
                // The gateway's tunnel is dropped and built again.
                var siteId = parameters!["siteId"]!.GetValue<string>();
                lock (DisconnectedGateways)
                {
                    DisconnectedGateways.Add($"{siteId}/{parameters["gatewayId"]}");
                }
                then = () => link.ConnectSite(siteId);
                return null;
            case "send-to":
                var to = parameters!["siteId"]!.GetValue<string>();
                if (GatewayRelay == null || !link.Sites.TryGetValue(to, out var site) || !GatewayRelay.SendTo(to, site, parameters["message"]))
                {
                    link.Notify("send-to-error", new JsonObject { ["id"] = parameters["id"]?.DeepClone(), ["siteId"] = to });
                }
                return null;
            default:
                throw new RpcFault(-32601, $"Method '{method}' not found");
        }
    }

    // The client certificate must chain to the deployed CA, as a gateway checks it.
    private static void CheckCertificates(JsonNode deployment)
    {
        var error = GatewayServer.CheckCertificate(deployment["clientCertificateP12"]?.GetValue<string>(), deployment["caCert"]?.GetValue<string>());
        if (error != 0)
        {
            throw new RpcFault(error, error == GatewayServer.BadCaCertificate ? "Bad CA certificate" : "Bad client certificate");
        }
    }

    private sealed class RpcFault(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    // One client connection and what it deployed.
    private sealed class Link(TcpClient client)
    {
        private readonly Dictionary<string, JsonObject> _statuses = new();

        public TcpClient Client { get; } = client;
        public Dictionary<string, JsonObject> Sites { get; set; } = new();

        public void Send(JsonNode message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            lock (this)
            {
                try
                {
                    Client.GetStream().Write(bytes);
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
                {
                }
            }
        }

        public void Notify(string method, JsonNode? parameters) =>
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });

        // The tunnel comes up on the site's heaviest gateway: connecting, then connected; a site
        // without a gateway has no tunnel and is reported disconnected.
        public void ConnectSite(string siteId)
        {
            var gateway = Sites[siteId]["gateways"]?.AsArray().MaxBy(g => g?["weight"]?.GetValue<int>() ?? 0);
            foreach (var status in gateway == null ? ["disconnected"] : new[] { "connecting", "connected" })
            {
                lock (_statuses)
                {
                    _statuses[siteId] = new JsonObject { ["status"] = status, ["host"] = gateway?["host"]?.DeepClone(), ["vpnErrorCode"] = 0 };
                }
                ReportStatuses();
            }
        }

        private void ReportStatuses()
        {
            var first = Sites.Values.FirstOrDefault();
            JsonObject sites;
            lock (_statuses)
            {
                sites = new JsonObject(_statuses.Where(s => Sites.ContainsKey(s.Key)).Select(s => KeyValuePair.Create(s.Key, (JsonNode?)s.Value.DeepClone())));
            }
            Notify("status", new JsonObject { ["sites"] = sites, ["ip4"] = first?["allocatedIpv4"]?.DeepClone(), ["ip6"] = first?["allocatedIpv6"]?.DeepClone() });
        }
    }
}
