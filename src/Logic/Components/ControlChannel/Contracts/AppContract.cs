namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One app of the gateway's app-update notification; its fields are kept as received.
/// </summary>
public class AppContract
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Properties { get; set; } = new();
}
