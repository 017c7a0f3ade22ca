/*
 * Holds at most one connected ControllerFetcher and forwards each controller call to it, adding no
 * logic of its own. Initialize or ReinitializeFetcher must succeed before any forwarding call.
 * Until then, or after CleanUp, those calls throw IOException from the Fetcher property. The API
 * version is passed to each fetcher when it is built, so a new version takes effect only through
 * ReinitializeFetcher. GetCaCertificate works on a throwaway fetcher and never touches the
 * connected one.
 */
namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// Owns the ControllerFetcher of the current controller URL and CA certificate and forwards the
/// controller calls to it.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// The API version this client speaks unless the controller asks for another.
    /// </summary>
    public const int DefaultApiVersion = 20;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    /// <summary>
    /// Passed unchanged to every RestFetcher this class builds.
    /// </summary>
    private readonly int _connectionTimeout;
    /// <summary>
    /// Starts at DefaultApiVersion. ReinitializeFetcher overwrites it, and Initialize reuses
    /// whatever value was last set.
    /// </summary>
    private int _apiVersion = DefaultApiVersion;
    /// <summary>
    /// Non-null only from a successful Connect until CleanUp; IsInitialized reads exactly this.
    /// </summary>
    private ControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
    }

    public bool IsInitialized => _fetcher != null;

    /// <summary>
    /// Unset until the first Initialize or ReinitializeFetcher. It keeps the new URL even when that
    /// connect fails.
    /// </summary>
    public ControllerUrl ControllerUrl { get; private set; } = null!;

    /// <summary>
    /// Every forwarding call goes through here, so each throws IOException rather than a null
    /// reference when not connected.
    /// </summary>
    private ControllerFetcher Fetcher => _fetcher ?? throw new IOException("Not connected to the controller.");

    public void CleanUp()
    {
        // Disposes and forgets the fetcher. Calling it twice, or before any initialize, does
        // nothing.
        _fetcher?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Does nothing when not initialized.
    /// </summary>
    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// Keeps the API version of the last reinitialize instead of resetting to DefaultApiVersion.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate) =>
        ReinitializeFetcher(controllerUrl, _apiVersion, caCertificate);

    /// <summary>
    /// Replaces the fetcher and makes the first connection, so a rejected server certificate
    /// surfaces here; the new fetcher is kept only when that connection succeeds.
    /// </summary>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        // The old fetcher is disposed before the new one connects. A failed connect therefore
        // leaves no fetcher at all, while ControllerUrl and the API version already hold the new
        // values.
        CleanUp();
        ControllerUrl = controllerUrl;
        _apiVersion = apiVersion;
        var fetcher = CreateFetcher(controllerUrl, caCertificate);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            // Disposes the fetcher that failed to connect and rethrows the original exception with
            // its stack.
            fetcher.Dispose();
            throw;
        }
        _fetcher = fetcher;
    }

    /// <summary>
    /// The source IP goes in as a function, so the fetcher can read the provider's current value.
    /// The API version goes in as the value it has at this moment. The controller host is handed to
    /// ControllerFetcher separately.
    /// </summary>
    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate) =>
        new(new RestFetcher(controllerUrl.Url, caCertificate, () => _overrideSrcIpProvider.OverrideSrcIp, _connectionTimeout, _apiVersion),
            controllerUrl.Url.Host);

    public ProviderNameObject? GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject? GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken) =>
        Fetcher.Authorize(claimsToken, deviceClaimsToken);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password) =>
        Fetcher.InitializeOtpSeed(claimsToken, providerId, password!);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    /// <summary>
    /// The timeout becomes the fetcher's extraTimeout argument.
    /// </summary>
    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string? state, int timeout) =>
        Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, state!, timeout);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    /// <summary>
    /// zipPath and hostname map to the fetcher's filePath and controllerHostname parameters, which
    /// come in a different order.
    /// </summary>
    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        Fetcher.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public string? SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey) => Fetcher.SignVpnCertificate(claimsToken, rsaPublicKey);

    /// <summary>
    /// Fetched over a connection that trusts any server: the caller checks the certificate's
    /// fingerprint against the profile before trusting it.
    /// </summary>
    public string? GetCaCertificate(ControllerUrl controllerUrl)
    {
        // The temporary fetcher is built with a null CA certificate and is disposed on return. It
        // never becomes the connected one, so this works whether or not the class is initialized.
        using var fetcher = CreateFetcher(controllerUrl, null);
        return fetcher.GetCaCertificate();
    }

    public string? GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);
}
