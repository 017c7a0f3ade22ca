// Stand-in for a gateway's end of one client tunnel, written for this project. Control packets are
// [250, subtype, length (2 bytes, big endian), data]; JSON-RPC and route payloads start with a
// compression byte (0 none, 2 zlib) and are fragmented when they do not fit one packet.
namespace Stubs.Gateway;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

public sealed class GatewayConnection
{
    private const byte Ctrl = 250;
    private const byte Ready = 0, Ping = 2, Pong = 3, Routes = 5, JsonRpc = 7, Fragment = 8, AppHealth = 9, ExcludedRoutes = 10;
    private const byte Zlib = 2;
    // Largest fragment payload: the length field also counts the 6-byte fragment header.
    private const int MaxFragmentData = ushort.MaxValue - 6;

    private readonly GatewayServer _server;
    private readonly TcpClient _client;
    private byte[]? _fragments;
    private int _fragmentPos;
    private byte _fragmentSubType, _fragmentCompression;

    internal GatewayConnection(GatewayServer server, TcpClient client, string site)
    {
        _server = server;
        _client = client;
        Site = site;
    }

    public string Site { get; }

    // The gateway's control logic for this tunnel's client (see GatewayServer.UseControlChannels).
    public GatewayControlChannel? ControlChannel { get; set; }

    public void Close() => _client.Dispose();

    public void SendPing() => Send(Ping, Array.Empty<byte>());

    public void SendJsonRpc(string message) => SendPayload(JsonRpc, Encoding.UTF8.GetBytes(message));

    // Routes as "address/bits": address family (4 or 6), prefix length, address bytes.
    public void SendRoutes(IEnumerable<string> routes, bool excluded = false)
    {
        var data = new List<byte>();
        foreach (var route in routes)
        {
            var parts = route.Split('/');
            var address = IPAddress.Parse(parts[0]);
            data.Add(address.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)6 : (byte)4);
            data.Add(byte.Parse(parts[1]));
            data.AddRange(address.GetAddressBytes());
        }
        SendPayload(excluded ? ExcludedRoutes : Routes, data.ToArray());
    }

    // Health of the applications behind this gateway: a version byte, then total and unhealthy.
    public void SendAppHealth(uint total, uint unhealthy) =>
        Send(AppHealth, [0, .. BigEndian(total), .. BigEndian(unhealthy)]);

    internal void SendReady() => Send(Ready, Array.Empty<byte>());

    internal void Receive()
    {
        var stream = _client.GetStream();
        var header = new byte[4];
        try
        {
            while (true)
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8) + header[3]];
                stream.ReadExactly(data);
                if (header[0] == Ctrl)
                    Handle(header[1], data);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private void Handle(byte subType, byte[] data)
    {
        _server.RaiseControlPacket(this, subType, data);
        switch (subType)
        {
            case Ping:
                Send(Pong, data);
                break;
            case JsonRpc when data.Length > 1:
                _server.RaiseJsonRpc(this, Encoding.UTF8.GetString(Unpack(data[0], data[1..])));
                break;
            case Fragment when data.Length > 6:
                Reassemble(data);
                break;
        }
    }

    // The offset field holds what follows this fragment; a fragment out of order drops the message.
    private void Reassemble(byte[] data)
    {
        var remaining = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(2, 4));
        var chunk = data.AsSpan(6);
        if (_fragments == null)
        {
            _fragments = new byte[remaining + chunk.Length];
            (_fragmentSubType, _fragmentCompression, _fragmentPos) = (data[0], data[1], 0);
        }
        else if (data[0] != _fragmentSubType || data[1] != _fragmentCompression || _fragments.Length - _fragmentPos != remaining + chunk.Length)
        {
            _fragments = null;
            return;
        }
        chunk.CopyTo(_fragments.AsSpan(_fragmentPos));
        _fragmentPos += chunk.Length;
        if (_fragmentPos == _fragments.Length)
        {
            var message = _fragments;
            _fragments = null;
            Handle(_fragmentSubType, [_fragmentCompression, .. message]);
        }
    }

    // Compresses payloads over 100 bytes, as the client does.
    private void SendPayload(byte subType, byte[] payload)
    {
        byte compression = 0;
        if (payload.Length > 100)
        {
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
                zlib.Write(payload);
            (payload, compression) = (packed.ToArray(), Zlib);
        }
        if (payload.Length + 1 <= ushort.MaxValue)
        {
            Send(subType, [compression, .. payload]);
            return;
        }
        for (var pos = 0; pos < payload.Length; pos += MaxFragmentData)
        {
            var chunk = payload.AsSpan(pos, Math.Min(MaxFragmentData, payload.Length - pos));
            var remaining = (uint)(payload.Length - pos - chunk.Length);
            Send(Fragment, [subType, compression, .. BigEndian(remaining), .. chunk]);
        }
    }

    private void Send(byte subType, byte[] data)
    {
        byte[] packet = [Ctrl, subType, (byte)(data.Length >> 8), (byte)data.Length, .. data];
        try
        {
            lock (this)
                _client.GetStream().Write(packet);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private static byte[] Unpack(byte compression, byte[] data)
    {
        if (compression != Zlib)
            return data;
        using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
