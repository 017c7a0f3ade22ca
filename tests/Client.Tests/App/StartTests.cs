namespace Client.Tests.App;

using System.IO.Compression;
using System.Text.Json;
using Nerdbank.Streams;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Client.Tests.Session;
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

    private void Start(bool isWeb = false)
    {
        _app = new ClientApp(_data, new AppSettings { ClientType = isWeb ? ClientType.Web : ClientType.Desktop }, new NullVersionUpdateLogic());
        var (ui, program) = FullDuplexStream.CreatePair();
        _app.Serve(program, program, isWeb);
        _reader = new StreamReader(ui);
        _writer = new StreamWriter(ui) { AutoFlush = true };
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

    [Fact]
    public async Task RemoveLoginErrorClearsTheSignInError()
    {
        Start();
        var session = new FakeSessionLogic(new Profile()) { LoginErrorMessage = new("Sign in failed.") };
        _app.Sessions.CurrentSessionLogic = session;
        await CallAsync("ready", false, null);
        Assert.Equal("Sign in failed.", (await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.String)).GetProperty("loginError").GetString());

        await CallAsync("removeLoginError");

        await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.Null);
        Assert.Null(session.LoginErrorMessage);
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

    public ValueTask DisposeAsync()
    {
        Directory.Delete(_data, true);
        return ValueTask.CompletedTask;
    }
}
