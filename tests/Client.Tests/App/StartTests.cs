/*
 * Exercises the client app's start-up and the JSON-RPC methods its UI calls, through the
 * ClientAppTestBase helpers. Start or StartWithStandIns brings the app up, CallAsync sends a
 * method and returns its answer, and StateAsync and NextAsync wait for a pushed state or
 * notification that matches a predicate. The tests cover the ready handshake, quitting, web
 * storage, settings that persist, credential and OTP sign-in to sites, the login error, unknown
 * action ids and the log archive. Some tests restart the app on the same data folder to check what
 * survives.
 */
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
/// The start and the UI's JSON-RPC service.
/// </summary>
public class StartTests : ClientAppTestBase
{
    [Fact]
    public async Task ReadySendsTheCurrentState()
    {
        Start();
        await CallAsync("ready", false, null);

        // A predicate that accepts anything takes the first state pushed after ready.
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

        // On web the answer is an error object and the shutdown task must still be pending;
        // otherwise a shutdown notification comes first and then Shutdown completes.
        if (isWeb)
        {
            Assert.Equal(-10, answer.GetProperty("error").GetProperty("code").GetInt32());
            Assert.False(_app.Shutdown.IsCompleted);
        }
        else
        {
            await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "shutdown");
            // WaitAsync throws a TimeoutException after ten seconds, which fails the test if the
            // app never ends.
            await _app.Shutdown.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task AWebUiGetsTheStorageOnEachChangeAndReadyRestoresIt()
    {
        Start(isWeb: true);
        await CallAsync("setAutoSaml", true);
        // A web UI receives its settings as a storedSettings notification; the test keeps its blob
        // for the restart.
        var blob = (await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "storedSettings")).GetProperty("params").GetProperty("blob").GetString();

        // With storage.json deleted, the restarted app can only get autoSaml back from the blob
        // passed to ready.
        File.Delete(Path.Combine(_data, "storage.json"));
        Start(isWeb: true);
        await CallAsync("ready", false, blob);
        Assert.True((await StateAsync(_ => true)).GetProperty("settings").GetProperty("autoSaml").GetBoolean());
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
        // An unknown locale is ignored.
        await CallAsync("setLocale", "fr_FR");
        // Clearing the collected notifications keeps the following StateAsync from matching a
        // state pushed before the invalid locale was sent.
        _notifications.Clear();
        await CallAsync("setLocale", "xx-not-a-locale");
        // fr_FR with an underscore was accepted and shows as fr-FR, and the invalid name that
        // followed left it unchanged.
        Assert.Equal("fr-FR", (await StateAsync(_ => true)).GetProperty("settings").GetProperty("locale").GetString());
        // state is the element captured before the locale changes, so this checks pin caching in
        // that earlier snapshot.
        Assert.True(state.GetProperty("settings").GetProperty("pinCaching").GetBoolean());
        // A restart on the same data folder finds them.
        Assert.True(new ClientApp(_data, new AppSettings(), new NullVersionUpdateLogic()).AppSettings.AutoStart);
    }

    [Theory]
    [InlineData("alice", null, "Office")]
    [InlineData("bob", "654321", "Lab")]
    public async Task AProfileUrlAndCredentialsSignInWithTheSitesUp(string user, string? otp, string site)
    {
        // Set before the start so that the gateway's claims can be checked for this address at the
        // end.
        _sourceAddress = "127.0.0.2";
        await CallAsync("setProvidedUrl", StartWithStandIns());
        await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "credentialsLogin"));

        // Each user's password is derived from the name, e.g. alice signs in with alice-password.
        Assert.True((await CallAsync("loginCredentials", user, $"{user}-password")).GetProperty("result").GetProperty("success").GetBoolean());
        if (otp != null)
        {
            // The on-boarding OTP the controller asks for is answered with loginMfaCode; a wrong
            // RADIUS answer is shown and a new challenge asked for, which the right code answers.
            var prompt = Pending(await StateAsync(s => Pending(s, "onboardingOtpLogin") != null), "onboardingOtpLogin")!.Value;
            Assert.Equal("radiusChallenge", prompt.GetProperty("seed").GetProperty("kind").GetString());
            Assert.False(Success(await CallAsync("loginMfaCode", "111111")));
            // The error text appears on the same pending OTP action, which stays open for another
            // attempt.
            await StateAsync(s => Pending(s, "onboardingOtpLogin")?.GetProperty("error").GetString() == "The one-time password is not valid.");
            Assert.True((await CallAsync("loginMfaCode", otp)).GetProperty("result").GetProperty("success").GetBoolean());
        }

        // Waiting for the site's display message makes sure the site connection has finished
        // before status and sites are checked.
        var state = await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("message").GetString() == $"{site}: display-message"));
        Assert.Equal("loggedIn", state.GetProperty("connectionStatus").GetString());
        // Assert.Single fails unless exactly one site is listed, and returns that site.
        var shown = Assert.Single(state.GetProperty("sites").EnumerateArray());
        Assert.Equal((site, "connected"), (shown.GetProperty("name").GetString(), shown.GetProperty("state").GetString()));
        Assert.DoesNotContain(state.GetProperty("pendingActions").EnumerateArray(), a => a.GetProperty("type").GetString() == "onboardingOtpLogin");
        // The controller saw the sign-in come from the source address.
        Assert.Equal("127.0.0.2", (string?)((GatewayRelay)_standIns.OfType<VpnDriverStub>().Single().GatewayRelay!)[site].Claims!["clientIp"]);
    }

    [Fact]
    public async Task AWrongPasswordShowsTheLoginErrorUntilRemoved()
    {
        await CallAsync("setProvidedUrl", StartWithStandIns());
        await StateAsync(s => s.GetProperty("pendingActions").GetArrayLength() > 0);

        var result = (await CallAsync("loginCredentials", "alice", "wrong")).GetProperty("result");
        Assert.False(result.GetProperty("success").GetBoolean());
        // The error pushed in the state must equal the error returned by the call itself.
        var error = (await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.String)).GetProperty("loginError").GetString();
        Assert.Equal(result.GetProperty("error").GetString(), error);

        await CallAsync("removeLoginError");
        // After removal the property stays in the state but turns into JSON null.
        await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task AnAnswerToAnUnknownActionIsAnErrorResult()
    {
        Start();
        var result = (await CallAsync("respondMessage", "no-such-id")).GetProperty("result");

        Assert.False(result.GetProperty("success").GetBoolean());
        // The error text names the unknown id it was given.
        Assert.Contains("no-such-id", result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SaveLogsZipsTheLogFolder()
    {
        Start();
        // WriteAllTextAsync needs the logs folder to exist, so this relies on Start having created
        // it under the data folder.
        await File.WriteAllTextAsync(Path.Combine(_data, "logs", "client.log"), "a log line");
        var path = (await CallAsync("saveLogs")).GetProperty("result").GetString()!;

        using var zip = ZipFile.OpenRead(path);
        Assert.Equal("a log line", await new StreamReader(zip.GetEntry("client.log")!.Open()).ReadToEndAsync());
        // The archive holds shortcuts.json as well as the log files.
        Assert.NotNull(zip.GetEntry("shortcuts.json"));
    }
}
