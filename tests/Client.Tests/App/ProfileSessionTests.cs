/*
 * Exercises profiles, auto-login, cancelling, sign-out, suspend and entitlements by calling the
 * client's UI service and waiting on the state notifications it sends. Tests start the controller,
 * gateway and VPN driver through StartWithStandIns, sometimes edit the controller's users.json or
 * the client's own data files first, and then check the notified state together with objects of
 * _app such as Sessions, StatusProvider and SecureStorage. FreshCallAsync clears the notifications
 * gathered so far, so a StateAsync after it can't match a state sent before the call. UntilAsync
 * polls conditions that are not sent as state, such as the driver's deploy counts.
 */
namespace Client.Tests.App;

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Stubs.Controller;
using Stubs.VpnDriver;
using Xunit;

/// <summary>
/// Profiles, auto-login, sign-out, suspend and entitlements through the UI's JSON-RPC service.
/// </summary>
public class ProfileSessionTests : ClientAppTestBase
{
    /// <summary>
    /// Up counts the user as signed in only once at least one site reports connected; sites that
    /// are merely listed are not enough.
    /// </summary>
    private static bool Up(JsonElement state) =>
        state.GetProperty("connectionStatus").GetString() == "loggedIn" && state.GetProperty("sites").EnumerateArray().Any(s => s.GetProperty("state").GetString() == "connected");

    private async Task SignInAsync(string url, string user = "alice")
    {
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        // The password comes from the user name, so alice signs in with alice-password and bob
        // with bob-password.
        Assert.True(Success(await CallAsync("loginCredentials", user, $"{user}-password")));
    }

    /// <summary>
    /// Drops the states read so far, so the next match is a state sent after them.
    /// </summary>
    private Task<JsonElement> FreshCallAsync(string method, params object?[] args)
    {
        _notifications.Clear();
        return CallAsync(method, args);
    }

    /// <summary>
    /// Polls every 20 ms and fails the test after 250 tries, about five seconds; a condition that
    /// already holds returns without any wait.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 250);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A credentials file in the client's data folder lets the auto-login tests sign alice in
    /// without anyone answering the prompt.
    /// </summary>
    private void WriteCredentials() => File.WriteAllText(Path.Combine(_data, "credentials.json"), """{"username":"alice","password":"alice-password"}""");

    [Fact]
    public async Task ReadyAppliesTheStoredSettingsAndSignsInWithTheConfiguredCredentials()
    {
        WriteCredentials();
        await CallAsync("setProvidedUrl", StartWithStandIns());
        // The sign-in prompt is already there, and no state follows it, when ready asks for auto-login.
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        // The half-second pause lets the state carrying the prompt be the last one sent before
        // ready is called.
        await Task.Delay(500);
        // ready takes the stored settings as a JSON string of keys with string values; the next
        // wait checks that both reach the state as true booleans.
        await CallAsync("ready", true, """{"settings/AutoSaml":"true","settings/NoIntroMessage":"true"}""");
        await StateAsync(s => s.GetProperty("settings").GetProperty("autoSaml").GetBoolean() && s.GetProperty("settings").GetProperty("noIntroMessage").GetBoolean());

        await StateAsync(Up);
    }

    [Fact]
    public async Task ValidateUrlTellsAProfileUrlAndSetMimeUrlWithAutoLoginSignsIn()
    {
        WriteCredentials();
        var url = StartWithStandIns();
        // The bare localhost URL is refused and the started one is accepted; neither call adds a
        // profile, as the next assertion checks.
        Assert.False((await CallAsync("validateUrl", "https://localhost/?idp=local")).GetProperty("result").GetBoolean());
        Assert.True((await CallAsync("validateUrl", url)).GetProperty("result").GetBoolean());
        Assert.Empty(_app.Sessions.Profiles);
        // Another profile's sign-in prompt is left to the user.
        await CallAsync("setProvidedUrl", url.Replace("/?", "/other/?"));
        await StateAsync(s => Pending(s, "credentialsLogin") != null);

        // With auto-login set to true, setMimeUrl signs in with the stored credentials and the
        // prompt is never answered, which the wait for Up confirms.
        Assert.True(Success(await CallAsync("setMimeUrl", url, true)));
        var state = await StateAsync(Up);
        // The profile added by setMimeUrl is the second in the list, after the /other/ one, and it
        // becomes the selected profile.
        Assert.Equal(state.GetProperty("profiles")[1].GetProperty("id").GetString(), state.GetProperty("selectedProfile").GetString());
    }

