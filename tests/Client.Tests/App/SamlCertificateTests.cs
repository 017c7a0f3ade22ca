/*
 * Drives the client app through two sign-in paths against the harness started by
 * StartWithStandIns: a browser-based SAML login and a client-certificate login. StartAsync changes
 * the idp value in the start URL, waits for the matching pending action and returns the single
 * ControllerHarness. Each test answers that action, then waits in SignedInAsync for a logged-in
 * state with at least one site. The certificate test has the harness's authority issue a
 * certificate, puts it in the current user's personal store, and takes it out again in finally.
 */
namespace Client.Tests.App;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Client.Tests.Controller;
using Stubs.Controller;
using Xunit;

/// <summary>
/// Sign-in through the stand-in's SAML identity provider and with a client certificate.
/// </summary>
public class SamlCertificateTests : ClientAppTestBase
{
    private async Task<ControllerHarness> StartAsync(string idp, string actionType)
    {
        // Replace changes nothing when the URL lacks idp=local, so the requested provider depends
        // on that text being present.
        await CallAsync("setProvidedUrl", StartWithStandIns().Replace("idp=local", $"idp={idp}"));
        // Waiting for the pending action makes sure the app has reached the provider's login step
        // before a test sends its login call.
        await StateAsync(s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == actionType));
        // Single throws when there is no ControllerHarness among the started parts or more than
        // one.
        return _standIns.OfType<ControllerHarness>().Single();
    }

    private async Task<JsonElement> SignedInAsync() =>
        await StateAsync(s => s.GetProperty("connectionStatus").GetString() == "loggedIn" && s.GetProperty("sites").GetArrayLength() > 0);

    [Fact]
    public async Task LoginSamlSendsTheLinkAndTheBrowsersAnswerSignsIn()
    {
        await StartAsync("sso", "externalLogin");
        // SendAsync returns the request id without waiting, so the browser sign-in can run before
        // the answer for this id is read.
        var id = await SendAsync("loginSaml");
        await BrowserSignInAsync();
        Assert.True(Success(await AnswerAsync(id)));
        Assert.Equal("Office", (await SignedInAsync()).GetProperty("sites")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task LoginCertificateSignsInWithAStoreCertificateListedByRefresh()
    {
        var controller = await StartAsync("certificate", "certificateLogin");
        using var authority = new ControllerAuthority(controller.StateDir);
        using var key = RSA.Create(2048);
        // The authority signs only the public key, so the private key is joined afterwards with
        // CopyWithPrivateKey.
        using var issued = X509Certificate2.CreateFromPem(ControllerAuthority.SignClientKey(authority.Ca, key.ExportSubjectPublicKeyInfoPem(), "CN=alice"));
        // Going through PKCS#12 with PersistKeySet gives a certificate whose private key stays
        // available once it is added to the store.
        using var certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            // Added after the action listed the store: unknown until refreshed.
            Assert.False(Success(await CallAsync("loginCertificate", certificate.Thumbprint)));
            // The refresh reads the store again, so the thumbprint added after the first listing
            // becomes known.
            Assert.True(Success(await CallAsync("loginCertificateRefresh")));
            // The state lists it with its name, for the user to pick.
            bool Listed(JsonElement s) => Pending(s, "certificateLogin")!.Value.GetProperty("certificates").EnumerateArray()
                .Any(c => c.GetProperty("id").GetString() == certificate.Thumbprint && c.GetProperty("name").GetString() == "alice");
            // Pending is checked first because Listed dereferences its result with the
            // null-forgiving operator.
            await StateAsync(s => Pending(s, "certificateLogin") != null && Listed(s));

            Assert.True(Success(await CallAsync("loginCertificate", certificate.Thumbprint)));
            Assert.Equal("Office", (await SignedInAsync()).GetProperty("sites")[0].GetProperty("name").GetString());
        }
        finally
        {
            // Runs even when an assertion fails, so the certificate does not remain in the user's
            // store.
            store.Remove(certificate);
        }
    }
}
