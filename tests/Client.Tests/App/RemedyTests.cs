namespace Client.Tests.App;

using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Stubs.Gateway;
using Stubs.VpnDriver;
using Xunit;

/// <summary>
/// Prompts a gateway raises (remedies) and the renewal prompt, answered through the UI's service.
/// </summary>
public class RemedyTests : ClientAppTestBase
{
    private GatewayControlChannel Gateway => ((GatewayRelay)_standIns.OfType<VpnDriverStub>().Single().GatewayRelay!)["Office"];

    // Edits the controller's data file in one step (the stand-ins read it on every request).
    private void EditData(string from, string to)
    {
        var dataFile = Path.Combine(_standIns.OfType<ControllerHarness>().Single().Dir, "users.json");
        File.WriteAllText(dataFile + ".new", File.ReadAllText(dataFile).Replace(from, to));
        File.Move(dataFile + ".new", dataFile, true);
    }

    // Signs alice in with the remedy on her site (and her OTP of otpType); returns the id of the
    // first pending action of type.
    private async Task<string> SignInAsync(JsonNode? remedy, string type, string otpType = "Secret")
    {
        var url = StartWithStandIns(remedy);
        EditData("\"type\":\"Secret\"", $"\"type\":\"{otpType}\"");
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        Assert.True(Success(await CallAsync("loginCredentials", "alice", "alice-password")));
        return Pending(await StateAsync(s => Pending(s, type) != null), type)!.Value.GetProperty("id").GetString()!;
    }

    private static JsonElement? Pending(JsonElement state, string type) =>
        state.GetProperty("pendingActions").EnumerateArray().Where(a => a.GetProperty("type").GetString() == type).Select(a => (JsonElement?)a).FirstOrDefault();

    private static bool Success(JsonElement answer) => answer.GetProperty("result").GetProperty("success").GetBoolean();

    // Waits until the gateway holds a claims token that matches.
    private async Task GatewayClaimsAsync(Func<JsonObject, bool> match)
    {
        for (var i = 0; i < 200 && !(Gateway.Claims is { } claims && match(claims)); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(match(Gateway.Claims!));
    }

    [Theory]
    [InlineData("reason", "reason", "respondReason", "Fixing the build server")]
    [InlineData("otp-authentication", "mfa", "respondMfaCode", "123456")]
    [InlineData("password-authentication", "enterPasswordCredentials", "respondEnterPassword", "alice-password")]
    // A push approval sends the kept password.
    [InlineData("otp-authentication", "mfa", "respondMfaPush", null, "Push")]
    public async Task AnsweredRemedyBringsAClaimsTokenTheGatewayAccepts(string remedy, string type, string method, string? answer, string otpType = "Secret")
    {
        var id = await SignInAsync(remedy, type, otpType);

        Assert.True(Success(await (answer == null ? CallAsync(method, id) : CallAsync(method, id, answer))));

        await StateAsync(s => Pending(s, type) == null);
        await GatewayClaimsAsync(claims => claims["claims"]!.AsArray().Any(claim => (string?)claim == remedy));
    }

    [Fact]
    public async Task AWrongOtpKeepsThePromptWithItsError()
    {
        var id = await SignInAsync("otp-authentication", "mfa");

        var answer = (await CallAsync("respondMfaCode", id, "000000")).GetProperty("result");

        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.NotEmpty(answer.GetProperty("error").GetString()!);
        // The prompt stays for another try.
        Assert.True(Success(await CallAsync("respondMfaCode", id, "123456")));
    }

    [Fact]
    public async Task RespondMessageDismissesTheMessage()
    {
        var id = await SignInAsync(null, "displayMessage");

        Assert.True(Success(await CallAsync("respondMessage", id)));

        await StateAsync(s => Pending(s, "displayMessage") == null);
    }

    [Fact]
    public async Task ARevokedClaimsTokenWithAChangedPasswordIsRenewedThroughThePrompt()
    {
        await SignInAsync(null, "displayMessage");
        EditData("\"alice-password\"", "\"alice-new\"");
        var revoked = (string)Gateway.Claims!["tokenId"]!;

        await Gateway.CallAsync("token-revocation", new JsonObject { ["id"] = revoked, ["reason"] = "password changed", ["timeLeft"] = 0 });
        var renew = Pending(await StateAsync(s => Pending(s, "renewCredentials") != null), "renewCredentials")!.Value.GetProperty("id").GetString();
        Assert.True(Success(await CallAsync("respondRenewCredentials", renew, "alice-new")));

        await StateAsync(s => Pending(s, "renewCredentials") == null);
        await GatewayClaimsAsync(claims => (string?)claims["tokenId"] != revoked);
    }
}
