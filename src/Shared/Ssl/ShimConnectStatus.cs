namespace Shared.Ssl;

using System.Net.Sockets;
using Shared.Vpn;

// Result of SslWrapper.shim_connect (out parameter): a TLS error, or the socket error of a gateway
// that could not be reached (refused, timed out).
public struct ShimConnectStatus
{
    public VpnErrorCode VpnErrorCode;
    public SocketError SocketError;

    public string ToLogString() => $"VpnErrorCode={VpnErrorCode} SocketError={SocketError}";
}
