/*
 * Wraps a ControllerCoreApi instance with the client-side state that goes with each controller
 * call. It reads and writes claims tokens and authorization data through the token provider,
 * on-boarding cookies and CA certificates through secure storage, and certificate state through
 * the certificate provider. Authentication results from claims-token requests and on-boarding OTP
 * validation all pass through HandlePostAuthenticationAsync, which stores the data and starts a
 * device-claims update. Several calls that fail with an invalid CA certificate switch to the next
 * stored CA certificate through MigrateNextCaCertificate and retry once. OTP and password results
 * are turned into ErrorMessageException or UI error messages for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Contracts;
using Shared.Client.App.Contracts.Events;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Activities.Session.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Types.EndpointTotp;
using Shared.Client.Logic.Components.Controller.Types.Radius;
using Shared.Client.Logic.Components.Controller.Types.Saml;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Websocket.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements the controller API, remedy-action handling and VPN and CA certificate fetching in
    /// one object, so it can pass itself to the certificate provider as the fetcher.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;

        /// <summary>
        /// Every HTTP exchange with the controller goes through this core instance. It is built in
        /// the constructor from the source-IP override provider and the connection timeout.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;

        public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            this._secureStorage = secureStorage;
            this._systemInformationProvider = systemInformationProvider;
            this._certificateProvider = certificateProvider;
            this._tokenProvider = tokenProvider;
            this._setup = setup;
            this._deviceClaimsHandler = deviceClaimsHandler;
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Delegates to the core API. ValidateOtpAsync and ValidateEnterPassword check it before
        /// making any request.
        /// </summary>
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only by UpdateEntitlementTokensAsync, when authorization returns no tokens but
        /// carries admin-controlled, forced profile settings.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        /// <summary>
        /// Clears the core connection state and also the device claims handler, unlike
        /// ResetConnection, which touches only the core API.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            this._deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Unlike Initialize, takes no CA certificate argument and uses the certificate provider's
        /// current CA certificate, which MigrateNextCaCertificate may have replaced.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, this._certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// These keep the claim and script lists from the last RunDeviceClaimsUpdateAsync call so
        /// that scheduled updates can replay them. Before the first such call they are null.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        /// <summary>
        /// Caches both lists before starting the update, so later scheduled updates reuse exactly
        /// what the last authentication delivered.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// Depends on RunDeviceClaimsUpdateAsync having run first. Otherwise the cached lists are
        /// still null and are passed to the handler as null.
        /// </summary>
        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");

            // Scripts are downloaded with the token provider's claims token as it is at download
            // time, not the token from the authentication that supplied the lists.
            await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims,
                _deviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload)
            );
        }

        /// <summary>
        /// Sends any stored on-boarding cookie with the current claims token. The result then goes
        /// through the shared post-authentication handling, and the provider's token is discarded
        /// only after that succeeds.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key is derived from the CA certificate, the provider and the device info, and
            // may be null. In that case no cookie is looked up here, and
            // HandlePostAuthenticationAsync derives a key from the returned username instead.
            var onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(this._certificateProvider.CaCertificate, provider,
                    _systemInformationProvider.DeviceInfo);
            string cookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");

                cookie = this._secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is turned into null, so the core API receives either a
                // real cookie or nothing.
                if (string.IsNullOrEmpty(cookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    cookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(
                provider,
                _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken,
                cookie
            );

            var returned = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
            // Not reached if the request or the post-authentication handling throws, so on failure
            // the provider keeps its token.
            provider.DiscardToken(false);
            return returned;
        }

        /// <summary>
        /// Authorizes with the claims token and the device claims token. Authorization data is
        /// stored only when entitlement tokens come back, while a returned claims token replaces
        /// the current one in either case.
        /// </summary>
        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            AuthorizationData authorizationData =
                _coreApi.Authorize(this._tokenProvider.ClaimsToken, this._deviceClaimsHandler.DeviceClaimsToken);

            // With no entitlement tokens, the previous AuthorizationData on the token provider is
            // left unchanged.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                // A sorted set removes duplicates and orders the names across sites. For example,
                // entitlements listing B and A on one site and A on another log as "A, B".
                var policyNames = new SortedSet<string>();
                foreach (var siteEntitlement in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlement.ToEntitlementLogString());
                    policyNames.UnionWith(siteEntitlement.Entitlements
                        .SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policyNames));

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    var notPersist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {notPersist} persist.");
                }

                var dnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(dnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{dnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Stored last, after all fields have been logged, so the token provider sees the
                // complete authorization result.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else
            {
                // Profile settings with ControlledByAdmin and Force both true are pushed to
                // subscribers even though authorization failed. Any other settings in this branch
                // are ignored.
                if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
                {
                    Log.Info(
                        $"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");

                    await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings)
                        .ConfigureAwait(false);
                }
            }

            // Runs after both branches, so a refreshed claims token is kept even when no
            // entitlement tokens were granted.
            if (authorizationData.ClaimsToken != null)
            {
                this._tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without contacting the controller when the claims token is missing or has
        /// no distinguished name. In that case it also marks the claims token as expired.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            var distinguishedName = this._tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                this._tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            // Reached only once a distinguished name exists, which RetrieveVpnCertificate relies
            // on when it reads the claims token without null checks.
            var returned = RetrieveVpnCertificate();
            if (!returned)
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The storage name combines the controller URL and the user's distinguished name, so each
        /// controller and user pair gets its own stored certificate.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            var distinguishedName = this._tokenProvider.ClaimsToken.Info.DistinguishedName;
            var certificateStorageName =
                ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);

            // Passes this instance as the fetcher, so signing a new certificate comes back through
            // SignVpnCertificate below.
            return this._certificateProvider.RetrieveVpnCertificate(this, this._secureStorage, certificateStorageName);
        }

        /// <summary>
        /// Shared by UpdateClaimsTokenAsync and ValidateOnBoardingOtpAsync. It stores the cookie
        /// and the authentication data, copies any password warning into the response and starts a
        /// device-claims update.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(
            AuthenticationData authenticationData, string onBoardingKey)
        {
            // With no key from the provider, a key is built from the username in the new claims
            // token so the on-boarding cookie can still be stored.
            if (onBoardingKey == null)
            {
                var username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(this._certificateProvider.CaCertificate, username,
                    _systemInformationProvider.DeviceInfo);
            }

            var result = new PostAuthenticationResponse();

            // A cookie is stored only when both the cookie and a key exist. Otherwise any
            // previously stored cookie is left as it is.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");

                this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");

                result.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Set before the device-claims update starts, so the token provider already holds the
            // new authentication when the claims handler runs.
            this._tokenProvider.AuthenticationData = authenticationData;

            // The download lambda captures the claims token from this authentication response
            // rather than reading the token provider later.
            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return result;
        }

        /// <summary>
        /// Retries only once, and only when the failure is an invalid CA and a next CA certificate
        /// could be migrated. A second failure, or any other certificate error, propagates to the
        /// caller.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException ex)
            {
                if (ex.InvalidCa && MigrateNextCaCertificate())
                {
                    // Reattempt to refresh the token using a new CA certificate.
                    return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                }

                throw;
            }
        }

        /// <summary>
        /// Switches to the next CA certificate stored for the controller host and moves stored data
        /// to it. Returns false, and sets the force-update flag to NoUpdate, when no next
        /// certificate exists.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted." +
                     " Trying the next CA certificate stored in the system.");

            // Try to fetch next CA certificate from storage.
            var nextCaCertificate = this._secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (String.IsNullOrEmpty(nextCaCertificate))
            {
                this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // Reinitialize ControllerApi with next CA Certificate.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            // Migrate the next CA certificate.
            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Must run before the provider's CaCertificate is replaced further down, because it
            // reads the existing certificate to compute the old fingerprint.
            MigrateProfilesCaFingerprints(nextCaCertificate);

            // The old prefix is likewise taken from the current certificate before it is
            // overwritten. Storage entries are then moved from the old prefix to the new one.
            var existingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(this._certificateProvider.CaCertificate);
            var newPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            this._secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, existingPrefix, newPrefix);

            // From here on, Reinitialize and on-boarding cookie keys use the new CA certificate.
            this._certificateProvider.CaCertificate = nextCaCertificate;

            // Set to VpnCert after a successful switch, in contrast to NoUpdate on the failure
            // path above.
            this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns false with otpSeed null when the core API returns no seed or fails with an I/O
        /// or HTTP error. Other exceptions propagate.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;

            try
            {
                // A password is sent only for credential providers. For any other provider type
                // the null-conditional chain passes null.
                otpSeed = _coreApi.InitializeOtpSeed(
                    _tokenProvider.ClaimsToken,
                    providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);

                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {ex.Message}");
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures here throw: I/O errors as ErrorMessageException with
        /// the raw message, HTTP rejections with the generic internal error text. An invalid CA
        /// triggers one retry after migration.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(
                    provider,
                    _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException ex)
            {
                if (ex.InvalidCa && MigrateNextCaCertificate())
                {
                    // Reattempt the seed initialization using the new CA certificate.
                    return _coreApi.InitializeOnBoardingOtpSeed(
                        provider,
                        _systemInformationProvider.DeviceInfo);
                }

                throw;
            }
            catch (IOException ex)
            {
                Log.Error(
                    $"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {ex.Message}"
                );

                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                throw new ErrorMessageException(Resources.DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Returns null when the user canceled after a successful on-boarding and a cookie key
        /// exists. Otherwise the result of the post-authentication handling is returned.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(
            IdentityProvider identityProvider,
            IOtpSeed seed,
            string otp,
            Func<bool> isCanceled
        )
        {
            Log.Info($"Sending on-boarding OTP to controller.");

            try
            {
                // For push seeds that ask for the password, a credential provider's password
                // replaces the entered OTP. Other providers keep the given value.
                if ((seed as PushOtp)?.SendPassword == true)
                {
                    if (identityProvider is CredentialProvider credentialProvider)
                    {
                        otp = credentialProvider.Credentials.Password;
                    }
                }

                // A RADIUS challenge state is forwarded, and the timeout is 0 unless the seed
                // carries one.
                var state = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationData;

                try
                {
                    // The retry below repeats this call once with identical arguments after the CA
                    // migration. Any other certificate failure is rethrown.
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException ex)
                {
                    if (ex.InvalidCa && MigrateNextCaCertificate())
                    {
                        // Attempt to authenticate again using new CA certificate.
                        authenticationData = _coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken,
                            _systemInformationProvider.DeviceInfo,
                            otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Computed after any CA migration, so the key reflects the certificate now in use.
                var onBoardingKey =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(this._certificateProvider.CaCertificate, identityProvider,
                        _systemInformationProvider.DeviceInfo);

                // When canceled but no key can be built, execution falls through to full
                // post-authentication handling despite the cancellation.
                if (isCanceled.Invoke() && onBoardingKey != null)
                {
                    Log.Info(
                        "On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie."
                    );

                    this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);

                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");

                var postAuthenticationResponse = await HandlePostAuthenticationAsync(
                    authenticationData,
                    onBoardingKey);

                // Discarded only after a complete successful on-boarding, not on the canceled
                // path.
                identityProvider.DiscardToken(false);
                return postAuthenticationResponse;
            }
            catch (HttpException ex) when (ex is not HttpPreconditionFailedException)
            {
                string httpMessage = null;
                // A 401 body is parsed as an authentication error. FailureType "Login" means the
                // primary login must be redone, so the token is discarded and
                // OnBoardingLoginException is thrown instead of an OTP error.
                if (ex.StatusCode == 401)
                {
                    var restErrorContract = Serializer.ToObject<AuthenticationErrorContract>(ex.Body);
                    if (restErrorContract.FailureType == "Login")
                    {
                        // This indicates a 401 triggered by an expired primary authentication token.
                        Log.Info(
                            "On-boarding OTP authentication has failed because the initial authentication has expired.");

                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    httpMessage = restErrorContract.Message;
                }

                // This 401 or 500 is triggered by RADIUS
                var isRetryable = !string.IsNullOrEmpty((seed as RadiusChallenge)?.State) &&
                                  (ex.StatusCode == 401 || ex.StatusCode == 500);
                // Only seeds with a non-empty RADIUS state can be reinitialized. The controller's
                // message from a 401 is passed along.
                if (isRetryable)
                {
                    throw new RadiusReinitializeException(ex, httpMessage);
                }

                Log.Warn($"Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                // Statuses that are not invalid-input errors are rethrown unchanged. Invalid input
                // becomes a user-facing OTP error chosen by push and FIDO2 seed type.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    throw;
                }

                var errorMessage = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true);

                throw new ErrorMessageException(errorMessage, httpMessage);
            }
        }

        /// <summary>
        /// The method is not async, so every ErrorMessageException and RadiusReinitializeException
        /// is thrown directly to the caller instead of being stored in the returned task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info,
            Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            // Refuses to call the controller before initialization and reports a connection error
            // instead.
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(Resources.DisplayMessages.ControllerConnectionError);
            }

            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    // Without a credential provider, a password-type request sends the literal
                    // "push" as its OTP.
                    info.Otp = "push";
                }
            }

            try
            {
                var returned = _coreApi.GetOtpAuthenticationClaimsToken(this._tokenProvider.ClaimsToken, info);

                // A token obtained after the user canceled is dropped and the current claims token
                // stays in place.
                if (isCanceled.Invoke())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}" +
                             $" but the OTP was canceled by user, so discarding it.");

                    return Task.CompletedTask;
                }

                if (returned != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");

                    this._tokenProvider.ClaimsToken = returned;

                    return Task.CompletedTask;
                }

                // A null token from the controller, without an exception, is reported as an
                // internal error.
                throw new ErrorMessageException(Resources.DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                // Only a 401 body is parsed for a controller message. Other statuses produce no
                // extra message.
                string httpMessage = null;
                if (ex.StatusCode == 401)
                {
                    var restErrorContract = Serializer.ToObject<RestErrorContract>(ex.Body);
                    httpMessage = restErrorContract.Message;
                }

                // Unlike on-boarding, any non-null State counts here, including an empty one, so a
                // 401 or 500 then asks for RADIUS reinitialization.
                var isRetryable = info.State != null
                                  && (ex.StatusCode == 401 || ex.StatusCode == 500); //Invalid OTP.

                if (isRetryable)
                {
                    throw new RadiusReinitializeException(ex, httpMessage);
                }

                Log.Error(
                    $"Request to controller during OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                // The invalid-input flag selects between an OTP-specific message and a general
                // one, together with the push and FIDO2 flags.
                var isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);

                var errorMessage =
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput);

                throw new ErrorMessageException(errorMessage, httpMessage);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn("Claims token update failed: " + ex.Message);
                throw new ErrorMessageException(Resources.DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through errorMessage instead of exceptions. Every path except a returned
        /// token ends with false and a message set.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out Ui.Types.ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new Ui.Types.ErrorMessage(Resources.DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var returned = _coreApi.GetEnterPasswordClaimsToken(this._tokenProvider.ClaimsToken, info);
                if (returned != null)
                {
                    Log.Info(
                        $"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");

                    this._tokenProvider.ClaimsToken = returned;
                    return true;
                }

                errorMessage = new Ui.Types.ErrorMessage(Resources.DisplayMessages.InternalError);
            }
            catch (HttpException ex)
            {
                Log.Error(
                    $"Request to controller during Password authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                var displayMessage = Resources.DisplayMessages.InternalError;
                // For invalid-input statuses the message depends on what was sent: a non-empty
                // SAML token takes precedence over signed data, and plain password is the
                // fallback. Other statuses show the internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        displayMessage = Resources.DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        displayMessage = Resources.DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        displayMessage = Resources.DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new Ui.Types.ErrorMessage(displayMessage);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {ex.Message}");

                errorMessage = new Ui.Types.ErrorMessage(ex.Message);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn("Claims token update failed: " + ex.Message);
                errorMessage = new Ui.Types.ErrorMessage(Resources.DisplayMessages.InvalidClaimsToken);
            }

            // Reached by the null-token case and by all caught exceptions, each of which has
            // already set errorMessage.
            return false;
        }

        /// <summary>
        /// The zip file is deleted in the finally block even when the upload fails, so callers must
        /// not expect it to exist afterwards.
        /// </summary>
        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi
                    .UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Clean up temporary zip file in all cases
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Profiles are migrated only when both the old and the new certificate exist. Fingerprints
        /// are compared as lowercase SHA-256 thumbprints.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var existingCaFingerprint = this._certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (nextCaFingerprint == null || existingCaFingerprint == null)
                return;
            
            this._setup.MigrateProfilesCaFingerprints(existingCaFingerprint, nextCaFingerprint);
        }

        /// <summary>
        /// Signs the given public key using the current claims token. The certificate provider
        /// reaches this through the instance passed in RetrieveVpnCertificate.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        /// <summary>
        /// Takes an explicit controller URL, so it can be used before Initialize has set up a
        /// connection.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Get the next CA certificate as a PEM-encoded string
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Sends the current claims token to the controller. Local tokens and storage are not
        /// cleared here.
        /// </summary>
        public void Logout()
        {
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
