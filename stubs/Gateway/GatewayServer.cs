// Stand-in for a site's gateway, tunnel side: accepts the tunnels the TLS-shim stand-in opens on a
// loopback port, checks the client certificate against the CA the client holds, then exchanges
// control packets with it (see GatewayConnection). Written for this project.
namespace Stubs.Gateway;

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public sealed class GatewayServer : IDisposable
{
    // Error codes shared with the client (VpnErrorCode).
    internal const int BadClientCertificate = 1;
    internal const int BadCaCertificate = 3;

    private readonly TcpListener _listener;
    private readonly List<GatewayConnection> _connections = new();

    private GatewayServer(string name, int port)
    {
        Name = name;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public string Name { get; }
    public int Port { get; }

    // Reported to the client with each accepted tunnel.
    public string NatMode { get; set; } = "none";

    // A tunnel came up (after READY was sent).
    public event Action<GatewayConnection>? OnConnected;
    // Every control packet a client sends: connection, subtype, data after the 4-byte header.
    public event Action<GatewayConnection, byte, byte[]>? OnControlPacket;
    // Each JSON-RPC text message a client sends (decompressed and reassembled).
    public event Action<GatewayConnection, string>? OnJsonRpcMessage;

    public GatewayConnection[] Connections
    {
        get
        {
            lock (_connections)
                return _connections.ToArray();
        }
    }

    // Port 0 picks a free port.
    public static GatewayServer Start(string name, int port = 0) => new(name, port);

    // Each tunnel's JSON-RPC messages go to its own gateway control logic, which answers through
    // the tunnel; tokens are checked with the controller's key and data file (see GatewayRelay).
    public GatewayServer UseControlChannels(string tokenPublicKeyPem, Func<JsonNode?> data)
    {
        OnConnected += connection => connection.ControlChannel = new GatewayControlChannel(tokenPublicKeyPem, data, connection.Site, connection.SendJsonRpc);
        OnJsonRpcMessage += (connection, message) => connection.ControlChannel?.Receive(message);
        return this;
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var connection in Connections)
            connection.Close();
    }

    internal void RaiseControlPacket(GatewayConnection connection, byte subType, byte[] data) => OnControlPacket?.Invoke(connection, subType, data);

    internal void RaiseJsonRpc(GatewayConnection connection, string message) => OnJsonRpcMessage?.Invoke(connection, message);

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
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var hello = JsonNode.Parse(ReadLine(stream))!;
            var error = CheckCertificate(hello["certificate"]?.GetValue<string>(), hello["ca"]?.GetValue<string>());
            var reply = new JsonObject { ["error"] = error, ["natMode"] = NatMode };
            stream.Write(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"));
            if (error != 0)
            {
                client.Dispose();
                return;
            }
            var connection = new GatewayConnection(this, client, hello["site"]?.GetValue<string>() ?? "");
            lock (_connections)
                _connections.Add(connection);
            connection.SendReady();
            OnConnected?.Invoke(connection);
            connection.Receive();
            lock (_connections)
                _connections.Remove(connection);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or System.Text.Json.JsonException)
        {
        }
        client.Dispose();
    }

    // The client certificate (base64 PKCS#12 or PEM) must chain to the CA (PEM) the client trusts.
    internal static int CheckCertificate(string? certificate, string? caPem)
    {
        X509Certificate2 ca, client;
        try
        {
            ca = X509CertificateLoader.LoadCertificate(Encoding.ASCII.GetBytes(caPem ?? ""));
        }
        catch (CryptographicException)
        {
            return BadCaCertificate;
        }
        try
        {
            client = certificate?.StartsWith("-----") == true
                ? X509CertificateLoader.LoadCertificate(Encoding.ASCII.GetBytes(certificate))
                : X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(certificate ?? ""), null);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return BadClientCertificate;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(client) ? 0 : BadClientCertificate;
    }

    private static string ReadLine(Stream stream)
    {
        var line = new List<byte>();
        int b;
        while ((b = stream.ReadByte()) != '\n')
        {
            if (b == -1)
                throw new IOException("Closed during the handshake.");
            line.Add((byte)b);
        }
        return Encoding.UTF8.GetString(line.ToArray());
    }
}
