namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Identifies the collective that sends a profile configuration.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    public string CaFingerprint { get; set; } = "";
}
