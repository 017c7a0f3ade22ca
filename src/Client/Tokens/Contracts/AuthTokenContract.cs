namespace Shared.Client.Tokens.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The tokens sent to a gateway, and (base64 encoded) as bearer to the controller. The controller
/// header is written with the default System.Text.Json options, hence the explicit names.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
