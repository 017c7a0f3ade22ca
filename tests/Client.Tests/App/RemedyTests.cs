/*
 * Tests the remedies a gateway asks for before it accepts a site (a reason, a second factor, or
 * the password again by form, browser or certificate) and the renewal of a revoked claims token,
 * all answered through the UI's service. SignInAsync starts with an optional remedy, sets alice's
 * OTP type through EditData, signs her in and returns the id of the first prompt of the wanted
 * type. After the answer, GatewayClaimsAsync polls the gateway's claims token until it names the
 * remedy or carries a new id. That shows the client obtained a token the gateway took.
 */
namespace Client.Tests.App;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Stubs.Controller;
using Stubs.Gateway;
using Stubs.VpnDriver;
using Xunit;

/// <summary>
/// Prompts a gateway raises (remedies) and the renewal prompt, answered through the UI's service.
/// </summary>
public class RemedyTests : ClientAppTestBase
{
    // Edits the controller's data file in one step (the stand-ins read it on every request).
    private void EditData(string from, string to)
    {
        var dataFile = Path.Combine(_standIns.OfType<ControllerHarness>().Single().Dir, "users.json");
        // The move with overwrite set to true replaces the file whole; when from does not occur,
        // the content is written back unchanged.
        File.WriteAllText(dataFile + ".new", File.ReadAllText(dataFile).Replace(from, to));
        File.Move(dataFile + ".new", dataFile, true);
    }

    // Signs alice in with the remedy on her site (and her OTP of otpType); returns the id of the
    // first pending action of type.
    private async Task<string> SignInAsync(JsonNode? remedy, string type, string otpType = "Secret")
    {
        var url = StartWithStandIns(remedy);
        // With the default Secret the replace writes the same type back, so the data stays as it
        // was.
        EditData("\"type\":\"Secret\"", $"\"type\":\"{otpType}\"");
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        Assert.True(Success(await CallAsync("loginCredentials", "alice", "alice-password")));
        // The returned id is the one each respond call names.
        return Pending(await StateAsync(s => Pending(s, type) != null), type)!.Value.GetProperty("id").GetString()!;
    }

    // Waits until the gateway holds a claims token that matches.
    private async Task GatewayClaimsAsync(Func<JsonObject, bool> match)
    {
        // Polls every 50 ms for up to 200 tries; if no matching token came, the final assertion
        // fails, and if the gateway still holds no token, match is given null.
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

        // The push row has no answer, so its method takes only the prompt id.
        Assert.True(Success(await (answer == null ? CallAsync(method, id) : CallAsync(method, id, answer))));

        await StateAsync(s => Pending(s, type) == null);
        // The token's claims must contain the remedy's name, for example otp-authentication for
        // the mfa rows.
        await GatewayClaimsAsync(claims => claims["claims"]!.AsArray().Any(claim => (string?)claim == remedy));
    }

    [Fact]
    public async Task ASiteThatIsDownIsNamedOnceToTheLoggedInSitesGateway()
    {
        var url = StartWithStandIns();
        // alice's second site has no gateway: the driver reports it down.
        EditData("\"sites\":[{\"id\"", "\"sites\":[{\"name\":\"Lab\",\"gateways\":[]},{\"id\"");
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        Assert.True(Success(await CallAsync("loginCredentials", "alice", "alice-password")));

        await StateAsync(s => Pending(s, "displayMessage") != null && s.GetProperty("sites").GetArrayLength() == 2);
        // Waits up to about ten seconds for the first report, then half a second more so that a
        // second report would also have arrived before the check.
        for (var i = 0; i < 200 && Gateway.UnreachableSites.Count == 0; i++)
        {
            await Task.Delay(50);
        }
        await Task.Delay(500);
        // The gateway got exactly one report: a JSON array that names only Lab.
        Assert.Equal(["[\"Lab\"]"], Gateway.UnreachableSites);
    }

