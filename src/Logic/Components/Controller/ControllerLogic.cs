/*
 * Runs the client's timed work against a controller. Each ProcessAsync call is gated by a retry
 * timer and then hands off to InternalProcessAsync. Most failures are logged and swallowed, so the
 * next attempt waits for the timer. _tokenUpdateStatus is a small state machine that records which
 * token step is due. The Should* predicates read it together with API initialization and token
 * validity, and callbacks from queued user actions (MFA, token renewal) move it forward.
 * Certificate trust failures switch the certificate provider between the current and the next CA.
 * DisposeAsync logs out with a three-second cap and then cleans up the API.
 */
namespace Shared.Client.Logic.Components.Controller;

using Shared.Base.Extensions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

public partial class ControllerLogic
{
    public event LogoutDelegate? OnLogout;

    public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;

    /// <summary>
    /// Raised through AsyncEvent from the failover callback of the MFA consumable built in
    /// HandleLoginMfaAsync.
    /// </summary>
    public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider? _identityProvider;
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Starts at NoUpdate, the enum's zero value, because the constructor never assigns it.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    /// <summary>
    /// Starts true and is set back to true each time a new claims token arrives in
    /// HandleNewClaimsTokenAsync.
    /// </summary>
    private bool _checkNextCaCertificate = true;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider? identityProvider, ControllerApi controllerApi, UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both validities are marked Valid up front, so ShouldUpdateEntitlementToken and
        // ShouldUpdateDeviceClaims are not blocked by an unset validity on the first pass.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
        // Fires every updateDeviceClaimsFrequencySeconds; ShouldUpdateDeviceClaims polls it and
        // ResetDeviceClaimUpdateTimer resets it.
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public async Task DisposeAsync()
    {
        try
        {
            Log.Info("Logging out from controller.");
            // The synchronous Logout runs on the thread pool so WaitAsync can stop waiting after
            // three seconds. CleanUp below runs whether logout succeeds, times out or throws.
            await Task.Run(() => _controllerApi.Logout()).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            Log.Debug("Logout successful.");
        }
        catch (TimeoutException)
        {
            Log.Info("Logout timed out after 3 seconds.");
        }
        catch (Exception ex)
        {
            Log.Info($"Logout failed. Reason: {ex.Message}");
        }

        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        _controllerRetryTimer.Reset();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Nothing happens until the retry timer elapses, so a failed attempt delays the next one.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted before the work so that an exception leaves it counting, and
            // it is reset only after a pass completes without throwing.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException ce) when (ce.InvalidCa)
        {
            // Toggles CA choice: a first rejection switches to NextCaCert; if the next CA is also
            // rejected, it switches back to NoUpdate. For example, with NoUpdate set, the state
            // becomes NextCaCert, and a second failure returns it to NoUpdate.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {ce.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                return;
            }

            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {ce.Message}");
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
        }
        catch (HttpNotAcceptableException e)
        {
            // This is the only failure that escapes ProcessAsync, as an API version mismatch;
            // every other caught exception is logged and the timer keeps running.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOErrorMessageException ioEx)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ioEx.Message}");
        }
        catch (HttpInternalServerError httpIse)
        {
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {httpIse.Message}");
        }
        catch (HttpException httpEx)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {httpEx.Message}");
        }
        catch (IOException ioEx)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ioEx.Message}");
        }
        catch (FormatException fe)
        {
            Log.Error($"JSON parsing error. {fe}");
        }
    }

    private void InitializeProviderHandler()
    {
        // Creates the handler only once. The null-forgiving operator means callers must ensure an
        // identity provider exists.
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider!, false);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // Providers needing UI interaction go through full token renewal; the others get a direct
        // claims token update.
        if (_identityProvider!.RequireUiAction)
        {
            _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
        }
        else
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
        // WaitingForMfa blocks ShouldUpdateVpnCertificate until the MFA consumable resolves.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

        // Reports a null renewal result before queuing the MFA prompt.
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);

        // On success, the MFA consumable calls HandleNewClaimsTokenAsync. On expiry it calls
        // HandleAuthenticationForMfaExpired. One callback logs out with an internal-error message,
        // and the last one raises the failover event.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
            onBoardingRestErrorContract.OtpMessage,
            HandleNewClaimsTokenAsync,
            HandleAuthenticationForMfaExpired,
            () => OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError, 0)),
            async () => await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false)));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        // Returns to UpdateClaimsToken so the next pass asks for a claims token again.
        this._tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
    {
        // With no warning, pending password-expiration requests are removed; otherwise a warning
        // with its expiry is queued.
        if (authResponse.PasswordWarning == null)
        {
            await this._userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
        }
        else
        {
            await this._userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(
                                      authResponse.PasswordWarning.Message,
                                      authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
        }

        // A fresh claims token makes entitlements the next step and re-arms the next-CA check.
        this._tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        this._checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization needs a URL and a CA certificate and happens only while the API is
        // uninitialized.
        return !this._controllerApi.IsInitialized && this._controllerUrl != null && this._certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (!this._controllerApi.IsInitialized || this._identityProvider == null)
        {
            return false;
        }

        return this._tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!this._controllerApi.IsInitialized || this._identityProvider == null)
        {
            return false;
        }

        return this._tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Entitlements are only fetched while the claims token is still Valid.
        if (!this._controllerApi.IsInitialized || this._tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return this._tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        if (!this._controllerApi.IsInitialized)
        {
            return false;
        }

        // Example: a certificate exists and the force flag is NoUpdate, so the method returns
        // false. A missing certificate, or a forced VpnCert update, proceeds to the token checks.
        if (this._certificateProvider.VpnCertificate != null && this._certificateProvider.CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            return false;
        }

        // A claims token must be present and not Expired, and no renewal or MFA may be in
        // progress.
        if (this._tokenProvider.ClaimsToken == null || this._tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            return false;
        }

        return !this.TokenRenewalOngoingOrWaitingForMfa();
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return this._tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing || this._tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (!this._controllerApi.IsInitialized || this._tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        return this._checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // Device claims are sent only for a site that is not suspended, while the claims token is
        // not Expired, once the frequency timer has elapsed.
        return !this._siteStatusProvider.Suspended && this._tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && this._updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ResetDeviceClaimUpdateTimer()
    {
        this._updateDeviceClaimsRetryTimer.Reset();
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // The status is set before queuing so no other step starts while renewal runs; the
        // consumable's callback returns it to UpdateClaimsToken.
        this._tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        await this._userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(
           () => this._tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }

    /// <summary>
    /// Steps of the claims/entitlement token flow held in _tokenUpdateStatus.
    /// </summary>
    enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }
}
