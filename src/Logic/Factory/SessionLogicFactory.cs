/*
 * Wires the object graph for each profile. One token provider and one certificate provider are
 * created per call and shared by the controller API, the login API, the site status provider and
 * the VPN driver logic, so all of them see the same tokens and certificates.
 * AppSettings.UseProxyDriver chooses the driver: a proxy driver built with the auto-config
 * setting, or the RPC driver that reaches the local endpoint over TCP. Objects passed to the
 * constructor are reused by every session this factory creates.
 */
namespace Shared.Client.Logic.Factory;

using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Proxy;

/// <summary>
/// Builds the session logic, with all its components, for a profile. The session builds its
/// UserActionLifeCycleLogic and ControllerLogic itself, once the controller named the identity provider.
/// </summary>
public class SessionLogicFactory
{
    /// <summary>
    /// Passed to ControllerApi as its connection timeout, in seconds.
    /// </summary>
    private const int ConnectionTimeoutSeconds = 10;
    /// <summary>
    /// Interval of the RetryTimer given to VpnDriverLogic, which is created with
    /// RetryTimer.Behavior.Inactive.
    /// </summary>
    private const int VpnDriverRetrySeconds = 5;

    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly Components.Setup.Setup _setup;
    private readonly SessionCollection _sessionCollection;
    private readonly LogPackageHandler? _logPackageHandler;
    private readonly IVersionUpdateLogic? _versionUpdateLogic;

    public SessionLogicFactory(AppSettings appSettings, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
        OverrideSrcIpProvider overrideSrcIpProvider, Components.Setup.Setup setup, SessionCollection sessionCollection, LogPackageHandler? logPackageHandler = null,
        IVersionUpdateLogic? versionUpdateLogic = null)
    {
        _versionUpdateLogic = versionUpdateLogic;
        _logPackageHandler = logPackageHandler;
        _appSettings = appSettings;
        _secureStorage = secureStorage;
        _systemInformationProvider = systemInformationProvider;
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _setup = setup;
        _sessionCollection = sessionCollection;
    }

    /// <summary>
    /// Builds everything synchronously and returns a completed task; because the providers are new
    /// on every call, sessions never share tokens or certificates.
    /// </summary>
    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(_secureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler();
        var controllerApi = new ControllerApi(_secureStorage, _systemInformationProvider, certificateProvider, tokenProvider, _setup,
            deviceClaimsHandler, _overrideSrcIpProvider, ConnectionTimeoutSeconds);
        var loginApi = new ControllerLoginApi(controllerApi, certificateProvider, _secureStorage, tokenProvider, false);
        var siteStatusProvider = new SiteStatusProvider(tokenProvider, certificateProvider);
        // This same instance goes both into VpnDriverLogic and directly into SessionLogic.
        IVpnDriver vpnDriver = _appSettings.UseProxyDriver
            ? new ProxyVpnDriver(_appSettings.ProxyAutoConfig)
            : new RpcVpnDriver(new LocalTextCommunicationFactory(_appSettings.VpnDriverEndpoint));
        var vpnDriverLogic = new VpnDriverLogic(vpnDriver, new RetryTimer(VpnDriverRetrySeconds, RetryTimer.Behavior.Inactive), siteStatusProvider, certificateProvider);

        return Task.FromResult<ISessionLogic>(new SessionLogic(profile, _setup, _sessionCollection, controllerApi, loginApi,
            tokenProvider, certificateProvider, siteStatusProvider, new ActionCenter(), vpnDriverLogic, _appSettings, vpnDriver, deviceClaimsHandler, _logPackageHandler, _versionUpdateLogic));
    }
}
