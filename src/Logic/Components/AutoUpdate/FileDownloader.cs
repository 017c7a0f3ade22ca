/*
 * Downloads an update package over HTTP into a destination folder and reports the result through
 * two async events. Download checks the target path and URL, sets a busy flag and starts
 * DownloadFileAsync on a background task, so it returns before any bytes arrive. DownloadFileAsync
 * may skip the transfer when the server's ETag matches the last one saved; otherwise it moves any
 * existing file aside as a backup, streams the new body to disk and raises completion. On failure
 * it restores the backup, forgets the ETag and raises the error event.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Version;
using Version = System.Version;
using Microsoft.VisualStudio.Threading;
using System.Threading;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader
{
    /// <summary>
    /// One client serves every download, so the user agent and limits set in the constructor apply
    /// to all requests.
    /// </summary>
    private readonly HttpClient _client = new HttpClient();
    private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);
    private readonly string _downloadDestinationPath;
    /// <summary>
    /// Set by Download and cleared on every exit of DownloadFileAsync; while true, further Download
    /// calls are dropped rather than queued.
    /// </summary>
    private bool _downloading;
    protected bool UsesTemporaryDirs;
    /// <summary>
    /// ETag of the last fully written download, kept only in memory, so the first download after a
    /// restart always transfers the full body.
    /// </summary>
    private EntityTagHeaderValue? _lastETag;

    public FileDownloader(string downloadDestinationPath)
    {
        _downloadDestinationPath = downloadDestinationPath;
        _client.MaxResponseContentBufferSize = 450000000L; // Maximum size for the response buffer
        _client.Timeout = _timeout;

        // Add a HttpClient user agent
        var appVersion = ApplicationVersion.Current()?.Version;
        if (ApplicationVersion.Current() == null)
        {
            appVersion = "";
        }
        else
        {
            appVersion = Regex.Replace(appVersion, @"[^\u0000-\u007F]+", string.Empty);
        }
        var applicationVersion = new ProductHeaderValue("EvsatixClient", appVersion);
        _client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(applicationVersion));
    }

    public event Func<string, bool, bool, Task>? OnDownloadCompletedAsync;
    public event Func<Exception, Task>? OnDownloadErroredAsync;

    public virtual void SetFolderPermission(string path)
    {
        // no-op
    }

    protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
    {
        // The task is discarded, so DownloadFileAsync catches every exception itself and reports
        // it through OnDownloadErroredAsync.
        _ = Task.Run(async () => { await DownloadFileAsync(url, filePath, forceUpdate).ConfigureAwait(false); });
    }

    protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
    {
        if (filePath == null)
        {
            return;
        }

        string? previousFilePath = null;

        try
        {
            // The HEAD shortcut needs both a saved ETag and the file still on disk; a match raises
            // completion with the cached flag true.
            if (_lastETag != null && File.Exists(filePath))
            {
                // Only download headers, compare it to existing file, and skip download if it exists
                Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
                using var getHeadersResult = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                if (_lastETag.Equals(getHeadersResult.Headers.ETag))
                {
                    Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
                    _downloading = false;
                    await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, true);
                    return;
                }
            }

            if (File.Exists(filePath))
            {
                Log.Info("Same update file exists. Backing it up in case the new download fails.");
                // For example setup.msi is moved to setup.msi_backup; an older backup is deleted
                // first so the move cannot collide with it.
                previousFilePath = filePath + "_backup";
                File.Delete(previousFilePath);
                File.Move(filePath, previousFilePath);
            }

            // Returns once headers arrive, so the body is streamed to the file rather than
            // buffered in memory.
            using (var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
                }

                await using (var fs = new FileStream(filePath, FileMode.CreateNew))
                {
                    await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
                    // Saved only after the whole body is copied, so a partial download never
                    // enables the HEAD shortcut.
                    _lastETag = response.Headers.ETag;
                }
            }

            var size = new FileInfo(filePath).Length;
            byte[] hash;

            await using (var fs = new FileStream(filePath, FileMode.Open))
            await using (var bs = new BufferedStream(fs))
            {
                using (var sha256 = SHA256.Create())
                {
                    hash = await sha256.ComputeHashAsync(bs);

                    // Each of the 32 hash bytes becomes two lowercase hex digits, giving a
                    // 64-character string that is only logged.
                    var sb = new System.Text.StringBuilder(2 * hash.Length);
                    foreach (var b in hash)
                    {
                        sb.AppendFormat("{0:x2}", b);
                    }

                    Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {sb}");
                }
            }

            // Raised before the backup is deleted, so if a handler throws, the catch block still
            // finds the backup and restores it.
            await AsyncEvent.InvokeAsync(OnDownloadCompletedAsync, filePath, forceUpdate, false);

            if (previousFilePath != null)
            {
                File.Delete(previousFilePath);
            }
        }
        catch (Exception ex)
        {
            _downloading = false;
            _lastETag = null;
            Log.Error($"Error during file download. {ex}");

            try
            {
                // The partial file goes first so the backup can return to the original name; any
                // failure here is only logged as a warning.
                File.Delete(filePath);

                if (previousFilePath != null)
                {
                    File.Move(previousFilePath, filePath);
                }
                else if (UsesTemporaryDirs)
                {
                    Directory.Delete(_downloadDestinationPath);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to delete failed download in " + filePath + ". " + e.Message);
            }

            await AsyncEvent.InvokeAsync(OnDownloadErroredAsync, ex).ConfigureAwait(false);
        }

        _downloading = false;
    }

    public void Download(string url, bool forceUpdate)
    {
        if (_downloading)
        {
            Log.Warn("New url is queued while download in progress.");
            return;
        }

        _downloading = true;

        var downloadPath = _downloadDestinationPath;
        // The parent folder is created if missing, and only a newly created folder is passed to
        // the SetFolderPermission hook.
        var fileFolder = Directory.GetParent(downloadPath);
        if (fileFolder == null)
        {
            Log.Error("Failed to get parent directory for download path: " + downloadPath);
            _downloading = false;
            return;
        }

        if (!fileFolder.Exists)
        {
            fileFolder.Create();
            SetFolderPermission(fileFolder.FullName);
        }

        // The name comes from the URL path, ignoring the query: a path of /files/setup.msi gives
        // setup.msi, while a path ending in a slash gives an empty name and aborts.
        var fileName = Path.GetFileName(new Uri(url).LocalPath);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            Log.Error("Download url doesn't contain a filename: '" + url + "'");
            _downloading = false;
            return;
        }

        downloadPath = Path.Combine(downloadPath, fileName);

        Log.Info($"Starting package download to '{downloadPath}' from '{url}'.");

        DownloadFile(url, downloadPath, forceUpdate);
    }

    /// <summary>
    /// Clears in memory downloader file cache. Only to be used in tests.
    /// </summary>
    public void ClearCache()
    {
        _lastETag = null;
    }
}
