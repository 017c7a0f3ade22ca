namespace Shared.Client.DeviceClaims;

/// <summary>
/// Browser details the web user interface reports with its system information.
/// </summary>
public class BrowserInformation
{
    public string? Name { get; set; }
    public string? Version { get; set; }
}
