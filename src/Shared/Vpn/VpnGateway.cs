namespace Shared.Vpn;

using System.Text.Json.Serialization;

public class VpnGateway
{
    public string Id { get; set; } = "";
    public string Hostname { get; set; } = "";
    public int Port { get; set; }
    public string Protocol { get; set; } = "";
    public int Weight { get; set; }

    // Runtime health state kept by the proxy site; not part of the deployment or its equality.
    [JsonIgnore] public uint AppsTotal { get; set; }
    [JsonIgnore] public uint AppsUnhealthy { get; set; }
    [JsonIgnore] public DateTime AppsHealthTime { get; set; }
    [JsonIgnore] public DateTime DeadAt { get; set; }

    // A gateway host may carry its port ("host:port", "[v6]:port"); otherwise defaultPort applies.
    public static string HostOf(string host) => SplitHost(host, 0).Host;

    public static int PortOf(string host, int defaultPort) => SplitHost(host, defaultPort).Port;

    private static (string Host, int Port) SplitHost(string host, int defaultPort) =>
        Uri.TryCreate("tcp://" + host, UriKind.Absolute, out var uri) && uri.Port > 0
            ? (uri.Host.Trim('[', ']'), uri.Port)
            : (host, defaultPort);

    public override bool Equals(object? obj) =>
        obj is VpnGateway other &&
        Id == other.Id &&
        Hostname == other.Hostname &&
        Port == other.Port &&
        Protocol == other.Protocol &&
        Weight == other.Weight;

    public override int GetHashCode() => HashCode.Combine(Id, Hostname, Port, Protocol, Weight);
}
