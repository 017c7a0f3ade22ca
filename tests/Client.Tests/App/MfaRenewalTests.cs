/*
 * Drives the client through its UI's JSON-RPC calls against the controller and gateway that
 * StartWithStandIns starts, checking push and FIDO2 second factors at sign-in and the renewal of
 * SAML and certificate sessions. Each renewal test signs in first, then calls RevokeAsync and
 * RenewedAsync, in that order. RevokeAsync waits for a signed-in state with sites, takes the
 * claims token id the gateway holds and revokes it through the gateway. It returns the id of the
 * renewal prompt of the given type together with the revoked token id. After the test answers that
 * prompt, RenewedAsync waits for the prompt to leave the state and for the gateway to hold a token
 * whose id differs from the revoked one.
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
/// The second factor at sign-in by push and FIDO2, and the renewal prompts of SAML and certificate sessions.
/// </summary>
public class MfaRenewalTests : ClientAppTestBase
{
    [Theory]
    // A push approval sends the password; FIDO2 registers the authenticator's key with its first answer.
    [InlineData("Push", "loginMfaPush")]
    [InlineData("Fido2", "loginMfaFido2")]
    public async Task BobsOnBoardingIsAnsweredWithoutACode(string otpType, string method)
    {
        var url = StartWithStandIns();
        var dataFile = Path.Combine(_standIns.OfType<ControllerHarness>().Single().Dir, "users.json");
        // Rewrites every RadiusChallenge second factor in the controller's data file to the tested
        // type, so bob's onboarding prompt takes a push or FIDO2 answer instead of a code; the
        // edit is made before the profile URL is set and sign-in starts.
        File.WriteAllText(dataFile, File.ReadAllText(dataFile).Replace("\"type\":\"RadiusChallenge\"", $"\"type\":\"{otpType}\""));
        await CallAsync("setProvidedUrl", url);
        await StateAsync(s => Pending(s, "credentialsLogin") != null);
        Assert.True(Success(await CallAsync("loginCredentials", "bob", "bob-password")));
        // The prompt's seed tells which answer it takes.
        await StateAsync(s => Pending(s, "onboardingOtpLogin")?.GetProperty("seed").GetProperty("kind").GetString() == otpType.ToLowerInvariant());

        // The method is called with no argument, because neither answer carries a code typed by
        // the user.
        Assert.True(Success(await CallAsync(method)));

        await StateAsync(s => s.GetProperty("connectionStatus").GetString() == "loggedIn" && s.GetProperty("sites").GetArrayLength() > 0);
    }

    // Revokes the claims token the gateway holds; returns the id of the renewal prompt of type.
    private async Task<(string Id, string Revoked)> RevokeAsync(string type)
    {
        await StateAsync(s => s.GetProperty("connectionStatus").GetString() == "loggedIn" && s.GetProperty("sites").GetArrayLength() > 0);
        // The gateway may get its first claims token after the sites appear, so this polls up to
        // 200 times at 50 ms, about ten seconds; if none arrives, the indexing on the next line
        // fails the test.
        for (var i = 0; i < 200 && Gateway.Claims == null; i++)
        {
            await Task.Delay(50);
        }
        var revoked = (string)Gateway.Claims!["tokenId"]!;
        // The revocation goes through the gateway with zero time left; the client then raises the
        // renewal prompt of type, which the return line waits for.
        await Gateway.CallAsync("token-revocation", new JsonObject { ["id"] = revoked, ["reason"] = "revoked", ["timeLeft"] = 0 });
        return (Pending(await StateAsync(s => Pending(s, type) != null), type)!.Value.GetProperty("id").GetString()!, revoked);
    }

    private async Task RenewedAsync(string type, string revoked)
    {
        await StateAsync(s => Pending(s, type) == null);
        // Waits up to about ten seconds for a new token id, and then asserts the change, so a
        // renewal that only cleared the prompt without bringing a new token fails.
        for (var i = 0; i < 200 && (string?)Gateway.Claims!["tokenId"] == revoked; i++)
        {
            await Task.Delay(50);
        }
        Assert.NotEqual(revoked, (string?)Gateway.Claims!["tokenId"]);
    }

    [Fact]
    public async Task RespondRenewExternalRenewsThroughTheBrowser()
    {
        // Swapping idp=local for idp=sso turns the profile into a browser sign-in, which is why
        // the test waits for externalLogin rather than credentialsLogin.
        await CallAsync("setProvidedUrl", StartWithStandIns().Replace("idp=local", "idp=sso"));
        await StateAsync(s => Pending(s, "externalLogin") != null);
        // SendAsync leaves the call open while BrowserSignInAsync does the browser part;
        // AnswerAsync then reads the call's answer.
        var login = await SendAsync("loginSaml");
        await BrowserSignInAsync();
        Assert.True(Success(await AnswerAsync(login)));
        var (id, revoked) = await RevokeAsync("renewExternal");

        var answer = await SendAsync("respondRenewExternal", id);
        await BrowserSignInAsync();

        Assert.True(Success(await AnswerAsync(answer)));
        await RenewedAsync("renewExternal", revoked);
    }

    [Theory]
    // With PIN caching the PIN given at sign-in renews without asking.
    [InlineData(true, "renewCertificate")]
    [InlineData(false, "renewCertificatePin")]
    public async Task ACertificateRenewalSignsAgainWithTheSignInCertificate(bool pinCaching, string type)
    {
        var url = StartWithStandIns();
        // PIN caching is set before the profile URL, so it already holds for the sign-in that
        // follows.
        await CallAsync("setPinCaching", pinCaching);
        await CallAsync("setProvidedUrl", url.Replace("idp=local", "idp=certificate"));
        await StateAsync(s => Pending(s, "certificateLogin") != null);
        using var authority = new ControllerAuthority(_standIns.OfType<ControllerHarness>().Single().StateDir);
        using var key = RSA.Create(2048);
        // Issues a certificate for CN=alice from the controller's CA over the new key; the PKCS#12
        // round trip with PersistKeySet gives a certificate whose private key stays usable once it
        // is in the current user's store.
        using var issued = X509Certificate2.CreateFromPem(ControllerAuthority.SignClientKey(authority.Ca, key.ExportSubjectPublicKeyInfoPem(), "CN=alice"));
        using var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            // Makes the client read the certificate list again, so the one just added to the store
            // can be picked.
            await CallAsync("loginCertificateRefresh");
            // The PIN waits for the certificate picked next.
            Assert.False(Success(await CallAsync("loginCertificatePin", "1234")));
            Assert.True(Success(await CallAsync("loginCertificate", certificate.Thumbprint)));
            var (id, revoked) = await RevokeAsync(type);

            // With caching the renewal takes only the prompt id; without it the same PIN as at
            // sign-in, 1234, is given again.
            Assert.True(Success(await (pinCaching ? CallAsync("respondRenewCertificate", id) : CallAsync("respondRenewCertificatePin", id, "1234"))));

            await RenewedAsync(type, revoked);
        }
        finally
        {
            // Takes the certificate out of the user's store even when an assertion failed.
            store.Remove(certificate);
        }
    }
}
