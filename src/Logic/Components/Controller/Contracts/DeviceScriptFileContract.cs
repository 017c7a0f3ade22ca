namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device script; Content is base64.
/// </summary>
public class DeviceScriptFileContract
{
    public string Filename { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
