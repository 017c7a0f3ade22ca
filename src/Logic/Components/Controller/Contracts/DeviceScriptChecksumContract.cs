namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's SHA-256 (hex) of a device script.
/// </summary>
public class DeviceScriptChecksumContract
{
    public string Filename { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;

    public override string ToString() => $"{Filename}: {Checksum}";
}
