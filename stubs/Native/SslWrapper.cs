// Stand-in for the native TLS-shim library (shim), written for this project. A tunnel is a plain
// TCP connection to a gateway stand-in on loopback: a JSON hello line carries the client
// certificate, the gateway answers with a JSON line, then both sides exchange framed packets
// ([type, subtype, length (2 bytes, big endian), data]).
namespace Shared.Ssl;

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Debug;
using Shared.Vpn;

public static class SslWrapper
{
    public enum ShimMumResult
    {
        OK,
        NO_DLL,  // multi-user filter library not installed
        FAILED   // installed, but the filter failed to load
    }

    private const byte ZlibCompression = 2;

    private static readonly ConcurrentDictionary<uint, Tunnel> Tunnels = new();
    private static int _lastTunnel;

    // The multi-user library is not part of this stand-in.
    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;
    public static void shim_mum_add_mapping(string ip) => throw new NotImplementedException();
    public static void shim_mum_remove_mapping() => throw new NotImplementedException();

    public static void shim_log_device(string message) => Log.Info("shim: " + message);

    // Returns the tunnel handle, 0 on failure. arg6 and arg14: meaning unknown (callers pass true and null).
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds, bool arg6,
        bool dtls, bool quic, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? arg14,
        string version, string? connectionBrokers, out ShimConnectStatus status)
    {
        status = default;
        // The stand-in reaches loopback gateways only.
        if (!IPAddress.TryParse(string.IsNullOrEmpty(ip) ? host : ip, out var address) || !IPAddress.IsLoopback(address))
        {
            status.VpnErrorCode = VpnErrorCode.ServerNameError;
            return 0;
        }
        var client = new TcpClient(address.AddressFamily);
        try
        {
            if (!client.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                throw new SocketException((int)SocketError.TimedOut);
            var stream = client.GetStream();
            var hello = new JsonObject { ["site"] = siteName, ["host"] = host, ["version"] = version, ["certificate"] = p12, ["ca"] = ca, ["spaMode"] = spaMode, ["spaName"] = spaName };
            stream.Write(Encoding.UTF8.GetBytes(hello.ToJsonString() + "\n"));
            var reply = JsonNode.Parse(ReadLine(stream))!;
            status.VpnErrorCode = (VpnErrorCode)reply["error"]!.GetValue<int>();
            if (status.VpnErrorCode != VpnErrorCode.None)
            {
                client.Dispose();
                return 0;
            }
            var id = (uint)Interlocked.Increment(ref _lastTunnel);
            Tunnels[id] = new Tunnel(client, reply["natMode"]?.GetValue<string>());
            return id;
        }
        catch (Exception e) when (e is SocketException or AggregateException or IOException or System.Text.Json.JsonException)
        {
            status.SocketError = (e as SocketException ?? e.InnerException as SocketException)?.SocketErrorCode ?? SocketError.ConnectionReset;
            client.Dispose();
            return 0;
        }
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (Tunnels.TryRemove(tunnel, out var t))
            t.Client.Dispose();
    }

    public static string? shim_get_nat_mode(uint tunnel) => Tunnels.TryGetValue(tunnel, out var t) ? t.NatMode : null;

    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        if (!Tunnels.TryGetValue(tunnel, out var t))
            return -1;
        try
        {
            lock (t)
                t.Client.GetStream().Write(buffer, 0, length);
            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return -1;
        }
    }

    // Return the number of bytes written to output, negative on failure.
    public static int shim_unpack(byte compression, byte[] input, int inputOffset, int inputLength, byte[] output, int outputLength)
    {
        if (compression != ZlibCompression)
            return -1;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(input, inputOffset, inputLength), CompressionMode.Decompress);
            var total = 0;
            int n;
            while (total < outputLength && (n = zlib.Read(output, total, outputLength - total)) > 0)
                total += n;
            // Output that does not fit is a failure.
            return total == outputLength && zlib.ReadByte() != -1 ? -1 : total;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    public static int shim_pack(byte compression, byte[] input, int inputLength, byte[] output, int outputOffset, int outputLength)
    {
        if (compression != ZlibCompression)
            return -1;
        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            zlib.Write(input, 0, inputLength);
        // The output is left untouched when the packed data does not fit.
        var bytes = packed.ToArray();
        if (bytes.Length > outputLength)
            return -1;
        bytes.CopyTo(output, outputOffset);
        return bytes.Length;
    }

    // For the proxy stand-in: the tunnel's next packet, null once it is closed.
    internal static byte[]? ReadPacket(uint tunnel)
    {
        if (!Tunnels.TryGetValue(tunnel, out var t))
            return null;
        try
        {
            var stream = t.Client.GetStream();
            var header = new byte[4];
            stream.ReadExactly(header);
            var packet = new byte[4 + (header[2] << 8) + header[3]];
            header.CopyTo(packet, 0);
            stream.ReadExactly(packet, 4, packet.Length - 4);
            return packet;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string ReadLine(Stream stream)
    {
        var line = new List<byte>();
        int b;
        while ((b = stream.ReadByte()) != '\n')
        {
            if (b == -1)
                throw new IOException("Tunnel closed during the handshake.");
            line.Add((byte)b);
        }
        return Encoding.UTF8.GetString(line.ToArray());
    }

    private sealed record Tunnel(TcpClient Client, string? NatMode);
}
