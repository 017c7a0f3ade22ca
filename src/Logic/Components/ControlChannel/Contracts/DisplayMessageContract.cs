namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";
}
