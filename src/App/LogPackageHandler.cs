namespace Shared.Client.App;

using System.IO.Compression;
using Shared.Client.App.Contracts.Events;
using Shared.Utility.Json;

/// <summary>
/// Builds the log package; OnSaveLogs lets the status provider add session details to it.
/// </summary>
public class LogPackageHandler
{
    private readonly string _logDirectory;
    private readonly string _outputDirectory;

    public event SaveLogsEventHandler? OnSaveLogs;

    public LogPackageHandler(string logDirectory = "data/logs", string outputDirectory = "data")
    {
        _logDirectory = logDirectory;
        _outputDirectory = outputDirectory;
    }

    /// <summary>
    /// Zips the log files, the session's extra info and the app shortcuts; returns the zip's path.
    /// </summary>
    public async Task<string> SaveLogsAsync()
    {
        var packageDirectory = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            foreach (var file in Directory.EnumerateFiles(_logDirectory))
            {
                // The program's own log is still open for writing.
                await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await using var target = File.Create(Path.Combine(packageDirectory, Path.GetFileName(file)));
                await source.CopyToAsync(target).ConfigureAwait(false);
            }

            if (OnSaveLogs?.Invoke(packageDirectory) is { } shortcuts)
            {
                await File.WriteAllTextAsync(Path.Combine(packageDirectory, "shortcuts.json"), Serializer.ToJson(shortcuts)).ConfigureAwait(false);
            }

            var path = Path.GetFullPath(Path.Combine(_outputDirectory, $"logs-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip"));
            File.Delete(path);
            ZipFile.CreateFromDirectory(packageDirectory, path);
            return path;
        }
        finally
        {
            Directory.Delete(packageDirectory, true);
        }
    }
}
