/*
 * Checks the prompts the client raises besides remedies and renewals: the message of the day and
 * display message, the portal banner, apps, pushed profile settings, fallback profiles and client
 * updates. Each is answered through the UI service, and the test then waits for the state to
 * change. SignInAsync can edit the controller's users.json before alice signs in, so a test can
 * add apps or profile settings that the controller then hands out. OkAsync clears the
 * notifications gathered so far before each call, so the StateAsync that follows sees only states
 * sent after the answer. RespondClientUpdateStartsTheUpdate sets StartingUpdateLogic before Start;
 * it records each start and returns a fixed result.
 */
namespace Client.Tests.App;

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Xunit;

/// <summary>
/// Prompts other than remedies and renewals, answered through EmpowerRpcService.
/// </summary>
public class PromptTests : ClientAppTestBase
{
    private static IEnumerable<JsonElement> Actions(JsonElement state, string type) =>
        state.GetProperty("pendingActions").EnumerateArray().Where(a => a.GetProperty("type").GetString() == type);

    /// <summary>
    /// Has builds a state predicate: with pending true it matches when an action of type is listed,
    /// and with false when none is.
    /// </summary>
    private static Func<JsonElement, bool> Has(string type, bool pending = true) => s => Actions(s, type).Any() == pending;

    private async Task SignInAsync(Action<JsonNode>? editData = null)
    {
        var url = StartWithStandIns();
        var dataFile = Path.Combine(_standIns.OfType<ControllerHarness>().Single().Dir, "users.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        // editData changes the parsed document in place; with null the file is written back with
        // the same content.
        editData?.Invoke(data);
        File.WriteAllText(dataFile, data.ToJsonString());
        await CallAsync("setProvidedUrl", url);
        await StateAsync(Has("credentialsLogin"));
        Assert.True(await OkAsync("loginCredentials", "alice", "alice-password"));
    }

    /// <summary>
    /// Answers through the service; states seen before no longer match.
    /// </summary>
    private async Task<bool> OkAsync(string method, params object?[] args)
    {
        _notifications.Clear();
        // Returns the success flag the service puts under result.
        return (await CallAsync(method, args)).GetProperty("result").GetProperty("success").GetBoolean();
    }

    [Fact]
    public async Task TheMotdIsShownActivatedAndDismissedBackDropsAnActionAndTheBannerIsKept()
    {
        await SignInAsync();
        var state = await StateAsync(s => Has("messageOfTheDay")(s) && Has("displayMessage")(s));
        var motd = Actions(state, "messageOfTheDay").Single();
        Assert.Equal("Welcome to the stand-in controller.", motd.GetProperty("message").GetString());
        var id = motd.GetProperty("id").GetString();

        // Activating and deactivating only toggle the action's active flag; respondMotd is what
        // removes it.
        Assert.True(await OkAsync("activateUserAction", id));
        await StateAsync(s => Actions(s, "messageOfTheDay").Any(a => a.GetProperty("active").GetBoolean()));
        Assert.True(await OkAsync("deactivateUserAction", id));
        await StateAsync(s => Actions(s, "messageOfTheDay").Any(a => !a.GetProperty("active").GetBoolean()));
        Assert.True(await OkAsync("respondMotd", id));
        await StateAsync(Has("messageOfTheDay", false));

        // The display message's id comes from the earlier state, and going back on it removes the
        // message.
        Assert.True(await OkAsync("triggerUserActionBack", Actions(state, "displayMessage").Single().GetProperty("id").GetString()));
        await StateAsync(Has("displayMessage", false));

        // portalBannerShown's answer is not checked; the state's flag shows that the client kept
        // it.
        await CallAsync("portalBannerShown");
        await StateAsync(s => s.GetProperty("portalBannerShown").GetBoolean());
    }

    [Fact]
    public async Task TheWebUisApprovalAndSystemInformationShowInTheNextState()
    {
        // Start with isWeb runs the web UI variant; the browser host passed last to
        // systemInformation is what the wait below looks for in the settings.
        Start(isWeb: true);
        await CallAsync("verifyUserApproval");
        await CallAsync("systemInformation", "de-DE", "linux", "device-1", new { name = "firefox", version = "140" }, "portal.localhost");

        var settings = (await StateAsync(s => s.GetProperty("settings").GetProperty("browserHost").GetString() == "portal.localhost")).GetProperty("settings");
        Assert.True(settings.GetProperty("userApprovalVerified").GetBoolean());
    }

    [Fact]
    public async Task TheGatewaysAppsAreOpenedUnsupportedOrCancelled()
    {
        // Gives alice's first site three apps: wiki and mail with URLs, and desktop without one.
        await SignInAsync(data => data["users"]![0]!["sites"]![0]!["apps"] = new JsonObject
        {
            ["wiki"] = new JsonObject { ["name"] = "Wiki", ["url"] = "https://wiki.localhost/" },
            ["desktop"] = new JsonObject { ["name"] = "Desktop" },
            ["mail"] = new JsonObject { ["name"] = "Mail", ["url"] = "https://mail.localhost/" },
        });
        await StateAsync(s => Actions(s, "app").Count() == 3);

        // An app with a URL is opened through a weblink notification carrying that URL.
        Assert.True(await OkAsync("appTriggered", "wiki"));
        var link = await NextAsync(m => m.TryGetProperty("method", out var n) && n.GetString() == "weblink");
        Assert.Equal("https://wiki.localhost/", link.GetProperty("params").GetProperty("url").GetString());

        // desktop has no URL, so triggering it raises an unsupportedShortcut prompt instead.
        Assert.True(await OkAsync("appTriggered", "desktop"));
        await StateAsync(Has("unsupportedShortcut"));
        Assert.True(await OkAsync("respondUnsupportedShortcut", "desktop-unsupported"));
        await StateAsync(Has("unsupportedShortcut", false));

        // appCancelled leaves no app prompt at all.
        Assert.True(await OkAsync("appCancelled"));
        await StateAsync(Has("app", false));
    }

    [Fact]
    public async Task APushedProfileConfigurationIsAppliedWhenTheUserAccepts()
    {
        // The controller's profileSettings list one more profile URL; the client asks before
        // adding it, so until the answer there is only one profile.
        await SignInAsync(data => data["profileSettings"] = new JsonObject { ["profiles"] = new JsonArray("https://localhost:47999/other?caFingerprint=ab&idp=local") });
        var state = await StateAsync(Has("profileConfigurationUpdate"));
        Assert.Single(state.GetProperty("profiles").EnumerateArray());

        Assert.True(await OkAsync("respondProfileConfigurationUpdate", "profile-configuration-update"));
        await StateAsync(s => s.GetProperty("profiles").GetArrayLength() == 2 && Has("profileConfigurationUpdate", false)(s));
    }

    [Fact]
    public async Task OnAFallbackProfileTheUserCanReconnectToThePreferredOne()
    {
        // This profile is in group g with priority 1 and weight 0; the preferred one below is in
        // the same group on a port that refuses connections.
        var fallback = StartWithStandIns() + "&group=g&priority=1&weight=0";
        // A port bound but not listening refuses connections, and no other test can take it meanwhile.
        using var closed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        closed.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var preferred = $"https://127.0.0.1:{((IPEndPoint)closed.LocalEndPoint!).Port}/?caFingerprint=ab&idp=local&group=g";
        await CallAsync("setProvidedUrl", fallback);
        var fallbackId = (await StateAsync(s => s.GetProperty("selectedProfile").ValueKind == JsonValueKind.String)).GetProperty("selectedProfile").GetString();
        // The preferred profile's controller is unreachable: the group falls back.
        await CallAsync("setProvidedUrl", preferred);
        // The wait needs both profiles and a login error; the profile selected at that point is
        // the preferred one.
        var preferredId = (await StateAsync(s => s.GetProperty("profiles").GetArrayLength() == 2 && s.GetProperty("loginError").ValueKind == JsonValueKind.String)).GetProperty("selectedProfile").GetString();
        // Switching to the fallback by hand raises the reconnectFallbackProfile prompt, and
        // accepting it selects the preferred profile again.
        await CallAsync("setProfile", fallbackId);
        await StateAsync(s => s.GetProperty("selectedProfile").GetString() == fallbackId && Has("reconnectFallbackProfile")(s));

        Assert.True(await OkAsync("respondReconnectFallbackProfile", "reconnect-fallback-profile"));
        await StateAsync(s => s.GetProperty("selectedProfile").GetString() == preferredId);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RespondClientUpdateStartsTheUpdate(bool starts)
    {
        // The update logic is set before Start so the app is built with it.
        var updates = new StartingUpdateLogic(starts);
        _versionUpdateLogic = updates;
        Start();

        var result = (await CallAsync("respondClientUpdate")).GetProperty("result");
        // The update is started exactly once whatever the outcome, and the call's success follows
        // starts.
        Assert.Equal(1, updates.Starts);
        Assert.Equal(starts, result.GetProperty("success").GetBoolean());
        var update = (await StateAsync(s => s.GetProperty("update").GetProperty("isClientUpdating").GetBoolean() == starts)).GetProperty("update");
        // A failed start shows as hasError in the update state.
        Assert.Equal(!starts, update.GetProperty("hasError").GetBoolean());
    }

    /// <summary>
    /// Update logic written for this test: it always reports a pending update, ignores
    /// subscriptions and version triggers, and counts the starts.
    /// </summary>
    private class StartingUpdateLogic(bool starts) : IVersionUpdateLogic
    {
        public int Starts;
        public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync { add { } remove { } }
        public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate) => Task.FromResult(false);
        public bool HasPendingVersionUpdate() => true;

        public Task<(bool success, ErrorMessage? error)> StartUpdatingAsync()
        {
            Starts++;
            // A failed start returns an error message, and a successful one returns none.
            return Task.FromResult<(bool, ErrorMessage?)>((starts, starts ? null : new ErrorMessage("The installer is missing.")));
        }
    }
}
