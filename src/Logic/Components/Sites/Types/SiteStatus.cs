/*
 * Connection status of one site, held as strings. System.Text.Json serializes every property
 * except the derived SiteState.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

using System.Text.Json.Serialization;
using Shared.Vpn;

public class SiteStatus
{
    public const string StatusDisconnected = "disconnected";
    public const string StatusConnecting = "connecting";
    public const string StatusConnected = "connected";

    /// <summary>
    /// The match in SiteState is exact and case-sensitive, so "Connected" with a capital letter
    /// counts as connecting.
    /// </summary>
    public string Status { get; set; } = StatusDisconnected;
    public string? Host { get; set; }
    public string? Ip { get; set; }
    public string? NatMode { get; set; }
    public VpnErrorCode VpnErrorCode { get; set; }

    // Derived from Status; an unknown status counts as connecting.
    [JsonIgnore]
    public SiteState SiteState => Status switch
    {
        StatusDisconnected => SiteState.Disconnected,
        StatusConnected => SiteState.Connected,
        _ => SiteState.Connecting
    };

    /// <summary>
    /// A null Host or Ip prints as nothing between the spaces.
    /// </summary>
    public override string ToString() => $"{Status} {Host} {Ip} {VpnErrorCode}";
}
