/*
 * Declares the session-level controller API: connection setup and teardown, CA certificate
 * migration, identity provider lookup, claims, entitlement and VPN certificate updates,
 * on-boarding OTP, log upload and logout. Unlike the ControllerCoreApi calls, most of these take
 * no ClaimsToken, and the provider lookups return a non-null ProviderNameObject.
 */
namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

    void CleanUp();

    void ResetConnection();

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    /// <summary>
    /// Takes an API version but, unlike Initialize, no CA certificate.
    /// </summary>
    void Reinitialize(ControllerUrl controllerUrl, int apiVersion);

    bool MigrateNextCaCertificate();

    ProviderNameObject FetchIdentityProviderByName(string name);

    ProviderNameObject FetchIdentityProviderById(Guid id);

    Task StartScheduledDeviceClaimUpdateAsync();

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    bool UpdateVpnCertificate();

    ClaimsToken RefreshClaimsToken();

    /// <summary>
    /// UserActionLifeCycleLogic passes, as isCanceled, a check that its prompt is no longer
    /// pending.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    Task UploadLogsAsync(string id, string hostname, string zipPath);

    void Logout();
}
