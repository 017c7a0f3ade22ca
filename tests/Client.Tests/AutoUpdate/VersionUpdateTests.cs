/*
 * Tests the client's version-update logic against a local HTTP server whose ETag, status and body
 * are static fields the tests change between triggers. The logic, the downloader and the settings
 * fake are static, so all tests share one instance. The constructor resets the server fields, the
 * download cache and the pending flag, and subscribes Record to collect reported states; Dispose
 * unsubscribes and deletes the temp folder. TriggerAsync starts an update and then awaits the
 * download that AwaitedDownloader kept, so assertions run after the file work is done.
 */
namespace Client.Tests.AutoUpdate;

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Xunit;

public class VersionUpdateTests : IDisposable
{
    /// <summary>
    /// The process id in the folder name keeps concurrent test processes from sharing one folder.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), $"update-tests-{Environment.ProcessId}") + Path.DirectorySeparatorChar;
    private static readonly AwaitedDownloader Downloader = new(Dir);
    private static readonly ISettingsManager Settings = Fake.Of<ISettingsManager>();
    private static readonly ClientVersionUpdateLogic Logic = new(Settings, Dir, Downloader);
    /// <summary>
    /// StartServer runs once when the class is first used; the server reads the fields below on
    /// every request, so changing them takes effect at the next trigger.
    /// </summary>
    private static readonly string BaseUrl = StartServer();
    private static string _etag = "\"v1\"";
    private static int _status = 200;
    private static byte[] _body = Encoding.UTF8.GetBytes("installer v1");
    private static int _gets;

    private readonly List<UpdateClientState> _states = new();
    private readonly string _file = Path.Combine(Dir, "setup.bin");

    public VersionUpdateTests()
    {
        Downloader.ClearCache();
        Settings.HasPendingVersionUpdate = false;
        (_etag, _status, _gets) = ("\"v1\"", 200, 0);
        // Each test instance subscribes its own Record to the shared Logic; without the matching
        // unsubscribe in Dispose, earlier instances would keep collecting states.
        Logic.UpdateStateChangedAsync += Record;
    }

    public void Dispose()
    {
        Logic.UpdateStateChangedAsync -= Record;
        // Deleting the folder means the next test starts without a downloaded installer or backup.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    private Task Record(UpdateClientResult result)
    {
        _states.Add(result.State);
        return Task.CompletedTask;
    }

    private static async Task TriggerAsync(string fragment = "", bool force = false)
    {
        // The fragment can carry an expected sha256 of the body; the call must report true for the
        // trigger to count.
        Assert.True(await Logic.TriggerVersionUpdateAsync(BaseUrl + "setup.bin" + fragment, force));
        // Last is the download this trigger started; awaiting it makes the state list and the file
        // final.
        await Downloader.Last;
    }

    [Fact]
    public async Task DownloadsVerifiesAndReusesAnUnchangedFile()
    {
        await TriggerAsync("#sha256=" + Convert.ToHexString(SHA256.HashData(_body)));

        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Complete], _states);
        Assert.Equal(_body, File.ReadAllBytes(_file));
        Assert.True(Logic.HasPendingVersionUpdate());

        // The second trigger has no checksum and the server still sends the same ETag, so the file
        // is reused and the GET count stays at one.
        await TriggerAsync();

        Assert.Equal(1, _gets);
        Assert.Equal(UpdateClientState.Complete, _states[^1]);
        Assert.True(File.Exists(_file));
    }

    [Fact]
    public async Task AWrongChecksumDeletesTheInstallerAndTheNextOfferDownloadsItAgain()
    {
        // A hash that cannot match the body makes verification fail.
        await TriggerAsync("#sha256=00");

        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Error], _states);
        Assert.False(File.Exists(_file));
        Assert.False(Logic.HasPendingVersionUpdate());

        await TriggerAsync("#sha256=" + Convert.ToHexString(SHA256.HashData(_body)));

        // Two GETs show the deleted installer was fetched again instead of being taken from the
        // cache.
        Assert.Equal(2, _gets);
        Assert.Equal(UpdateClientState.Complete, _states[^1]);
        Assert.Equal(_body, File.ReadAllBytes(_file));
    }

    [Fact]
    public async Task AFailedDownloadRestoresTheBackupAndReportsError()
    {
        await TriggerAsync();
        (_etag, _status) = ("\"v2\"", 500);

        // The server now answers 500 with a new ETag and writes no body, so this download fails.
        await TriggerAsync();

        Assert.Equal(UpdateClientState.Error, _states[^1]);
        // The first download's content is back in place and its backup copy is gone.
        Assert.Equal(_body, File.ReadAllBytes(_file));
        Assert.False(File.Exists(_file + "_backup"));
    }

    [Fact]
    public async Task AFailedForcedStartIsReportedAndRecordedByTheStatusProvider()
    {
        var appSettings = new AppSettings();
        var setup = new Setup(Dir);
        var sessions = new SessionCollection(setup);
        var statusProvider = new StatusProvider(new SetupLogic(setup, sessions, Settings), new LogPackageHandler(), Settings, Fake.Of<ISecureStorage>(),
            Fake.Of<ISystemInformationProvider>(), Logic, appSettings, sessions);

        // Not an executable format, so the process start fails.
        await TriggerAsync(force: true);

        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Error], _states);
        // The status provider, built with the same Logic and appSettings, recorded the failed
        // start there.
        Assert.True(appSettings.UpdateClientData.HasError);

        // Starting the update by hand fails again and returns the error, which must match the
        // recorded message.
        var (success, error) = await statusProvider.StartUpdatingAsync();

        Assert.False(success);
        Assert.False(string.IsNullOrEmpty(error.Message));
        Assert.Equal(error.Message, appSettings.UpdateClientData.ErrorMessage);
        Assert.False(appSettings.UpdateClientData.IsClientUpdating);
    }

    private static string StartServer()
    {
        // Listening on port 0 makes the system pick a free port; the probe is stopped so that
        // HttpListener can bind to that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                var response = context.Response;
                response.Headers["ETag"] = _etag;
                response.StatusCode = _status;
                // Only a GET with status 200 writes the body and is counted; other methods and
                // error statuses send headers alone.
                if (context.Request.HttpMethod == "GET" && _status == 200)
                {
                    _gets++;
                    await response.OutputStream.WriteAsync(_body);
                }
                response.Close();
            }
        });
        return url;
    }

    public class AwaitedDownloader(string path) : FileDownloader(path)
    {
        public Task Last = Task.CompletedTask;

        /// <summary>
        /// Keeps the download task instead of leaving it unobserved, so TriggerAsync can await it.
        /// </summary>
        protected override void DownloadFile(string url, string filePath, bool forceUpdate) => Last = DownloadFileAsync(url, filePath, forceUpdate);
    }

    // Interface stand-in: properties keep what is set, everything else returns defaults.
    public class Fake : DispatchProxy
    {
        private readonly Dictionary<string, object?> _values = new();

        /// <summary>
        /// Create builds a proxy of T that routes every member call through Invoke.
        /// </summary>
        public static T Of<T>() where T : class => Create<T, Fake>();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var name = method!.Name;
            // A setter stores its value under the property name without the prefix, e.g.
            // set_HasPendingVersionUpdate stores under HasPendingVersionUpdate, and a later getter
            // returns it.
            if (name.StartsWith("set_")) _values[name[4..]] = args![0];
            else if (name.StartsWith("get_") && _values.TryGetValue(name[4..], out var value)) return value;
            // Unset getters and all other methods return defaults: a new zero value for value
            // types, and null for reference types such as Task and for void.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
