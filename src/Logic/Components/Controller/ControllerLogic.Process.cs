namespace Shared.Client.Logic.Components.Controller;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

public partial class ControllerLogic
{
    /// <summary>
    /// A gateway announced the end of the claims token: the next pass refreshes it.
    /// </summary>
    public void RequestClaimsTokenRefresh() => SetStatusUnlessRenewing(TokenUpdateStatus.RefreshClaimsToken);

    /// <summary>
    /// A gateway revoked or rejected the claims token: the next pass updates it, or renews it
    /// through the user when the provider needs the interface.
    /// </summary>
    public void ClaimsTokenRejected()
    {
        if (_identityProvider != null && !TokenRenewalOngoingOrWaitingForMfa())
        {
            UpdateOrRenewClaimsToken();
        }
    }

    /// <summary>
    /// A gateway rejected an entitlement token: the next pass fetches new ones.
    /// </summary>
    public void EntitlementTokenRejected() => SetStatusUnlessRenewing(TokenUpdateStatus.UpdateEntitlement);

    // A renewal or MFA prompt in progress brings new tokens anyway; it is not raced.
    private void SetStatusUnlessRenewing(TokenUpdateStatus status)
    {
        if (!TokenRenewalOngoingOrWaitingForMfa())
        {
            _tokenUpdateStatus = status;
        }
    }

    /// <summary>
    /// One pass of the token upkeep (initialization, claims/entitlement/VPN certificate updates,
    /// next CA check, device claims), run by ProcessAsync when the retry timer has expired.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        if (ShouldRefreshClaimsToken())
        {
            Log.Info("Refreshing claims token.");
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal && _identityProvider != null)
        {
            InitializeProviderHandler();
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateEntitlementToken())
        {
            await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            OnRefreshSelectedProfile?.Invoke();
        }

        if (ShouldUpdateVpnCertificate() && !_controllerApi.UpdateVpnCertificate())
        {
            Log.Warn("VPN certificate update failed.");
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
        }
    }

    private async Task UpdateClaimsTokenAsync()
    {
        PostAuthenticationResponse response;
        try
        {
            response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider!).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException ex)
        {
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
            if (!error.OtpRequired)
            {
                throw;
            }

            await HandleLoginMfaAsync(error).ConfigureAwait(false);
            return;
        }
        catch (HttpUnauthorizedException ex)
        {
            // Rejected credentials are not sent again: a provider with a user step asks anew, and a
            // renewal the user answered comes back with the controller's message.
            Log.Warn($"Claims token update rejected by controller '{_controllerUrl}'.");
            _identityProvider!.DiscardToken(true);
            UpdateOrRenewClaimsToken();
            if (await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(ex.Message, ex.StatusCode)).ConfigureAwait(false))
            {
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            }
            throw;
        }

        // Ends a renewal the user went through, as the MFA path does before its prompt.
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
        await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
    }
}
