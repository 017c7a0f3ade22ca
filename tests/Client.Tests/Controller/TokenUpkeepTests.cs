namespace Client.Tests.Controller;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Cryptography;
using Stubs.Controller;
using Xunit;

// ControllerLogic.ProcessAsync against the controller stand-in after a real sign-in.
public class TokenUpkeepTests(TempFolder state) : IClassFixture<TempFolder>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test sees only its own actions.
    /// </summary>
    private readonly ActionCenter _actions = new();

    /// <summary>
    /// The provider that signed dave in is handed to the logic and to the user-action life cycle,
    /// so later updates reuse dave's credentials. The caller must dispose the returned harness.
    /// </summary>
    private async Task<(ControllerHarness, ControllerLogic)> SignInAsync()
    {
        var h = new ControllerHarness(state.Path);
        var provider = (await h.LoginAsync("dave")).IdentityProvider;
        var logic = new ControllerLogic(h.Url, provider, h.Api, new UserActionLifeCycleLogic(_actions, () => provider, h.Api, h.Api),
            h.Tokens, h.Certificates, new SiteStatusProvider(h.Tokens, h.Certificates), 3600);
        return (h, logic);
    }

    [Fact]
    public async Task NextCaIsStoredOnceThenARefreshGivesNewClaimsAndEntitlementTokens()
    {
        var (h, logic) = await SignInAsync();
        using var _ = h;
        var refreshed = 0;
        logic.OnRefreshSelectedProfile += () => refreshed++;

        // The first pass stores the next CA under the controller's host, and its SHA-256
        // thumbprint must be the stub's next-CA fingerprint. After storage is cleared, a second
        // pass stores nothing, so the fetch happens only once.
        await logic.ProcessAsync(Time.Now);
        Assert.Equal(h.Stub.NextCaFingerprint, h.Storage.NextCa[h.Url.Url.Host].GetSha256ThumbprintLower());
        h.Storage.NextCa.Clear();
        await logic.ProcessAsync(Time.Now);
        Assert.Empty(h.Storage.NextCa);

        var claims = h.Tokens.ClaimsToken!.Token;
        var entitlement = h.Tokens.AuthorizationData!.Tokens[0].Raw;
        // An explicit refresh request makes the next pass replace both token kinds and raise
        // OnRefreshSelectedProfile exactly once.
        logic.RequestClaimsTokenRefresh();
        await logic.ProcessAsync(Time.Now);

        Assert.NotEqual(claims, h.Tokens.ClaimsToken!.Token);
        Assert.Equal("dave", h.Tokens.ClaimsToken.Info.Username);
        Assert.NotEqual(entitlement, h.Tokens.AuthorizationData!.Tokens[0].Raw);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public async Task AForcedVpnCertificateRenewalSignsANewCertificate()
    {
        var (h, logic) = await SignInAsync();
        using var _ = h;
        var old = h.Certificates.VpnCertificate;

        // The pass sees the force flag, signs a new certificate, stores it with the client
        // certificates and clears the flag.
        h.Certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        await logic.ProcessAsync(Time.Now);

        Assert.NotNull(h.Certificates.VpnCertificate);
        Assert.NotEqual(old, h.Certificates.VpnCertificate);
        Assert.Contains(h.Certificates.VpnCertificate, h.Storage.Clients.Values);
        Assert.Equal(CertificationForceUpdate.NoUpdate, h.Certificates.CertificationForceUpdate);
    }

    [Fact]
    public async Task OtpRequiredDuringAClaimsUpdateAsksTheUserAndTheAnswerFinishesTheUpdate()
    {
        var (h, logic) = await SignInAsync();
        using var _ = h;
        var claims = h.Tokens.ClaimsToken!.Token;
        var entitlement = h.Tokens.AuthorizationData!.Tokens[0].Raw;
        // The administrator now requires an OTP of dave: his next claims update gets 412.
        var data = Path.Combine(h.Dir, "users.json");
        // The replacement text matches only dave's entry, which starts with these fields, and
        // inserts a required secret OTP with code 777777.
        File.WriteAllText(data, File.ReadAllText(data).Replace("""{"username":"dave","password":"pw",""",
            """{"username":"dave","password":"pw","otp":{"required":true,"type":"Secret","code":"777777"},"""));

        // The rejection triggers an update that needs the OTP. The pass queues an MFA action and
        // keeps the old claims token.
        logic.ClaimsTokenRejected();
        await logic.ProcessAsync(Time.Now);
        var mfa = _actions.Find<MfaAction>()!;
        Assert.Equal(claims, h.Tokens.ClaimsToken!.Token);

        // Submitting the right code lets the next pass finish the update. The action is gone, an
        // on-boarding cookie is stored, and both token kinds are new.
        mfa.Otp = "777777";
        await mfa.SubmitWithProcessingAsync();
        await logic.ProcessAsync(Time.Now);

        Assert.Null(_actions.Find<MfaAction>());
        Assert.NotEqual(claims, h.Tokens.ClaimsToken!.Token);
        Assert.Single(h.Storage.Cookies);
        Assert.NotEqual(entitlement, h.Tokens.AuthorizationData!.Tokens[0].Raw);
    }

    [Fact]
    public async Task AnInvalidCaMovesTheApiAndTheProfilesToTheStoredNextCa()
    {
        var (h, logic) = await SignInAsync();
        using var _ = h;
        // The profile starts with the old CA fingerprint, so the test can see that the move
        // rewrites it.
        var profile = new Profile { Name = "office", ControllerUrl = h.Stub.BaseUrl, CaFingerprint = h.Stub.CaFingerprint };
        h.Setup.Profiles.Add(profile);
        // This pass stores the next CA; without it there would be nothing to move to later.
        await logic.ProcessAsync(Time.Now);

        // The controller changed its CA: it presents the next one on the same address.
        var port = h.Url.Url.Port;
        h.Stub.Dispose();
        // The same port and state folder keep the URL and the CA pair, but the stub now presents
        // the next CA.
        h.Stub = ControllerStub.Start(Path.Combine(h.Dir, "users.json"), state.Path, port, serveNextCa: true);
        var claims = h.Tokens.ClaimsToken!.Token;
        logic.RequestClaimsTokenRefresh();
        // The refresh fails on the invalid CA, and the logic moves to the stored next CA. The
        // certificate provider, the profile and the saved profiles.json then carry the restarted
        // stub's fingerprint, and the refresh still yields a new claims token.
        await logic.ProcessAsync(Time.Now);

        Assert.Equal(h.Stub.CaFingerprint, h.Certificates.CaCertificate.GetSha256ThumbprintLower());
        Assert.Equal(h.Stub.CaFingerprint, profile.CaFingerprint);
        Assert.Contains(h.Stub.CaFingerprint, File.ReadAllText(Path.Combine(state.Path, "profiles.json")));
        Assert.NotEqual(claims, h.Tokens.ClaimsToken!.Token);
    }
}
