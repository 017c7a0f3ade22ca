namespace Shared.Client.Tokens;

/// <summary>
/// Claims the device collected about itself (untrusted by the controller).
/// </summary>
public class DeviceClaimsToken
{
    public Dictionary<string, object?> Claims { get; set; } = new();

    public override string ToString() => string.Join(", ", Claims.Select(claim => $"{claim.Key}: {claim.Value}"));
}
