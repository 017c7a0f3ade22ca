namespace Shared.Client.Tokens;

using System.Text.Json.Serialization;

/// <summary>
/// Tunnel protocol of a gateway; the lowercased name is the protocol string the VPN driver uses.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic,
}
