/*
 * Manages one VPN site's tunnel. It picks a gateway by weight and app health, resolves the gateway
 * host, connects through the SslWrapper shim and reports status changes to the owning
 * ProxyVpnDevice. Incoming control packets go to HandleControlPacket, which answers pings,
 * forwards JSON-RPC text to the device, turns route lists into add/remove calls, reassembles
 * fragments, and can ask for a reconnect when another gateway reports fewer unhealthy apps. SendTo
 * builds outgoing JSON-RPC control packets, compressing and fragmenting them as needed. Connect
 * must run first, because packet handling and SendTo read the gateway and tunnel handle it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Proxy;

public class VpnProxySite
{
    private ProxyVpnDevice _vpnDevice;
    private const string _debugName = "VPN Proxy Site";

    /// <summary>
    /// Every control packet starts with a 4-byte header: byte 0 is the type, byte 1 the subtype,
    /// and bytes 2-3 a big-endian data length, so one packet carries at most 65535 data bytes.
    /// </summary>
    private const int CTRL_MSG_HDR_SIZE           = 4;
    private const int CTRL_COMPRESSION_HDR_SIZE   = 1;
    /// <summary>
    /// A fragment header has the inner subtype byte, the compression byte and a 4-byte big-endian
    /// offset, for 6 bytes in all.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE      = 4 + 2;
    private const int TLS_RECORD_SIZE             = 16384;
    /// <summary>
    /// 65535 - 6: the largest fragment payload that still fits the 16-bit length field alongside
    /// the fragment header.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN       = 65529;
    /// <summary>
    /// 4 + 65535: a full header plus the largest length the 16-bit field can hold.
    /// </summary>
    private const int MAX_PACKET_SIZE             = 65539;

    private const byte VpnTypeCtrl                = 250;
    private const byte VpnSubTypeReady            = 0;
    private const byte VpnSubTypeStatistics       = 1;
    private const byte VpnSubTypePing             = 2;
    private const byte VpnSubTypePong             = 3;
    private const byte VpnSubTypeRulesInPlace      = 4;
    private const byte VpnSubTypeRoutes           = 5;
    private const byte VpnSubTypeIpStates         = 6;
    private const byte VpnSubTypeJsonRpc          = 7;
    private const byte VpnSubTypeFragment         = 8;
    private const byte VpnSubTypeAppHealth        = 9;
    private const byte VpnSubTypeExcludedRoutes   = 10;

    private const byte Uncompressed               = 0;
    private const byte ZlibCompression            = 2;

    private const byte IpRouteInet4               = 4;
    private const byte IpRouteInet6               = 6;

    /// <summary>
    /// Native tunnel handle from shim_connect; 0 means no tunnel is open.
    /// </summary>
    private uint _tunnel;
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;
    private string _natMode;
    private bool _tunnelRulesReady;
    /// <summary>
    /// Reassembly state for fragmented control messages; it persists across calls until the message
    /// completes or is discarded. fragmentPacketPos == 0 means no message is in progress.
    /// </summary>
    private byte[] fragmentPacket;
    private uint fragmentPacketPos = 0, fragmentTotalLength = 0;
    private byte fragmentSubtype, fragmentCompression;
    /// <summary>
    /// Routes learned from the tunnel, kept apart from the static Routes and ExcludedRoutes so
    /// UpdateDynamicRoutes can compute what changed.
    /// </summary>
    private List<string> _dynamicRoutes;
    private List<string> _dynamicExcludedRoutes;

    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        _vpnDevice = vpn;
        _dynamicRoutes = new List<string>();
        _dynamicExcludedRoutes = new List<string>();
        Name                   = site.Name;
        Ip4                    = site.Ip4;
        Ip6                    = site.Ip6;
        Routes                 = site.Routes;
        Gateways               = site.Gateways;
        ExcludedRoutes         = site.ExcludedRoutes;
        SpaConfigWithMode      = site.SpaConfigWithMode;
        EntitlementBasedRouting= site.EntitlementBasedRouting;
        ConnectionBrokers      = site.ConnectionBrokers;
        ProxySiteId            = -1;
    }

    /// <summary>
    /// Returns the live list, which UpdateDynamicRoutes replaces with a new instance on each update
    /// rather than modifying in place.
    /// </summary>
    public List<string> DynamicRoutes => _dynamicRoutes;
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    [JsonPropertyName("Name")] public string Name { get; set; }
    [JsonPropertyName("Ip4"), JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingDefault)] public string Ip4 { get; set; }
    [JsonPropertyName("Ip6"), JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingDefault)] public string Ip6 { get; set; }
    [JsonPropertyName("Routes")] public List<string> Routes { get; set; }
    [JsonPropertyName("Gateways")] public List<VpnGateway> Gateways { get; set; }
    [JsonPropertyName("ExcludedRoutes")] public List<string> ExcludedRoutes { get; set; }
    [JsonPropertyName("SpaConfigWithMode")] public SpaConfigWithMode SpaConfigWithMode { get; set; }
    [JsonPropertyName("EntitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }
    [JsonPropertyName("ConnectionBrokers"), JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingDefault)] public string ConnectionBrokers { get; set; }
    [JsonPropertyName("ProxySiteId")] public long ProxySiteId { get; set; }

    public uint Tunnel => _tunnel;

    /// <summary>
    /// Returns an IP literal unchanged. Otherwise it resolves the name and picks a random address
    /// from the result. On a logged lookup failure it returns an empty string.
    /// </summary>
    private string Lookup(string host)
    {
        if (IPAddress.TryParse(host, out _)) return host;

        try
        {
            DNSLookup.Resolve(host, 10, out IPHostEntry entry);
            Random r = new Random();
            return entry.AddressList[r.Next(0, entry.AddressList.Length)].ToString();
        }
        catch (SocketException x)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {x.Message}");
        }
        catch (AggregateException ex)
        {
            // Handle marks the SocketException inners as handled; any other inner exception makes
            // Handle rethrow a new AggregateException to the caller.
            ex.Handle(e =>
            {
                if (e is SocketException x)
                {
                    SslWrapper.shim_log_device($"lookup of {host} failed: {x.Message}");
                    return true;
                }
                return false;
            });
        }
        catch (System.IO.IOException x)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {x.Message}");
        }
        return "";
    }

    /// <summary>
    /// Requires at least one gateway, because Min throws on an empty sequence. The first choice is
    /// a weighted random pick among gateways that have not been marked dead in the last 30 seconds
    /// and that have the lowest AppsUnhealthy count.
    /// </summary>
    private VpnGateway PickGateway()
    {
        uint minAppsUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
        int gateways = 0;

        foreach (var gw in Gateways)
        {
            // Because minAppsUnhealthy is the minimum, the <= test only keeps gateways that equal
            // it.
            if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) && gw.AppsUnhealthy <= minAppsUnhealthy)
                gateways += gw.Weight;
        }

        if (gateways > 0)
        {
            // Walks the cumulative weights until they pass n. For example, with weights 1 and 3
            // the total is 4 and n is 0..3: n=0 picks the first gateway, and n=1..3 picks the
            // second. This gives odds of 1:3.
            int n = new Random().Next(0, gateways);
            gateways = 0;
            foreach (var gw in Gateways)
            {
                if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) && gw.AppsUnhealthy <= minAppsUnhealthy)
                {
                    gateways += gw.Weight;
                    if (gateways > n) return gw;
                }
            }
        }

        // Reached when no gateway is eligible, or when every eligible weight is 0. A gateway whose
        // DeadAt was never set is preferred.
        foreach (var gw in Gateways)
        {
            if (gw.DeadAt == DateTime.MinValue) return gw;
        }

        // With no unhealthy apps anywhere, it takes the gateway whose DeadAt is earliest, meaning
        // the one that failed longest ago. Otherwise it takes the gateway with the fewest
        // unhealthy apps.
        return minAppsUnhealthy == 0
            ? Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best)
            : Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
    }

    public VpnErrorCode Connect(string p12, string ca)
    {
        // The chosen gateway's health counters and dead mark are cleared, so stale data from an
        // earlier session does not affect the next PickGateway or CheckAppHealth.
        _currentVpnGateway = PickGateway();
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;

        _currentIP = Lookup(_currentVpnGateway.Hostname);
        // _currentHost is empty only when Hostname is already an IP literal. If the lookup fails,
        // _currentIP is "" and _currentHost keeps the hostname.
        _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

        _natMode = null;
        
        _tunnel = SslWrapper.shim_connect(
            Name,
            _currentHost,
            _currentIP,
            _currentVpnGateway.Port,
            30,
            true,
            _currentVpnGateway.Protocol.Equals("dtls"),
            _currentVpnGateway.Protocol.Equals("quic"),
            p12,
            ca,
            SpaConfigWithMode?.Mode.ToLower(),
            SpaConfigWithMode?.Name,
            SpaConfigWithMode?.Key,
            null,
            Shared.Utility.Version.ApplicationVersion.Current().Version,
            ConnectionBrokers,
            out var stErr);

        // A failure stamps DeadAt with the current time, which keeps PickGateway's weighted pick
        // away from this gateway for 30 seconds. A handle that was returned despite an error is
        // still disconnected.
        if (_tunnel == 0 || stErr.VpnErrorCode != VpnErrorCode.None)
        {
            _currentVpnGateway.DeadAt = DateTime.Now;
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, stErr.VpnErrorCode, _natMode);
            
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {stErr.ToLogString()}"));

            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            // The NAT mode is read from the open tunnel and is included in every later status
            // report for this session.
            _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
            _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
        }

        return stErr.VpnErrorCode;
    }

    public void Logout()
    {
        if (_tunnel != 0)
        {
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Logging out from Site '{Name}'"));
        }
    }

    /// <summary>
    /// When sendStatus is true, a Down status is always reported, even if no tunnel is open.
    /// Rules-ready is cleared in every case.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        if (sendStatus)
        {
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, _natMode);
        }
        _tunnelRulesReady = false;

        if (_tunnel == 0) return;
        
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Closing VpnTunnel from Site '{Name}'"));

        // The field is zeroed before the native disconnect, so _tunnel already reads as closed
        // while shim_disconnect runs.
        uint t = _tunnel;
        _tunnel = 0;
        
        SslWrapper.shim_disconnect(t);
        _natMode = null;
    }

    private static bool IsIP4Routeable(byte[] addr)
    {
        if (addr[0] == 0) return false;
        if (addr[0] == 127) return false;
        if (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) return false;
        if ((addr[0] & 240) == 224) return false;
        if (addr[0] == 169 && addr[1] == 254) return false;
        return true;
    }

    /// <summary>
    /// Expects 16 bytes. It rejects ff00::/8 multicast, fe80::/10 link-local, addresses whose first
    /// two bytes are 0x20 0x01 or 0x20 0x02, the all-zero address and ::1.
    /// </summary>
    private static bool IsIP6Routeable(byte[] addr)
    {
        if (addr[0] == 255) return false;
        if (addr[0] == 254 && (addr[1] & 192) == 128) return false;
        if (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)) return false;

        // i ends at the first non-zero byte. i == 16 means all zeros (::), and i == 15 with a
        // final byte of 1 means ::1.
        int i = 0;
        for (; i < 16; i++)
        {
            if (addr[i] != 0) break;
        }
        if (i == 16 || (i == 15 && addr[15] == 1)) return false;
        return true;
    }

    // --- Control Packet Parsing ---
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        // With checkHeader, the declared length must match exactly; for example, len 10 needs
        // header bytes 0x00 0x06. Reassembled fragments are passed in without the check because
        // their length can exceed 16 bits and their length bytes are zeroed.
        if (len < CTRL_MSG_HDR_SIZE) return;

        int dataLen;
        if (checkHeader)
        {
            dataLen = (packet[2] << 8) + packet[3];
            if (CTRL_MSG_HDR_SIZE + dataLen != len) { Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet.")); return; }
        }
        else dataLen = len - CTRL_MSG_HDR_SIZE;

        byte subType = packet[1];
        switch (subType)
        {
            case VpnSubTypeReady:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                break;

            case VpnSubTypePing:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                // The ping buffer is reused: only the subtype is flipped to PONG, and the same
                // bytes go straight back through the tunnel.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len, 0);
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                break;

            case VpnSubTypePong:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                break;

            case VpnSubTypeRulesInPlace:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;

            case VpnSubTypeJsonRpc:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));
                // Requires the compression byte at offset 4 plus at least one payload byte.
                // dataLen is reduced by one so it counts only the payload that starts at offset 5.
                if (dataLen < 2) { Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet.")); break; }
                
                byte compression = packet[4];
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));
                
                byte[] data = packet;
                int data_ptr = 5;
                dataLen -= 1;

                if (compression != Uncompressed)
                {
                    if (compression == ZlibCompression)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));
                        // The output buffer is sized at 64 times the compressed length; for
                        // example, 100 compressed bytes get 6400 bytes. A negative result from
                        // shim_unpack is treated as failure, and the message is dropped.
                        int maxToUnpackLen = dataLen * 64;
                        byte[] unpackbuf = new byte[maxToUnpackLen];
                        
                        dataLen = SslWrapper.shim_unpack(compression, data, data_ptr, dataLen, unpackbuf, unpackbuf.Length);
                        if (dataLen < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                            break;
                        }
                        data = unpackbuf;
                        data_ptr = 0;
                    }
                    else
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }
                }
                _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(data, data_ptr, dataLen));
                break;

            case VpnSubTypeRoutes:
            case VpnSubTypeExcludedRoutes:
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));
                // Route messages are ignored unless the site uses entitlement-based routing. An
                // empty payload is treated as an uncompressed, empty list.
                if (!EntitlementBasedRouting) break;

                byte compression2 = dataLen > 0 ? packet[4] : Uncompressed;
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression2}'"));

                byte[] data2 = packet;
                int data_ptr2 = 5;
                int dataLen2 = dataLen > 0 ? dataLen - 1 : 0;

                if (compression2 != Uncompressed)
                {
                    if (compression2 == ZlibCompression)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));
                        int maxToUnpackLen = dataLen2 * 64;
                        byte[] unpackbuf = new byte[maxToUnpackLen];

                        dataLen2 = SslWrapper.shim_unpack(compression2, data2, data_ptr2, dataLen2, unpackbuf, unpackbuf.Length);
                        if (dataLen2 < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                            break;
                        }

                        data2 = unpackbuf;
                        data_ptr2 = 0;
                    }
                    else
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }
                }

                List<string> newroutes = new List<string>();
                int end = dataLen2 + data_ptr2;

                for (; data_ptr2 < end;)
                {
                    // A truncated entry or an unknown family stops parsing. The routes collected
                    // so far are still applied below, so routes missing from the cut-off part are
                    // removed.
                    if (data_ptr2 + 2 > end)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {data_ptr2}/{end}"));
                        break;
                    }
                    byte af   = data2[data_ptr2];
                    int netbits = data2[data_ptr2 + 1];
                    data_ptr2 += 2;
                    string newroute = null;

                    if (af == IpRouteInet4 && netbits < 33)
                    {
                        if (data_ptr2 + 4 > end)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {data_ptr2}/{end}"));
                            break;
                        }
                        byte[] route = new byte[4];
                        Array.Copy(data2, data_ptr2, route, 0, 4);
                        // Entries with a zero prefix or a non-routable address, or whose family
                        // the site has no address for, are skipped. Their bytes are still
                        // consumed, so parsing stays aligned.
                        if (Ip4 != null && netbits > 0 && IsIP4Routeable(route))
                        {
                            IPAddress ip = new IPAddress(route);
                            newroute = ip.ToString() + "/" + netbits;
                        }
                        data_ptr2 += 4;
                    }
                    else if (af == IpRouteInet6 && netbits < 129)
                    {
                        if (data_ptr2 + 16 > end)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {data_ptr2}/{end}"));
                            break;
                        }
                        byte[] route = new byte[16];
                        Array.Copy(data2, data_ptr2, route, 0, 16);
                        if (Ip6 != null && netbits > 0 && IsIP6Routeable(route))
                        {
                            IPAddress ip = new IPAddress(route);
                            newroute = ip.ToString() + "/" + netbits;
                        }
                        data_ptr2 += 16;
                    }
                    else
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                        break;
                    }

                    if (newroute != null)
                    {
                        // Duplicate routes within one message are kept only once.
                        if (!newroutes.Exists(x => x.Equals(newroute)))
                        {
                            newroutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                }
                // Byte 1 tells whether the list replaces the dynamic included routes or the
                // dynamic excluded routes.
                UpdateDynamicRoutes(newroutes, packet[1] == VpnSubTypeExcludedRoutes);
                break;
            }

            case VpnSubTypeFragment:
                // A fragment must carry the 6-byte fragment header plus at least one data byte.
                // Anything shorter discards any message in progress.
                if (dataLen <= CTRL_FRAGMENT_HDR_SIZE)
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                // The offset field counts the bytes that still follow this fragment, so off +
                // fragmentLength is the number of bytes left, including this fragment. The final
                // fragment has offset 0.
                uint off    = GetUInt32(packet, 6);
                uint fragmentLength = (uint)(dataLen - CTRL_FRAGMENT_HDR_SIZE);
                long declaredLength = (long)off + fragmentLength;

                // On the first fragment, the left count is the whole message length. The length is
                // capped so the header plus the message still fits in one array and the later int
                // casts are valid.
                if (fragmentPacketPos == 0)
                {
                    if (declaredLength > Array.MaxLength - (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE))
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Fragmented message too large"));
                        fragmentPacketPos = 0;
                        fragmentPacket    = null;
                        break;
                    }
                    fragmentSubtype          = packet[4];
                    fragmentCompression      = packet[5];
                    fragmentTotalLength      = (uint)declaredLength;
                    fragmentPacket           = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentLength];
                }
                else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression ||
                         fragmentTotalLength - fragmentPacketPos != declaredLength)
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket    = null;
                    break;
                }

                // The buffer starts at the header plus the first fragment's size. When it runs
                // out, it grows to at least the needed size, doubling where possible, but never
                // past 5 + total. With 65529-byte fragments of a 150000-byte message, it grows
                // from 65534 to 131068 to 150005.
                long neededLength = 4L + 1 + fragmentPacketPos + fragmentLength;
                if (neededLength > fragmentPacket.Length)
                {
                    long newLength = Math.Min(4L + 1 + fragmentTotalLength, Math.Max(neededLength, 2L * fragmentPacket.Length));
                    Array.Resize(ref fragmentPacket, (int)newLength);
                }

                Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragmentLength);
                fragmentPacketPos += fragmentLength;

                // Once every byte has arrived, a 5-byte header is rebuilt with zero length bytes,
                // and the message is processed recursively as an ordinary control packet of its
                // inner subtype.
                if (fragmentPacketPos == fragmentTotalLength)
                {
                    fragmentPacket[0] = VpnTypeCtrl;
                    fragmentPacket[1] = fragmentSubtype;
                    fragmentPacket[2] = 0;
                    fragmentPacket[3] = 0;
                    fragmentPacket[4] = fragmentCompression;
                    
                    HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);
                    fragmentPacketPos = 0;
                    fragmentPacket    = null;
                }
                break;

            case VpnSubTypeAppHealth:
                // App health only matters when there is another gateway to switch to. The payload
                // must be 9 bytes: one leading byte, then unhealthy and total counts as big-endian
                // 32-bit values.
                if (Gateways.Count > 1)
                {
                    if (dataLen == 9)
                    {
                        _currentVpnGateway.AppsTotal      = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy  = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        
                        if (!CheckAppHealth())
                            _vpnDevice.ReconnectSite(this);
                    }
                    else Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                }
                break;
        }
    }

    /// <summary>
    /// Health reports older than 600 seconds are cleared first, so stale counts stop influencing
    /// the result. It then returns false if any gateway not marked dead in the last 120 seconds has
    /// fewer unhealthy apps than the current one. For example, if the current gateway has 3 and a
    /// never-dead gateway has 1, the result is false. The current gateway must be set by Connect.
    /// </summary>
    public bool CheckAppHealth()
    {
        DateTime now = DateTime.Now;
        foreach (var gw in Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Reset AppHealth for gateway with id '{gw.Id}'"));
                gw.AppsTotal = 0;
                gw.AppsUnhealthy = 0;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }

        foreach (var gw in Gateways)
        {
            if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads four bytes big-endian; for example, 00 00 01 02 gives 258.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return (uint)(x[pos] << 24 | x[pos + 1] << 16 | x[pos + 2] << 8 | x[pos + 3]);
    }

    /// <summary>
    /// Compares the new list with the previous dynamic list of the same kind. Routes also present
    /// in the static list are never added or removed through the device, so the static
    /// configuration stays in place. For example, going from old [A, B] to new [B, C] removes A and
    /// adds C.
    /// </summary>
    private void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        List<string> to_update = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
        List<string> static_routes = excluded ? ExcludedRoutes : Routes;

        foreach (string route in to_update)
        {
            if (!routes.Exists(x => x.Equals(route)) && !static_routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was removed, removing from SdpProxy"));
                if (excluded)
                    _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                else
                    _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
            }
        }
        foreach (string route in routes)
        {
            if (!to_update.Exists(x => x.Equals(route)))
            {
                if (!static_routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was added, updating in SdpProxy"));
                    if (excluded)
                        _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    else
                        _vpnDevice.AddSiteRoute(ProxySiteId, route);
                }
            }
        }

        // The new list replaces the old one, so the next message is compared against it.
        if (excluded)
            _dynamicExcludedRoutes = routes;
        else
            _dynamicRoutes = routes;
    }

    /// <summary>
    /// Sends a JSON-RPC string as one control packet, or as fragments if it is too large. It
    /// returns false when a write comes back short, or when the packet exceeds a TLS record on a
    /// DTLS gateway.
    /// </summary>
    public bool SendTo(string msg)
    {
        byte[] msg_bytes = Encoding.UTF8.GetBytes(msg);
        int msgLen = msg_bytes.Length;
        byte[] sendbuf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + msgLen];

        sendbuf[0] = VpnTypeCtrl;
        sendbuf[1] = VpnSubTypeJsonRpc;
        sendbuf[4] = Uncompressed;

        // The raw payload is copied in first, so it stays in place if compression fails. shim_pack
        // writes over it from offset 5, and its capacity is limited to the original length, so the
        // packed form is used only if it is no larger.
        Buffer.BlockCopy(msg_bytes, 0, sendbuf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, msgLen);

        if (msgLen > 100)
        {
            int packLen = SslWrapper.shim_pack(ZlibCompression, msg_bytes, msgLen, sendbuf, 5, msgLen);
            if (packLen > 0)
            {
                msgLen = packLen;
                sendbuf[4] = ZlibCompression;
            }
        }

        // From here on, msgLen includes the compression byte that precedes the payload.
        msgLen += CTRL_COMPRESSION_HDR_SIZE;
        bool res;

        // On DTLS, the whole packet must fit in one 16384-byte TLS record. Larger messages are
        // rejected, not fragmented.
        if (msgLen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {msgLen + CTRL_MSG_HDR_SIZE}"));
            return false;
        }
        else if (msgLen > MAX_PACKET_SIZE - CTRL_MSG_HDR_SIZE)
        {
            res = true;
            int fragPos = 0;
            msgLen -= CTRL_COMPRESSION_HDR_SIZE;
            byte[] fboxBuffer = new byte[MAX_PACKET_SIZE];

            while (fragPos < msgLen)
            {
                fboxBuffer[0] = VpnTypeCtrl;
                fboxBuffer[1] = VpnSubTypeFragment;
                int thisLen = msgLen - fragPos;

                if (thisLen > MAX_FRAGMENT_DATA_LEN) thisLen = MAX_FRAGMENT_DATA_LEN;
                fboxBuffer[2] = (byte)((thisLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                fboxBuffer[3] = (byte)((thisLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                fboxBuffer[4] = VpnSubTypeJsonRpc;
                fboxBuffer[5] = sendbuf[4];
                
                // The offset written is the number of bytes that remain after this fragment. This
                // matches the receiver's reassembly check: for 150000 bytes, the offsets are
                // 84471, 18942 and then 0.
                int offset = msgLen - fragPos - thisLen;
                fboxBuffer[6] = (byte)((offset >> 24) & 0xFF);
                fboxBuffer[7] = (byte)((offset >> 16) & 0xFF);
                fboxBuffer[8] = (byte)((offset >> 8) & 0xFF);
                fboxBuffer[9] = (byte)(offset & 0xFF);

                Array.Copy(sendbuf, 5 + fragPos, fboxBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, thisLen);

                // A short write stops sending, and the remaining fragments are never sent.
                if (SslWrapper.shim_write(_tunnel, fboxBuffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + thisLen, 0) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + thisLen)
                {
                    res = false;
                    break;
                }
                fragPos += thisLen;
            }
        }
        else
        {
            // Big-endian length of the compression byte plus the payload.
            sendbuf[2] = (byte)((msgLen) / 256);
            sendbuf[3] = (byte)((msgLen) % 256);
            res = SslWrapper.shim_write(_tunnel, sendbuf, CTRL_MSG_HDR_SIZE + msgLen, 0) == CTRL_MSG_HDR_SIZE + msgLen;
        }
        return res;
    }
}
