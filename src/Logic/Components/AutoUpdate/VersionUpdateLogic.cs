/*
 * Drives an installer update on top of FileDownloader and reports each stage through
 * UpdateStateChangedAsync. Subclasses supply StartUpdatingAsync and may override the trigger,
 * verification and completion hooks. Triggering reports Downloading and starts the download; the
 * downloader's events then lead to verification, marking the update pending in settings, and
 * either offering the update to the caller or starting it at once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public abstract class VersionUpdateLogic : IVersionUpdateLogic
{
    protected readonly ISettingsManager SettingsManager;

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    private readonly FileDownloader _fileDownloader;

    protected readonly string InstallerDownloadTempPath;

    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
        : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
    {
    }

    // For testing
    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
    {
        InstallerDownloadTempPath = installerDownloadTempPath;
        SettingsManager = settingsManager;
        // The handlers stay subscribed for this object's lifetime, so a downloader passed in here
        // delivers its results to them.
        _fileDownloader = fileDownloader;

        _fileDownloader.OnDownloadCompletedAsync += HandleOnDownloadCompletedAsync;
        _fileDownloader.OnDownloadErroredAsync += HandleOnDownloadErrorAsync;
    }

    public async Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
    {
        OnTriggerUpdate(url);

        // Returns true as soon as the download is started, because Download only queues background
        // work; the outcome arrives later through the handlers.
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Downloading)).ConfigureAwait(false);
        _fileDownloader.Download(url, forceUpdate);

        return true;
    }

    private async Task HandleOnDownloadCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
    {
        // For a cached file the path is rebuilt from the temp folder and the file name, so a
        // cached setup.msi is checked at InstallerDownloadTempPath/setup.msi.
        var installerPath = cachedFile
            ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath))
            : filePath;

        if (!VerifyInstaller(installerPath))
        {
            Log.Warn("Installer was downloaded but not verified");
            // A missing directory during deletion is ignored; the Error state is reported either
            // way.
            try
            {
                File.Delete(installerPath);
            }
            catch (DirectoryNotFoundException)
            {
            }

            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
            return;
        }

        Log.Info("Package download finished to '" + installerPath + "'");

        try
        {
            OnDownloadComplete(installerPath);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to complete the update download. {e.Message}");
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
            return;
        }

        // Saved before starting, so the pending flag holds even when the update is offered and
        // started later.
        SettingsManager.HasPendingVersionUpdate = true;
        if (!forceUpdate)
        {
            // Without forcing, subscribers get a Complete result holding StartUpdatingAsync to run
            // when they choose.
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(StartUpdatingAsync, null)).ConfigureAwait(false);
            return;
        }

        // A forced update runs at once; on success no further state is raised here.
        var (success, error) = await StartUpdatingAsync();
        if (success)
        {
            return;
        }

        Log.Error(error?.Message ?? "Automatic software upgrade failed.");
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
    }

    public abstract Task<(bool success, ErrorMessage? error)> StartUpdatingAsync();

    protected virtual bool OnTriggerUpdate(string url) => true;

    protected virtual void OnDownloadComplete(string filePath)
    {
    }

    protected virtual bool VerifyInstaller(string filePath) => true;

    private async Task HandleOnDownloadErrorAsync(Exception exception)
    {
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error)).ConfigureAwait(false);
    }

    public bool HasPendingVersionUpdate()
    {
        return SettingsManager.HasPendingVersionUpdate;
    }
}
