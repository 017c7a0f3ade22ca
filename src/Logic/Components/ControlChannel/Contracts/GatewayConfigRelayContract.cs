namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<object> Gateways { get; set; } = new();
}
