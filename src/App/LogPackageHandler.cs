namespace Shared.Client.App;

using Shared.Client.App.Contracts.Events;

/// <summary>
/// Builds the log package; OnSaveLogs lets the status provider add session details to it.
/// </summary>
public class LogPackageHandler
{
    public event SaveLogsEventHandler? OnSaveLogs;

    public Task<string> SaveLogsAsync() => throw new NotImplementedException();
}