    [Theory]
    [InlineData("Secret", "otpAuthUrl", "otpauth://totp/alice?secret=JBFHX9CSUMMI2IFV")]
    // A wrong RADIUS answer ends its challenge; the right code answers the new one.
    [InlineData("RadiusChallenge", "message", "Enter the code.")]
    public async Task AWrongOtpKeepsThePromptWithItsError(string otpType, string seedField, string shown)
    {
        var id = await SignInAsync("otp-authentication", "mfa", otpType);

        // 000000 is refused; the error in the call's result is the one the prompt must show
        // afterwards.
        var answer = (await CallAsync("respondMfaCode", id, "000000")).GetProperty("result");

        Assert.False(answer.GetProperty("success").GetBoolean());
        var prompt = Pending(await StateAsync(s => Pending(s, "mfa")?.GetProperty("error").GetString() == answer.GetProperty("error").GetString()), "mfa")!.Value;
        // The seed keeps its field after the failure: the OTP URL for a secret, or the challenge
        // message for RADIUS.
        Assert.Equal(shown, prompt.GetProperty("seed").GetProperty(seedField).GetString());
        // The prompt stays for another try.
        Assert.True(Success(await CallAsync("respondMfaCode", id, "123456")));
        // The claims must name otp-authentication once the second code is accepted.
        await GatewayClaimsAsync(claims => claims["claims"]!.AsArray().Any(claim => (string?)claim == "otp-authentication"));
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
        // The password changes in the controller's data first, so renewing with the old one is
        // refused.
        EditData("\"alice-password\"", "\"alice-new\"");
        // The current token id is kept so the renewed token can be told apart from it.
        var revoked = (string)Gateway.Claims!["tokenId"]!;

        await Gateway.CallAsync("token-revocation", new JsonObject { ["id"] = revoked, ["reason"] = "password changed", ["timeLeft"] = 0 });
        var renew = Pending(await StateAsync(s => Pending(s, "renewCredentials") != null), "renewCredentials")!.Value.GetProperty("id").GetString();
        // A password the controller refuses brings the prompt back with its message.
        Assert.True(Success(await CallAsync("respondRenewCredentials", renew, "alice-password")));
        // The id is read again from the state that carries the error.
        renew = Pending(await StateAsync(s => Pending(s, "renewCredentials")?.GetProperty("error").GetString() == "Invalid username or password."), "renewCredentials")!.Value.GetProperty("id").GetString();
        Assert.True(Success(await CallAsync("respondRenewCredentials", renew, "alice-new")));

        await StateAsync(s => Pending(s, "renewCredentials") == null);
        // The renewal is done once the gateway holds a token with a different id.
        await GatewayClaimsAsync(claims => (string?)claims["tokenId"] != revoked);
    }

    [Fact]
    public async Task RespondEnterPasswordExternalAnswersThroughTheBrowser()
    {
        await CallAsync("setProvidedUrl", StartWithStandIns("password-authentication").Replace("idp=local", "idp=sso"));
        await StateAsync(s => Pending(s, "externalLogin") != null);
        // SendAsync leaves the sign-in call open while BrowserSignInAsync does the browser part;
        // AnswerAsync then reads its answer.
        var login = await SendAsync("loginSaml");
        await BrowserSignInAsync();
        Assert.True(Success(await AnswerAsync(login)));

        var id = Pending(await StateAsync(s => Pending(s, "enterPasswordExternal") != null), "enterPasswordExternal")!.Value.GetProperty("id").GetString();
        // The remedy is answered the same way, with its answer coming after a second browser
        // sign-in.
        var answer = await SendAsync("respondEnterPasswordExternal", id);
        await BrowserSignInAsync();

        Assert.True(Success(await AnswerAsync(answer)));
        await GatewayClaimsAsync(claims => claims["claims"]!.AsArray().Any(claim => (string?)claim == "password-authentication"));
    }

    [Fact]
    public async Task RespondEnterPasswordCertificateSignsWithTheSignInCertificate()
    {
        await CallAsync("setProvidedUrl", StartWithStandIns("password-authentication").Replace("idp=local", "idp=certificate"));
        await StateAsync(s => Pending(s, "certificateLogin") != null);
        using var authority = new ControllerAuthority(_standIns.OfType<ControllerHarness>().Single().StateDir);
        using var key = RSA.Create(2048);
        // Issues a certificate for CN=alice from the controller's CA over the new key, then adds
        // it with its private key to the current user's store, where the client looks for it.
        using var issued = X509Certificate2.CreateFromPem(ControllerAuthority.SignClientKey(authority.Ca, key.ExportSubjectPublicKeyInfoPem(), "CN=alice"));
        using var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            // Makes the client read the certificate list again, so the one just added can be
            // picked by its thumbprint.
            await CallAsync("loginCertificateRefresh");
            Assert.True(Success(await CallAsync("loginCertificate", certificate.Thumbprint)));
            // Without a cached PIN the prompt asks for one.
            var id = Pending(await StateAsync(s => Pending(s, "enterPasswordCertificatePin") != null), "enterPasswordCertificatePin")!.Value.GetProperty("id").GetString();

            // The PIN 1234 answers the prompt, after which the claims must name
            // password-authentication.
            Assert.True(Success(await CallAsync("respondEnterPasswordCertificate", id, "1234")));
            await GatewayClaimsAsync(claims => claims["claims"]!.AsArray().Any(claim => (string?)claim == "password-authentication"));
        }
        finally
        {
            // Takes the certificate out of the store even when the test failed.
            store.Remove(certificate);
        }
    }
}
