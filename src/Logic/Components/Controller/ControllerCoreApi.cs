namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;

/// <summary>
/// Owns the ControllerFetcher of the current controller URL and CA certificate and forwards the
/// controller calls to it.
/// </summary>
public class ControllerCoreApi
{
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    private ControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl { get; private set; } = null!;

    public void CleanUp() => throw new NotImplementedException();

    public void ResetConnection() => throw new NotImplementedException();

    public void Initialize(ControllerUrl controllerUrl, string caCertificate) => throw new NotImplementedException();

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate) => throw new NotImplementedException();

    public ProviderNameObject? GetIdentityProviderByName(string name) => throw new NotImplementedException();

    public ProviderNameObject? GetIdentityProviderById(Guid id) => throw new NotImplementedException();

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) => throw new NotImplementedException();

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) => throw new NotImplementedException();

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken) => throw new NotImplementedException();

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => throw new NotImplementedException();

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password) => throw new NotImplementedException();

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) => throw new NotImplementedException();

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string? state, int timeout) => throw new NotImplementedException();

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) => throw new NotImplementedException();

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) => throw new NotImplementedException();

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) => throw new NotImplementedException();

    public string? SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey) => throw new NotImplementedException();

    public string? GetCaCertificate(ControllerUrl controllerUrl) => throw new NotImplementedException();

    public string? GetNextCaCertificate(ClaimsToken claimsToken) => throw new NotImplementedException();

    public void Logout(ClaimsToken claimsToken) => throw new NotImplementedException();
}
