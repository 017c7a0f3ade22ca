namespace Shared.Vpn;

// Numeric values are shared with the VPN driver (RPC error codes are cast to this enum).
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6
}
