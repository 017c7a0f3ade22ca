/*
 * Drives ControllerLogic.ProcessAsync with explicit times counted from one fixed start, so
 * schedules and retry waits can be tested without sleeping. The fakes below stand in for the token
 * provider, the site status and the device-claims handler. The test reads the call count and the
 * certificate provider's force-update flag to see what the pass decided.
 */
namespace Client.Tests.Controller;

using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Ssl.Exceptions;
using Xunit;

// With no controller behind the API (no storage or setup, an unreachable URL), the pass reaches
// it only through the scheduled device-claims update, so that is where these tests feed it.
public class ControllerLogicTests
{
    private readonly Tokens _tokens = new();
    private readonly Sites _sites = new();
    private readonly Claims _claims = new();
    /// <summary>
    /// Built with its storage and setup left null, which is enough for the code paths these tests
    /// reach.
    /// </summary>
    private readonly CertificateProvider _certificates;
    private readonly ControllerLogic _logic;
    private readonly DateTimeOffset _start = DateTimeOffset.Now;

    public ControllerLogicTests()
    {
        _certificates = new CertificateProvider(null!, _tokens, null!);
        var api = new ControllerApi(null!, null!, _certificates, _tokens, null!, _claims, new OverrideSrcIpProvider(), 5);
        // The last argument is 60. The first test sees an update at 0 s, none at 30 s, and the
        // next one only at 62 s.
        _logic = new ControllerLogic(new ControllerUrl("https://127.0.0.1:1"), null, api, new UserActionLifeCycleLogic(new ActionCenter(), () => null, api, api), _tokens, _certificates, _sites, 60);
    }

    /// <summary>
    /// Offsets from one captured start, so 0, 30, 61 and 62 are exact seconds apart, whatever the
    /// wall clock does during the test.
    /// </summary>
    private Task ProcessAtAsync(int seconds) => _logic.ProcessAsync(new Time(_start.AddSeconds(seconds)));

    [Fact]
    public async Task DeviceClaimsUpdateRunsOnItsScheduleUnlessSuspended()
    {
        // The pass at 0 s runs the update, and the pass at 30 s is too early, so the count stays
        // 1.
        await ProcessAtAsync(0);
        await ProcessAtAsync(30);
        Assert.Equal(1, _claims.Updates);

        // At 61 s an update is due, but suspended sites skip it. It then runs at 62 s once the
        // suspension is lifted.
        _sites.Suspended = true;
        await ProcessAtAsync(61);
        Assert.Equal(1, _claims.Updates);

        _sites.Suspended = false;
        await ProcessAtAsync(62);
        Assert.Equal(2, _claims.Updates);
    }

    [Fact]
    public async Task InvalidCaAsksForTheNextCaThenFallsBackOnASecondFailure()
    {
        // Every update now throws this exception; its true argument is the InvalidCa flag that
        // ControllerLoginTests asserts.
        _claims.Failure = new CertificateInvalidException(true);

        // The first failure switches the certificate provider to try the next CA.
        await ProcessAtAsync(0);
        Assert.Equal(CertificationForceUpdate.NextCaCert, _certificates.CertificationForceUpdate);

        // Within the retry wait nothing runs; after it the second failure goes back to the old CA.
        await ProcessAtAsync(0);
        Assert.Equal(CertificationForceUpdate.NextCaCert, _certificates.CertificationForceUpdate);
        // Two seconds later the retry runs, fails again, and the flag returns to NoUpdate.
        await ProcessAtAsync(2);
        Assert.Equal(CertificationForceUpdate.NoUpdate, _certificates.CertificationForceUpdate);
    }

    /// <summary>
    /// Counts update calls and can be made to fail.
    /// </summary>
    private class Claims : IDeviceClaimsHandler
    {
        public int Updates;
        public Exception? Failure;

        public DeviceClaimsToken? DeviceClaimsToken => null;

        public void CleanUp()
        {
        }

        public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            Updates++;
            // The throw happens synchronously inside the call, not as a faulted task, so the
            // caller sees it as soon as it invokes the method.
            return Failure == null ? Task.CompletedTask : throw Failure;
        }
    }

    private class Tokens : ITokenProvider
    {
        public ClaimsToken? ClaimsToken { get; set; }
        public TokenValidity ClaimsTokenValidity { get; set; }
        public TokenValidity EntitlementTokensValidity { get; set; }
        public AuthenticationData? AuthenticationData { get; set; }
        public AuthorizationData? AuthorizationData { get; set; }
    }

    /// <summary>
    /// Only Suspended varies. The event ignores handlers, the site config is null, and
    /// prerequisites always pass.
    /// </summary>
    private class Sites : ISiteStatusProvider
    {
        public event Action<SiteConfig>? OnSiteConfigUpdated { add { } remove { } }
        public bool Suspended { get; set; }
        public SiteConfig? SiteConfig => null;
        Shared.Client.Logic.Components.Sites.Types.Sites ISiteStatusProvider.Sites { set { } }
        public bool ArePrerequisitesFulfilled() => true;
        public List<DisconnectedGateway> PopDisconnectedSites() => new();
        public void SetAllSitesDisconnected()
        {
        }
    }
}