    [Fact]
    public async Task ProfilesAreSwitchedRemovedAndReloaded()
    {
        var url = StartWithStandIns();
        // Putting /other/ into the path gives a second, distinct profile on the same controller.
        var other = url.Replace("/?", "/other/?");
        await CallAsync("setProvidedUrl", url);
        await CallAsync("setProvidedUrl", other);
        var ids = (await StateAsync(s => s.GetProperty("profiles").GetArrayLength() == 2)).GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("id").GetString()).ToList();
        await StateAsync(s => s.GetProperty("selectedProfile").GetString() == ids[1]);

        // Fresh calls make sure each wait below sees a state from after the call, not an earlier
        // one that already had the same selection.
        await FreshCallAsync("setProfile", ids[0]);
        await StateAsync(s => s.GetProperty("selectedProfile").GetString() == ids[0]);
        // Removing the selected profile moves the selection to the one that remains.
        Assert.True(Success(await FreshCallAsync("removeProfile", ids[0])));
        await StateAsync(s => s.GetProperty("profiles").GetArrayLength() == 1 && s.GetProperty("selectedProfile").GetString() == ids[1]);

        // A profile file changed outside the program is read again.
        var file = Path.Combine(_data, "profiles.json");
        var stored = JsonNode.Parse(File.ReadAllText(file))!;
        // Copies the remaining profile with its id replaced, so the file holds a profile the
        // client has not loaded yet; reloadWebProfiles has to pick it up.
        stored["profiles"]!.AsArray().Add(JsonNode.Parse(stored["profiles"]![0]!.ToJsonString().Replace(ids[1]!, "0123456789abcdef")));
        File.WriteAllText(file, stored.ToJsonString());
        await CallAsync("reloadWebProfiles");
        await StateAsync(s => s.GetProperty("profiles").EnumerateArray().Any(p => p.GetProperty("id").GetString() == "0123456789abcdef"));
    }

    [Fact]
    public async Task AbortProfileSelectionKeepsTheProfileWhileTheGroupIsUnavailable()
    {
        StartWithStandIns();
        // A port bound but not listening refuses connections, and no other test can take it meanwhile.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // Both profiles below point at this port, so their controller can't be reached.
        var closed = $"https://127.0.0.1:{((IPEndPoint)socket.LocalEndPoint!).Port}";
        // Both profiles of the group fail to reach their controller, so a switch to the group waits.
        JsonElement state = default;
        // Adds profile a with priority 0 and profile b with priority 1 to group g; each wait needs
        // a login error and the new profile selected, so the loop ends holding the state in which
        // b is selected.
        foreach (var (path, priority) in new[] { ("a", 0), ("b", 1) })
        {
            await FreshCallAsync("setProvidedUrl", $"{closed}/{path}/?caFingerprint=00&idp=local&group=g&priority={priority}");
            state = await StateAsync(s => s.GetProperty("loginError").ValueKind == JsonValueKind.String && s.GetProperty("profiles").GetArrayLength() > priority &&
                s.GetProperty("selectedProfile").GetString() == s.GetProperty("profiles")[priority].GetProperty("id").GetString());
        }
        // selected is b's id, the profile the abort must keep.
        var selected = state.GetProperty("selectedProfile").GetString();

        await FreshCallAsync("setProfile", state.GetProperty("profiles")[0].GetProperty("id").GetString());
        // The switch has started (not only been queued) and waits.
        await UntilAsync(() => !_app.Sessions.HasQueuedSessionSelections() && _app.StatusProvider.ProfileSelectionOngoing);
        // Aborting while the switch to a is still waiting must report the switch as done and leave
        // b selected.
        await CallAsync("abortProfileSelection");
        state = await StateAsync(s => s.GetProperty("profileSwitch").GetString() == "done");
        Assert.Equal(selected, state.GetProperty("selectedProfile").GetString());
    }

    [Fact]
    public async Task CancelAutoLoginLeavesTheSignInToTheUser()
    {
        WriteCredentials();
        var url = StartWithStandIns();
        // ready is called with auto-login and no settings, and cancelAutoLogin right after it
        // stops the stored credentials from being used.
        await CallAsync("ready", true, null);
        await CallAsync("cancelAutoLogin");
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        // The pause lets any sign-in started from the stored credentials appear before the checks
        // below.
        await Task.Delay(300);

        // Cancelling a prompt nobody answered keeps the client idle and leaves exactly one
        // credentials prompt.
        Assert.True(Success(await CallAsync("cancelLogin")));
        Assert.Equal(ConnectionStatus.Idle, _app.StatusProvider.ConnectionStatus);
        Assert.Single(_app.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>());

        // A sign-in cancelled while it is sent is dropped with what it stored: nothing is deployed.
        var login = await SendAsync("loginCredentials", "alice", "alice-password");
        // Waiting for LoggingIn makes cancelLogin land while the sign-in request is in flight, not
        // before it starts.
        await UntilAsync(() => _app.Sessions.CurrentSessionLogic!.ConnectionStatus == ConnectionStatus.LoggingIn);
        Assert.True(Success(await CallAsync("cancelLogin")));
        // The sign-in's own answer is awaited but not checked; what counts is that the driver was
        // never asked to deploy.
        await AnswerAsync(login);
        // The extra second gives any late deployment time to happen before Deploys is read.
        await Task.Delay(1000);
        Assert.Equal(0, _standIns.OfType<VpnDriverStub>().Single().Deploys);
    }

    [Fact]
    public async Task CancelLoginAtTheSecondFactorGoesBackToTheSignIn()
    {
        // bob's sign-in needs a second factor, so it stops at the onboarding prompt.
        await SignInAsync(StartWithStandIns(), "bob");
        await StateAsync(s => Pending(s, "onboardingOtpLogin") != null);

        Assert.True(Success(await FreshCallAsync("cancelLogin")));

        var login = Pending(await StateAsync(s => Pending(s, "onboardingOtpLogin") == null && Pending(s, "credentialsLogin") != null), "credentialsLogin")!.Value;
        // After the cancel, the credentials prompt is back and not processing, so another user can
        // sign in.
        Assert.False(login.GetProperty("processing").GetBoolean());
        Assert.True(Success(await CallAsync("loginCredentials", "alice", "alice-password")));
        await StateAsync(Up);
    }

    [Fact]
    public async Task LogoutSignsOutOfTheControllerAndUndeploys()
    {
        var url = StartWithStandIns();
        // One seat: the next user signs in only if logout gave it back.
        var dataFile = Path.Combine(_standIns.OfType<ControllerHarness>().Single().Dir, "users.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        data["userLimit"] = 1;
        data["inactivityTimeoutMinutes"] = 1;
        data["networkInactivityTimeoutEnabled"] = true;
        // DeepClone is needed because a JsonNode can belong to only one parent; the third user
        // gets a copy of the second user's sites.
        data["users"]![2]!["sites"] = data["users"]![1]!["sites"]!.DeepClone();
        File.WriteAllText(dataFile, data.ToJsonString());
        await SignInAsync(url);
        await StateAsync(Up);

        await FreshCallAsync("logout");
        // Alice's message of the day and gateway message go; only the sign-in is left.
        await StateAsync(s => s.GetProperty("connectionStatus").GetString() == "idle" && s.GetProperty("sites").GetArrayLength() == 0 &&
            s.GetProperty("pendingActions").GetArrayLength() == 1 && Pending(s, "credentialsLogin") != null);
        // No idle state sent after the logout may still list the Office site.
        Assert.DoesNotContain(_notifications, m => m.GetRawText().Contains("\"idle\"") && m.GetRawText().Contains("\"name\":\"Office\""));
        await UntilAsync(() => _standIns.OfType<VpnDriverStub>().Single().Undeploys > 0);
        // carol signs in only if the logout gave alice's seat back.
        Assert.True(Success(await FreshCallAsync("loginCredentials", "carol", "carol-password")));
        // Carol's states list her own site only, from the first on.
        Assert.DoesNotContain(_notifications.Append(await StateAsync(Up)), m => m.GetRawText().Contains("\"name\":\"Office\""));

        // The first logout notification is the program's own sign-out (the driver reports two idle minutes).
        _standIns.OfType<VpnDriverStub>().Single().SendNetworkIdleStatus(120);
        // Two idle minutes exceed the one-minute timeout set in the data file, so the client signs
        // out by itself; its logout notification carries the message checked below.
        var logout = await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "logout");
        Assert.Equal("You were signed out after a period of inactivity.", logout.GetProperty("params").GetProperty("error").GetString());
    }

    [Fact]
    public async Task TheCheckedCaIsKeptSoTheStoredNextCaTakesOverWhenTheControllerChangedIt()
    {
        var url = StartWithStandIns();
        await SignInAsync(url);
        await StateAsync(Up);
        // The next CA is stored under nextCa/localhost after sign-in, and the test waits for it
        // before it changes the controller.
        await UntilAsync(() => _app.SecureStorage.Get("nextCa/localhost") != null);
        // The controller now presents its next CA on the same address; the next sign-in connects anew.
        var controller = _standIns.OfType<ControllerHarness>().Single();
        // The old controller is disposed so that the new one can take the same port; serveNextCa
        // makes it present its next CA.
        controller.Stub.Dispose();
        controller.Stub = ControllerStub.Start(Path.Combine(controller.Dir, "users.json"), controller.StateDir, new Uri(url).Port, serveNextCa: true);
        await FreshCallAsync("logout");
        await StateAsync(s => Pending(s, "credentialsLogin") != null);

        Assert.True(Success(await CallAsync("loginCredentials", "alice", "alice-password")));
        await StateAsync(Up);
        // profiles.json holding the new controller's fingerprint shows that the stored next CA was
        // accepted and kept for the profile.
        Assert.Contains(controller.Stub.CaFingerprint, File.ReadAllText(Path.Combine(_data, "profiles.json")));
    }

    [Fact]
    public async Task SuspendTakesTheSitesDownUntilResume()
    {
        await SignInAsync(StartWithStandIns());
        await StateAsync(Up);

        await FreshCallAsync("suspend");
        // Suspend empties the site list and has the driver undeploy; resume must bring back a
        // connected site.
        await StateAsync(s => s.GetProperty("suspended").GetBoolean() && s.GetProperty("sites").GetArrayLength() == 0);
        await UntilAsync(() => _standIns.OfType<VpnDriverStub>().Single().Undeploys > 0);
        await FreshCallAsync("resume");
        await StateAsync(s => !s.GetProperty("suspended").GetBoolean() && Up(s));
    }

    [Fact]
    public async Task GetEntitlementsReturnsTheSignedInUsersEntitlements()
    {
        await SignInAsync(StartWithStandIns());
        await StateAsync(Up);

        // Assert.Single fails unless alice has exactly one site with entitlements.
        var site = Assert.Single((await CallAsync("getEntitlements")).GetProperty("result").EnumerateArray());
        Assert.Equal("Office", site.GetProperty("siteName").GetString());
        Assert.Equal("Intranet", site.GetProperty("entitlements")[0].GetProperty("name").GetString());
    }
}
