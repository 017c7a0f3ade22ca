namespace Shared.Ssl;

using Shared.Vpn;

// Result of SslWrapper.shim_connect (out parameter).
public struct ShimConnectStatus
{
    public VpnErrorCode VpnErrorCode;

    public string ToLogString() => $"VpnErrorCode={VpnErrorCode}";
}
