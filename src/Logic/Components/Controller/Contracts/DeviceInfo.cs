namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Runtime.InteropServices;
using Shared.Cryptography;
using Shared.Utility.Version;

/// <summary>
/// Description of this device sent to the controller with the login contract; a new instance
/// describes this machine.
/// </summary>
public class DeviceInfo
{
    public string Id { get; set; } = Crypto.ComputeSha256Hash(Environment.MachineName);
    public string Hostname { get; set; } = Environment.MachineName;
    public string Os { get; set; } = RuntimeInformation.OSDescription;
    public string? ClientVersion { get; set; } = ApplicationVersion.Current()?.Version;
}
