namespace Client.Tests.Controller;

using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Ssl.Exceptions;
using Xunit;

/// <summary>
/// xUnit creates the TempFolder fixture once for this class and passes it to every test instance.
/// </summary>
public class ControllerLoginTests(TempFolder state) : IClassFixture<TempFolder>
{
    [Fact]
    public async Task GoodCredentialsEndWithTokensAndAVpnCertificate()
    {
        using var h = new ControllerHarness(state.Path);

        // alice has one site, so exactly one entitlement token is expected.
        var loginData = await h.LoginAsync("alice");

        Assert.Equal("alice", h.Tokens.ClaimsToken!.Info.Username);
        var token = Assert.Single(h.Tokens.AuthorizationData!.Tokens);
        // Parsing with the stub's public key reads the gateway list straight from the raw token,
        // separately from the parsed site info checked next.
        var site = TokenParser.ParseJwt<EntitlementSiteInfo>(token.Raw, h.Stub.TokenPublicKeyPem);
        Assert.Equal("gw1.localhost:47301", Assert.Single(site.Gateways).Host);
        Assert.Equal("Office", token.SiteInfo.Name);
        Assert.Contains(loginData.Consumables, consumable => consumable is MotdConsumable { Message: "hi" });
        // The VPN certificate is kept as base64 PKCS#12, loaded here with no password.
        using var vpnCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(h.Certificates.VpnCertificate), null);
        Assert.True(vpnCertificate.HasPrivateKey);
        Assert.Equal("CN=alice", vpnCertificate.Subject);
        // The issuer must be the subject of the stub's CA, so the stub signed the certificate the
        // client requested.
        Assert.Equal(X509Certificate2.CreateFromPem(h.Stub.CaPem).Subject, vpnCertificate.Issuer);
    }

    [Fact]
    public async Task AWrongPasswordEndsWithTheAuthenticationFailedText()
    {
        using var h = new ControllerHarness(state.Path);

        var error = await Assert.ThrowsAsync<ErrorMessageException>(() => h.LoginAsync("alice", "wrong"));

        // The refusal carries the same text the sign-in was given, and no claims token is stored.
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, error.Message);
        Assert.Null(h.Tokens.ClaimsToken);
    }

    [Fact]
    public void TheCaFingerprintMustMatchTheProfileOrItsNextCa()
    {
        using var h = new ControllerHarness(state.Path);
        // A 64-character hex string, the length of a SHA-256 thumbprint, that is not the stub's.
        var wrong = new string('0', 64);
        // A first initialization succeeds, so the failure below shows that a mismatch also undoes
        // the earlier initialization.
        h.Initialize();

        var error = Assert.Throws<ErrorMessageException>(() => h.Initialize(wrong));
        Assert.Equal(DisplayMessages.InvalidCertificateError, error.Message);
        Assert.False(h.LoginApi.IsControllerInitialized());

        // When the profile's fingerprint no longer matches but the next-CA fingerprint does,
        // initialization succeeds and returns the new CA's PEM and fingerprint for the profile to
        // take up.
        h.LoginApi.InitializeController(h.Url, wrong, "local", h.Stub.CaFingerprint, out _, out var newCertificate, out var fingerprint);
        // Trim is applied to both sides, so only the PEM content is compared.
        Assert.Equal(h.Stub.CaPem.Trim(), newCertificate.Trim());
        Assert.Equal(h.Stub.CaFingerprint, fingerprint);
    }

    [Fact]
    public void AStoredCaIsUsedWithoutFetchingAndIsRequiredWhenTheSystemMustHoldIt()
    {
        // Requiring a stored CA makes initialization fail while storage holds none, even with the
        // right fingerprint.
        using var h = new ControllerHarness(state.Path, requireStoredCa: true);
        Assert.Equal(DisplayMessages.InvalidCertificateError, Assert.Throws<ErrorMessageException>(() => h.Initialize()).Message);

        // Storage is keyed by host, which is localhost for the stub's URL.
        h.Storage.Ca["localhost"] = h.Stub.CaPem;
        h.LoginApi.InitializeController(h.Url, "not checked", "local", null!, out _, out var newCertificate, out _);

        // With the CA taken from storage, nothing is fetched: no new certificate is returned, and
        // the fingerprint text is not checked.
        Assert.Null(newCertificate);
        Assert.Equal(h.Stub.CaPem, h.Certificates.CaCertificate);
    }

    [Fact]
    public void AServerOutsideTheTrustedCaIsRejectedAsAnInvalidCa()
    {
        using var h = new ControllerHarness(state.Path);
        // The core API is used directly to give it a CA of its own choice.
        var core = new ControllerCoreApi(h.SrcIp, 5);

        // next-ca.pem in the state folder is a CA that did not issue the running server's
        // certificate, so the TLS check fails as an invalid CA and the API stays uninitialized.
        var error = Assert.Throws<CertificateInvalidException>(() => core.Initialize(h.Url, File.ReadAllText(Path.Combine(h.StateDir, "next-ca.pem"))));

        Assert.True(error.InvalidCa);
        Assert.False(core.IsInitialized);
    }

    [Fact]
    public async Task OnBoardingOtpIsAskedForThenFinishesTheSignInAndIsRememberedByCookie()
    {
        using var h = new ControllerHarness(state.Path);

        // bob's OTP is required, so the plain sign-in stops with an exception that names him.
        var otpRequired = await Assert.ThrowsAsync<OnBoardingOtpException>(() => h.LoginAsync("bob"));
        Assert.Equal("bob", otpRequired.Username);

        var provider = h.Initialize();
        provider.Credentials = new() { Username = "bob", Password = "pw" };
        var loginData = new LoginData { IdentityProvider = provider, ControllerUrl = h.Url };
        // The seed type follows bob's OTP type in users.json.
        loginData.OnBoardingOtpSeed = Assert.IsType<RadiusChallenge>(h.LoginApi.InitializeOnBoardingOtpSeed());
        // 654321 is bob's code in users.json.
        await h.LoginApi.LoginWithOnBoardingOtpAsync(loginData, "654321", () => false);
        Assert.Equal("bob", h.Tokens.ClaimsToken!.Info.Username);
        Assert.NotNull(h.Certificates.VpnCertificate);

        // A second plain sign-in now succeeds without an OTP, and exactly one on-boarding cookie
        // is stored.
        await h.LoginAsync("bob");
        Assert.Single(h.Storage.Cookies);
    }

    [Fact]
    public async Task AnApiVersionTheControllerRefusesShowsTheIncompatibleText()
    {
        // The stub demands one version above the client's default, so the client's request is
        // refused.
        using var h = new ControllerHarness(state.Path, minApiVersion: ControllerCoreApi.DefaultApiVersion + 1);

        var error = await Assert.ThrowsAsync<ErrorMessageException>(() => h.LoginAsync("alice"));

        Assert.Equal(DisplayMessages.ApiIncompatibleError, error.Message);
    }

    [Fact]
    public async Task NoEntitlementsEndTheSignInWithTheirText()
    {
        using var h = new ControllerHarness(state.Path);

        // carol has no sites, so no entitlement token comes back, and the sign-in ends before a
        // VPN certificate is obtained.
        var error = await Assert.ThrowsAsync<ErrorMessageException>(() => h.LoginAsync("carol"));

        Assert.Equal(DisplayMessages.NoEntitlementToken, error.Message);
        Assert.Null(h.Certificates.VpnCertificate);
    }

    [Fact]
    public async Task TheLicenceLimitRefusesAnotherUserUntilASeatIsLoggedOut()
    {
        // With userLimit 1, alice takes the only seat.
        using var h = new ControllerHarness(state.Path);
        await h.LoginAsync("alice");
        var alice = h.Tokens.ClaimsToken;

        var error = await Assert.ThrowsAsync<ErrorMessageException>(() => h.LoginAsync("dave"));
        Assert.Equal(DisplayMessages.LicenseError, error.Message);
        // The refusal keeps the HTTP status 402 as its code.
        Assert.Equal(402, error.Code);

        // The failed sign-in may have changed the current token, so alice's is put back to let
        // Logout free her seat.
        h.Tokens.ClaimsToken = alice;
        h.Api.Logout();
        await h.LoginAsync("dave");
        Assert.Equal("dave", h.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task TheStoredVpnCertificateIsReusedUnlessRenewalIsForced()
    {
        using var h = new ControllerHarness(state.Path);
        await h.LoginAsync("alice");
        var first = h.Certificates.VpnCertificate;

        // Without a forced renewal, the update succeeds and keeps the certificate already held.
        Assert.True(h.Api.UpdateVpnCertificate());
        Assert.Equal(first, h.Certificates.VpnCertificate);

        // After a forced renewal, a new certificate is both held and stored as the only client
        // certificate, and the flag is cleared.
        h.Certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        Assert.True(h.Api.UpdateVpnCertificate());
        Assert.NotEqual(first, h.Certificates.VpnCertificate);
        Assert.Equal(h.Certificates.VpnCertificate, Assert.Single(h.Storage.Clients).Value);
        Assert.Equal(CertificationForceUpdate.NoUpdate, h.Certificates.CertificationForceUpdate);
    }

    [Fact]
    public async Task RemediesGetANewClaimsTokenOnlyForTheRightAnswer()
    {
        using var h = new ControllerHarness(state.Path);
        await h.LoginAsync("alice");
        var provider = h.Initialize();
        // A remedy with a fresh random id; the test checks only its outcomes, not its fields.
        var remedy = new RemedyProperties("mfa", Guid.NewGuid(), "otp");
        var before = h.Tokens.ClaimsToken!.Info.TokenId;

        // A wrong OTP throws, and a wrong password returns false with its message. Neither
        // replaces the claims token, as the unchanged token id shows.
        var error = await Assert.ThrowsAsync<ErrorMessageException>(async () => await h.Api.ValidateOtpAsync(provider, new() { RemedyProperties = remedy, Otp = "000000" }, () => false));
        Assert.Equal(DisplayMessages.InvalidOtp, error.Message);
        Assert.False(h.Api.ValidateEnterPassword(new() { RemedyProperties = remedy, Password = "wrong" }, out var message));
        Assert.Equal(DisplayMessages.InvalidPassword, message.Message);
        Assert.Equal(before, h.Tokens.ClaimsToken!.Info.TokenId);

        // 123456 is alice's code in users.json, so this time a new claims token with a new id is
        // stored.
        await h.Api.ValidateOtpAsync(provider, new() { RemedyProperties = remedy, Otp = "123456" }, () => false);
        Assert.NotEqual(before, h.Tokens.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public async Task UploadedLogsReachTheControllerAndTheZipIsRemoved()
    {
        using var h = new ControllerHarness(state.Path);
        await h.LoginAsync("alice");
        var zip = Path.Combine(h.Dir, "upload.zip");
        File.WriteAllText(zip, "logs");

        // The upload lands as logs/request-1.zip in the stub's state folder, and the local zip is
        // deleted afterwards.
        await h.Api.UploadLogsAsync("request-1", "localhost", zip);

        Assert.Equal("logs", File.ReadAllText(Path.Combine(h.StateDir, "logs", "request-1.zip")));
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public async Task TheConnectionUsesTheOverrideSourceAddressAndFollowsItsChange()
    {
        using var h = new ControllerHarness(state.Path);

        // The stub writes the address it sees into the claims token's clientIp claim. Two loopback
        // addresses show that the connection binds to the override and follows a change before the
        // next sign-in.
        h.SrcIp.OverrideSrcIp = "127.0.0.2";
        await h.LoginAsync("alice");
        Assert.Equal("127.0.0.2", ClientIp(h));

        h.SrcIp.OverrideSrcIp = "127.0.0.3";
        await h.LoginAsync("alice");
        Assert.Equal("127.0.0.3", ClientIp(h));
    }

    /// <summary>
    /// Verifies the claims JWT with the stub's key and reads clientIp.
    /// </summary>
    private static string ClientIp(ControllerHarness h) =>
        TokenParser.ParseJwt<JsonElement>(h.Tokens.ClaimsToken!.Token, h.Stub.TokenPublicKeyPem).GetProperty("clientIp").GetString()!;
}
