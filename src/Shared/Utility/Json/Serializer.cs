namespace Shared.Utility.Json;

using System.Text.Json;

/// <summary>
/// The global JSON serializer: camelCase names, case-insensitive reading.
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Serializes with the runtime type of value.</summary>
    public static string ToJson(this object? value) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);

    public static T ToObject<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;
}
