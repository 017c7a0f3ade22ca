namespace Shared.Client.DeviceClaims;

using System.Diagnostics;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

/// <summary>
/// Collects the on-demand claims the controller asks for into the device claims token. Scripts
/// are kept once downloaded, fetched again only when the controller's checksum changes, and run
/// only when their SHA-256 matches that checksum.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler
{
    private const string RunScriptCommand = "runScript";

    private readonly Dictionary<string, byte[]> _scripts = new();

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    public void CleanUp()
    {
        _scripts.Clear();
        DeviceClaimsToken = null;
    }

    /// <summary>
    /// The lists are null when a scheduled update runs before any sign-in gave them; then
    /// nothing changes.
    /// </summary>
    public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        if (onDemandClaims == null)
        {
            return;
        }

        var checksums = (deviceScriptChecksums ?? new()).ToDictionary(c => c.Filename, c => c.Checksum);
        bool Matches(string? filename) => filename != null && _scripts.TryGetValue(filename, out var script) &&
            checksums.TryGetValue(filename, out var checksum) &&
            Convert.ToHexString(SHA256.HashData(script)).Equals(checksum, StringComparison.OrdinalIgnoreCase);

        var scriptClaims = onDemandClaims.Where(claim => claim.Command == RunScriptCommand).ToList();
        var missing = scriptClaims.Where(claim => !Matches(claim.Filename) && checksums.ContainsKey(claim.Filename ?? ""))
            .Select(claim => claim.Filename!).Distinct().ToList();
        if (missing.Count > 0)
        {
            Log.Info($"Downloading device scripts: {string.Join(", ", missing)}");
            foreach (var file in downloadFunction(missing))
            {
                _scripts[file.Filename] = Convert.FromBase64String(file.Content);
            }
        }

        var token = new DeviceClaimsToken();
        foreach (var claim in onDemandClaims)
        {
            if (claim.Command != RunScriptCommand)
            {
                Log.Warn($"Unsupported on-demand claim '{claim}'.");
            }
            else if (!Matches(claim.Filename))
            {
                Log.Warn($"Device script '{claim.Filename}' does not match the controller's checksum. Not running it.");
            }
            else
            {
                token.Claims[claim.Name] = await RunScriptAsync(claim.Filename!, _scripts[claim.Filename!]).ConfigureAwait(false);
            }
        }

        Log.Info($"Device claims updated: {token}");
        DeviceClaimsToken = token;
    }

    /// <summary>
    /// Runs the script from a temporary file with the system's shell; its trimmed output is the
    /// claim's value.
    /// </summary>
    private static async Task<string> RunScriptAsync(string filename, byte[] script)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(filename));
        await File.WriteAllBytesAsync(path, script).ConfigureAwait(false);
        try
        {
            var startInfo = !OperatingSystem.IsWindows() ? new ProcessStartInfo("/bin/sh", [path])
                : path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                    ? new ProcessStartInfo("powershell", ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", path])
                    : new ProcessStartInfo("cmd", ["/c", path]);
            startInfo.RedirectStandardOutput = true;
            using var process = Process.Start(startInfo)!;
            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            Log.Debug($"Device script '{filename}' exited with {process.ExitCode}.");
            return output.Trim();
        }
        finally
        {
            File.Delete(path);
        }
    }
}
