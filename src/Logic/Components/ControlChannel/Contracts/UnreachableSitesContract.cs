namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; } = [];

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
