namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// A group of remedy actions of which the user answers one.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("actions")]
    public List<RemedyContract> Actions { get; set; } = new();
}
