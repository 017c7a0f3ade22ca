namespace Client.Tests.App;

using System.Net;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nerdbank.Streams;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Client.Logic.Components.AutoUpdate;
using Client.Tests.Controller;
using Stubs.Gateway;
using Stubs.VpnDriver;
using Xunit;

/// <summary>
/// The program as Main builds it (ClientApp), driven by newline-delimited JSON-RPC as a UI sends it,
/// with the stand-ins hosted in the test when asked.
/// </summary>
public abstract class ClientAppTestBase : IAsyncDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance. It is the app's data folder and also holds
    /// the controller's folder. DisposeAsync deletes it recursively.
    /// </summary>
    protected readonly string _data = Directory.CreateTempSubdirectory("start-").FullName;
    /// <summary>
    /// Messages read while waiting for something else. Only NextAsync reads and writes this list,
    /// and it does so without locking.
    /// </summary>
    protected readonly List<JsonElement> _notifications = new();
    protected ClientApp _app = null!;
    protected StreamReader _reader = null!;
    protected StreamWriter _writer = null!;
    /// <summary>
    /// The last request id. SendAsync and CallAsync pre-increment it, so the first request gets id
    /// 1.
    /// </summary>
    protected int _id;

    /// <summary>
    /// Cancelled in DisposeAsync to end the background processing loop.
    /// </summary>
    protected readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The last exception from a processing pass. It is shown in NextAsync's timeout message.
    /// </summary>
    protected Exception? _processingError;
    /// <summary>
    /// Disposed in DisposeAsync. StartWithStandIns adds the driver and the controller here, and
    /// Gateway looks up the driver here.
    /// </summary>
    protected readonly List<IDisposable> _standIns = new();
    /// <summary>
    /// Handed to ClientApp in Start, so it must be replaced before Start to take effect.
    /// </summary>
    protected IVersionUpdateLogic _versionUpdateLogic = new NullVersionUpdateLogic();
    /// <summary>
    /// Passed as AppSettings.SourceAddress, so it must be set before Start.
    /// </summary>
    protected string? _sourceAddress;

    /// <summary>
    /// The endpoint argument is only a default; StartWithStandIns passes the driver's actual port.
    /// </summary>
    protected void Start(bool isWeb = false, string vpnDriverEndpoint = "127.0.0.1:47100")
    {
        _app = new ClientApp(_data, new AppSettings { ClientType = isWeb ? ClientType.Web : ClientType.Desktop, VpnDriverEndpoint = vpnDriverEndpoint, SourceAddress = _sourceAddress },
            _versionUpdateLogic);
        // The ui end is read and written by the test. The program end is given to the app as both
        // its input and its output.
        var (ui, program) = FullDuplexStream.CreatePair();
        _app.Serve(program, program, isWeb);
        _reader = new StreamReader(ui);
        // AutoFlush pushes each written line at once, so the app sees a request without an
        // explicit flush.
        _writer = new StreamWriter(ui) { AutoFlush = true };
    }

    /// <summary>
    /// The stand-ins as stubs/Program.cs starts them (controller with stubs/data/users.json), and
    /// the program with Main's processing loop; returns the profile URL. remedy is the one each
    /// site's gateway raises (display-message when null).
    /// </summary>
    protected string StartWithStandIns(JsonNode? remedy = null)
    {
        var controller = new ControllerHarness(Path.Combine(_data, "controller"));
        var dataFile = Path.Combine(controller.Dir, "users.json");
        // AppContext.BaseDirectory is the test output folder, and the path climbs five levels from
        // it to reach stubs/data.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/data/users.json")))!;
        // Each site's gateway sends a message at login: its control-channel login went through.
        foreach (var site in data["users"]!.AsArray().SelectMany(user => user!["sites"]!.AsArray()))
        {
            // Every site of every user gets the same remedy; a null remedy becomes the string
            // display-message.
            site!["remedy"] = remedy?.DeepClone() ?? "display-message";
        }
        // The patched copy goes into the controller's folder, and the relay below reads that copy.
        File.WriteAllText(dataFile, data.ToJsonString());
        var driver = VpnDriverStub.Start(0);
        // The delegate re-reads and parses the file every time it is invoked, so edits made to the
        // file later are seen.
        driver.GatewayRelay = new GatewayRelay(driver, controller.Stub.TokenPublicKeyPem, () => JsonNode.Parse(File.ReadAllText(dataFile)));
        // The driver is added first, so it is disposed before the controller.
        _standIns.AddRange([driver, controller]);
        // Start(0) made the driver pick a free port, which is read back from driver.Port.
        Start(vpnDriverEndpoint: $"127.0.0.1:{driver.Port}");
        // Runs in the background until _stop is cancelled, one pass followed by a 20 ms pause.
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await _app.SessionCollectionLogic.ProcessAsync(Time.Now);
                }
                catch (Exception e)
                {
                    // Main logs a failed pass and goes on.
                    _processingError = e;
                }
                await Task.Delay(20);
            }
        });
        // For example, BaseUrl plus "?caFingerprint=<controller CA fingerprint>&idp=local".
        return $"{controller.Stub.BaseUrl}?caFingerprint={controller.Stub.CaFingerprint}&idp=local";
    }

    /// <summary>
    /// The relay's control channel for the site named Office. It throws unless exactly one
    /// VpnDriverStub was registered and its relay is a GatewayRelay.
    /// </summary>
    protected GatewayControlChannel Gateway => ((GatewayRelay)_standIns.OfType<VpnDriverStub>().Single().GatewayRelay!)["Office"];

    /// <summary>
    /// Returns the first pending action of the given type, or null when none matches. The state
    /// must have a pendingActions array.
    /// </summary>
    protected static JsonElement? Pending(JsonElement state, string type) =>
        state.GetProperty("pendingActions").EnumerateArray().Where(a => a.GetProperty("type").GetString() == type).Select(a => (JsonElement?)a).FirstOrDefault();

    /// <summary>
    /// Reads result.success. GetProperty throws when the answer carries an error instead of a
    /// result.
    /// </summary>
    protected static bool Success(JsonElement answer) => answer.GetProperty("result").GetProperty("success").GetBoolean();

    // Sends a request whose answer is read later (AnswerAsync).
    protected async Task<int> SendAsync(string method, params object?[] args)
    {
        var id = ++_id;
        await _writer.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args }));
        return id;
    }

    /// <summary>
    /// Matches on id, so it also finds an answer that was buffered while waiting for another
    /// message.
    /// </summary>
    protected Task<JsonElement> AnswerAsync(int id) => NextAsync(m => m.TryGetProperty("id", out var i) && i.GetInt32() == id);

    // The browser: the SAML link's sign-in page posts alice's credentials; setMimeUrl gets the answer it redirects to.
    protected async Task BrowserSignInAsync()
    {
        // Waits for the samlLink notification from the app and takes its url parameter.
        var link = (await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "samlLink")).GetProperty("params").GetProperty("url").GetString()!;
        // Redirects are not followed, so the Location header stays readable. Any server
        // certificate is accepted.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Contains("/saml/login", await browser.GetStringAsync(link));
        // The relative Uri keeps the link's scheme, host and port and replaces its path with
        // /saml/login.
        var reply = await browser.PostAsync(new Uri(new Uri(link), "/saml/login"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "alice", ["password"] = "alice-password" }));
        Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
        // The redirect target goes back to the app through setMimeUrl, which must report success.
        Assert.True(Success(await CallAsync("setMimeUrl", reply.Headers.Location!.ToString(), false)));
    }

    /// <summary>
    /// Like SendAsync followed by AnswerAsync; messages that arrive before the answer stay
    /// buffered.
    /// </summary>
    protected async Task<JsonElement> CallAsync(string method, params object?[] args)
    {
        var id = ++_id;
        await _writer.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args }));
        return await NextAsync(m => m.TryGetProperty("id", out var i) && i.GetInt32() == id);
    }

    /// <summary>
    /// The first message read (or already read) that matches; notifications are kept.
    /// </summary>
    protected async Task<JsonElement> NextAsync(Func<JsonElement, bool> match)
    {
        // Buffered messages are searched oldest first. The method returns right after the Remove,
        // so the enumeration never continues over the changed list.
        foreach (var seen in _notifications.Where(match))
        {
            _notifications.Remove(seen);
            return seen;
        }
        while (true)
        {
            // Each read waits at most 20 seconds. A timeout or a failed read becomes a
            // TimeoutException that shows the last failed processing pass.
            var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).ContinueWith(read => read.IsFaulted
                ? throw new TimeoutException($"No message; last failed pass: {_processingError}") : read.Result);
            // When the app closes its end, ReadLineAsync yields null and Parse throws.
            var message = JsonDocument.Parse(line!).RootElement;
            if (match(message))
            {
                return message;
            }
            // Unmatched messages are kept in arrival order for later calls.
            _notifications.Add(message);
        }
    }

    /// <summary>
    /// Returns the params of the first currentState notification that satisfies match; earlier
    /// states that do not match stay buffered.
    /// </summary>
    protected async Task<JsonElement> StateAsync(Func<JsonElement, bool> match) =>
        (await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "currentState" && match(m.GetProperty("params")))).GetProperty("params");

    public virtual async ValueTask DisposeAsync()
    {
        // Cancelling first stops the processing loop before the objects it uses are disposed.
        _stop.Cancel();
        if (_standIns.Count > 0)
        {
            await _app.SessionCollectionLogic.DisposeAsync();
        }
        _standIns.ForEach(standIn => standIn.Dispose());
        // The delete is recursive, so it also removes the controller's state and the copied
        // users.json.
        Directory.Delete(_data, true);
    }
}
