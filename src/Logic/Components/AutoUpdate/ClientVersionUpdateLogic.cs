using System.Diagnostics;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads the offered installer and starts it as a process. An offer url may end in
/// "#sha256=hex" (the fragment is not sent); the download must then have that checksum.
/// </summary>
public class ClientVersionUpdateLogic : VersionUpdateLogic
{
    private string? _expectedSha256;
    private string? _installerPath;

    // The folder gets a trailing separator: FileDownloader creates the parent of its path.
    public ClientVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadFolder)
        : base(settingsManager, Path.TrimEndingDirectorySeparator(installerDownloadFolder) + Path.DirectorySeparatorChar)
    {
    }

    // For testing
    public ClientVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        : base(settingsManager, installerDownloadTempPath, fileDownloader)
    {
    }

    protected override bool OnTriggerUpdate(string url)
    {
        var fragment = new Uri(url).Fragment;
        _expectedSha256 = fragment.StartsWith("#sha256=", StringComparison.OrdinalIgnoreCase) ? fragment[8..] : null;
        return true;
    }

    protected override bool VerifyInstaller(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        if (_expectedSha256 == null) return true;

        using var fs = File.OpenRead(filePath);
        var sha256 = Convert.ToHexString(SHA256.HashData(fs));
        if (sha256.Equals(_expectedSha256, StringComparison.OrdinalIgnoreCase)) return true;

        Log.Warn($"Installer checksum {sha256} does not match the offered {_expectedSha256}.");
        return false;
    }

    protected override void OnDownloadComplete(string filePath) => _installerPath = filePath;

    public override Task<(bool success, ErrorMessage? error)> StartUpdatingAsync()
    {
        var path = _installerPath;
        if (path == null || !File.Exists(path))
        {
            return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage("No downloaded update to install.")));
        }

        try
        {
            // Linux runs the file itself; elsewhere the shell opens the installer package.
            if (OperatingSystem.IsLinux())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = !OperatingSystem.IsLinux() })?.Dispose();
            Log.Info($"Started the update '{path}'.");
            SettingsManager.HasPendingVersionUpdate = false;
            return Task.FromResult<(bool, ErrorMessage?)>((true, null));
        }
        catch (Exception e)
        {
            Log.Error($"Failed to start the update '{path}'. {e.Message}");
            return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage(e.Message)));
        }
    }
}
