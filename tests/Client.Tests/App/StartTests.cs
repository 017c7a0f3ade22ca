namespace Client.Tests.App;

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
/// The program as Main builds it (ClientApp), driven by newline-delimited JSON-RPC as a UI sends it.
/// </summary>
public class StartTests : IAsyncDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("start-").FullName;
    private readonly List<JsonElement> _notifications = new();
    private ClientApp _app = null!;
    private StreamReader _reader = null!;
    private StreamWriter _writer = null!;
    private int _id;

    private readonly CancellationTokenSource _stop = new();
    private readonly List<IDisposable> _standIns = new();

    private void Start(bool isWeb = false, string vpnDriverEndpoint = "127.0.0.1:47100")
    {
        _app = new ClientApp(_data, new AppSettings { ClientType = isWeb ? ClientType.Web : ClientType.Desktop, VpnDriverEndpoint = vpnDriverEndpoint },
            new NullVersionUpdateLogic());
        var (ui, program) = FullDuplexStream.CreatePair();
        _app.Serve(program, program, isWeb);
        _reader = new StreamReader(ui);
        _writer = new StreamWriter(ui) { AutoFlush = true };
    }

    /// <summary>
    /// The stand-ins as stubs/Program.cs starts them (controller with stubs/data/users.json), and
    /// the program with Main's processing loop; returns the profile URL.
    /// </summary>
    private string StartWithStandIns()
    {
        var controller = new ControllerHarness(Path.Combine(_data, "controller"));
        var dataFile = Path.Combine(controller.Dir, "users.json");
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/data/users.json")))!;
        // Each site's gateway sends a message at login: its control-channel login went through.
        foreach (var site in data["users"]!.AsArray().SelectMany(user => user!["sites"]!.AsArray()))
        {
            site!["remedy"] = "display-message";
        }
        File.WriteAllText(dataFile, data.ToJsonString());
        var driver = VpnDriverStub.Start(0);
        driver.GatewayRelay = new GatewayRelay(driver, controller.Stub.TokenPublicKeyPem, () => JsonNode.Parse(File.ReadAllText(dataFile)));
        _standIns.AddRange([driver, controller]);
        Start(vpnDriverEndpoint: $"127.0.0.1:{driver.Port}");
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                await _app.SessionCollectionLogic.ProcessAsync(Time.Now);
                await Task.Delay(20);
            }
        });
        return $"{controller.Stub.BaseUrl}?caFingerprint={controller.Stub.CaFingerprint}&idp=local";
    }

    private async Task<JsonElement> CallAsync(string method, params object?[] args)
    {
        var id = ++_id;
        await _writer.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args }));
        return await NextAsync(m => m.TryGetProperty("id", out var i) && i.GetInt32() == id);
    }

    /// <summary>
    /// The first message read (or already read) that matches; notifications are kept.
    /// </summary>
    private async Task<JsonElement> NextAsync(Func<JsonElement, bool> match)
    {
        foreach (var seen in _notifications.Where(match))
        {
            _notifications.Remove(seen);
            return seen;
        }
        while (true)
        {
            var message = JsonDocument.Parse((await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!).RootElement;
            if (match(message))
            {
                return message;
            }
            _notifications.Add(message);
        }
    }

    private async Task<JsonElement> StateAsync(Func<JsonElement, bool> match) =>
        (await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "currentState" && match(m.GetProperty("params")))).GetProperty("params");

    [Fact]
    public async Task ReadySendsTheCurrentState()
    {
        Start();
        await CallAsync("ready", false, null);

        var state = await StateAsync(_ => true);
        Assert.Equal("idle", state.GetProperty("connectionStatus").GetString());
        Assert.Equal(0, state.GetProperty("pendingActions").GetArrayLength());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task QuitIsRefusedOnWebAndEndsTheProgramOtherwise(bool isWeb)
    {
        Start(isWeb);
        var answer = await CallAsync("quit");

        if (isWeb)
        {
            Assert.Equal(-10, answer.GetProperty("error").GetProperty("code").GetInt32());
            Assert.False(_app.Shutdown.IsCompleted);
        }
        else
        {
            await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "shutdown");
            await _app.Shutdown.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task SettingsAreKeptAndShowInTheNextState()
    {
        Start();
        await CallAsync("setAutoStart", true);
        await CallAsync("setPinCaching", true);
        await CallAsync("setLocale", "de-DE");

        var state = await StateAsync(s => s.GetProperty("settings").GetProperty("locale").GetString() == "de-DE");
        Assert.True(state.GetProperty("settings").GetProperty("autoStart").GetBoolean());
        Assert.True(state.GetProperty("settings").GetProperty("pinCaching").GetBoolean());
        // A restart on the same data folder finds them.
        Assert.True(new ClientApp(_data, new AppSettings(), new NullVersionUpdateLogic()).AppSettings.AutoStart);
    }

    [Theory]
    [InlineData("alice", null, "Office")]
    [InlineData("bob", "654321", "Lab")]
    public async Task AProfileUrlAndCredentialsSignInWithTheSitesUp(string user, string? otp, string site)
    {
        await CallAsync("setProvidedUrl", StartWithStandIns());
        await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "credentialsLogin"));

        Assert.True((await CallAsync("loginCredentials", user, $"{user}-password")).GetProperty("result").GetProperty("success").GetBoolean());
        if (otp != null)
        {
            // The on-boarding OTP the controller asks for is answered with loginMfaCode.
            await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "onboardingOtpLogin"));
            Assert.True((await CallAsync("loginMfaCode", otp)).GetProperty("result").GetProperty("success").GetBoolean());
        }

        var state = await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("message").GetString() == $"{site}: display-message"));
        Assert.Equal("loggedIn", state.GetProperty("connectionStatus").GetString());
        var shown = Assert.Single(state.GetProperty("sites").EnumerateArray());
        Assert.Equal((site, "connected"), (shown.GetProperty("name").GetString(), shown.GetProperty("state").GetString()));
        Assert.DoesNotContain(state.GetProperty("pendingActions").EnumerateArray(), a => a.GetProperty("type").GetString() == "onboardingOtpLogin");
    }

    [Fact]
    public async Task AWrongPasswordShowsTheLoginErrorUntilRemoved()
    {
        await CallAsync("setProvidedUrl", StartWithStandIns());
        await StateAsync(s => s.GetProperty("pendingActions").GetArrayLength() > 0);

        var result = (await CallAsync("loginCredentials", "alice", "wrong")).GetProperty("result");
        Assert.False(result.GetProperty("success").GetBoolean());
        var error = (await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.String)).GetProperty("loginError").GetString();
        Assert.Equal(result.GetProperty("error").GetString(), error);

        await CallAsync("removeLoginError");
        await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task AnAnswerToAnUnknownActionIsAnErrorResult()
    {
        Start();
        var result = (await CallAsync("respondMessage", "no-such-id")).GetProperty("result");

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("no-such-id", result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SaveLogsZipsTheLogFolder()
    {
        Start();
        await File.WriteAllTextAsync(Path.Combine(_data, "logs", "client.log"), "a log line");
        var path = (await CallAsync("saveLogs")).GetProperty("result").GetString()!;

        using var zip = ZipFile.OpenRead(path);
        Assert.Equal("a log line", await new StreamReader(zip.GetEntry("client.log")!.Open()).ReadToEndAsync());
        Assert.NotNull(zip.GetEntry("shortcuts.json"));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_standIns.Count > 0)
        {
            await _app.SessionCollectionLogic.DisposeAsync();
        }
        _standIns.ForEach(standIn => standIn.Dispose());
        Directory.Delete(_data, true);
    }
}
