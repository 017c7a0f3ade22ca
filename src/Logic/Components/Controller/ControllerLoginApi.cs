using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using DnsClient;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Utility.Linq;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        /// <summary>
        /// Holds the API used to communicate with the controller.
        /// </summary>
        private IControllerApi controllerApi;

        /// <summary>
        /// Holds the provider of the CA certificate and login tokens.
        /// </summary>
        private ICertificateProvider certificateProvider;

        /// <summary>
        /// Holds the secure storage.
        /// </summary>
        private ISecureStorage secureStorage;

        /// <summary>
        /// Holds the provider of the claims token and authorization data.
        /// </summary>
        private ITokenProvider tokenProvider;

        /// <summary>
        /// Holds the value of whether the setting for requiring a certificate to exist in the Operating System`s certificate store or not.
        /// </summary>
        private readonly bool requireCaCertificateInSystemStorage;

        /// <summary>
        /// Holds the value of the controller url of the controller server that should be communicated with.
        /// </summary>
        private ControllerUrl _controllerUrl;

        /// <summary>
        /// Holds the value of the Identity Provider for the controller <see cref="_controllerUrl"/>
        /// </summary>
        private IdentityProvider _identityProvider;

        /// <summary>
        /// Timeout used to check for DNS response.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage,
            ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            this.controllerApi = controllerApi;
            this.certificateProvider = certificateProvider;
            this.secureStorage = secureStorage;
            this.tokenProvider = tokenProvider;
            this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            // A two-second limit is shared by both DNS checks. A slow resolver is therefore
            // reported as unresponsive rather than delaying the caller.
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Raised to ask whether a collective failover should be performed.
        /// </summary>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

        /// <summary>
        /// Evaluates whether a collective failover has been approved. In such
        /// case, only throws an exception informing that a collective failover
        /// is pending and we should quit.
        /// </summary>
        /// <returns> An empty task. </returns>
        private async Task TriggerFailoverAsync()
        {
            // The handlers are asked whether to fail over. A true result stops the current
            // operation by throwing here.
            var isFailoverrequired = await OnCollectiveFailoverTriggeredAsync.InvokeAsync().ConfigureAwait(false);

            if (isFailoverrequired)
            {
                // When this throws, the caller's next throw statement never runs. The failover
                // exception takes the place of the error message the caller would have raised.
                throw new CollectiveFailoverPendingException();
            }
        }

        /// <summary>
        /// Reset the current entitlementToken
        /// </summary>
        private void CleanLoginTokens()
        {
            tokenProvider.ClaimsToken = null;
            tokenProvider.AuthorizationData = null;
            certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Verifies that a controller URL is set and, if checkAll is true, that an Identity Provider is set as well.
        /// </summary>
        /// <param name="checkAll">
        /// Determines whether the Identity Provider is checked in addition to the controller URL.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the preconditions fail.
        /// </exception>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error(message: "Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error(message: "Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns a value indicating whether Api is initializated to login process.
        /// </summary>
        public bool IsControllerInitialized() => (_controllerUrl != null) && (_identityProvider != null) && controllerApi.IsInitialized;

        /// <summary>
        /// Initializes the API with the first time connection to the controller to be used for login process.
        /// </summary>
        /// <param name="controllerUrl">Controller url to connect with.</param>
        /// <param name="caFingerprint">Fingerprint of the CA used to verify the Controller cert.</param>
        /// <param name="identityProviderName">Identity Provider name.</param>
        /// <param name="identityProvider">Initialized <see cref="IdentityProvider" /> given by <paramref name="identityProviderName"/>.</param>
        /// <param name="newCertificate">New certificate (as string). A value of null when no new certificate available.</param>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
        {
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);

            // Fingerprint verification runs only when a new CA certificate was retrieved. When the
            // stored CA was used, or newCertificate was cleared after a next-CA migration, this
            // block is skipped.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate without an expected fingerprint is rejected rather than
                // trusted. A rejected certificate resets the API, so it is not left initialized with it.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn(message: "No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    CleanUp();
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                var controllerCertSha256ThumbprintLower = newCertificate.GetSha256ThumbprintLower();

                if (!CheckFingerprints(controllerCertSha256ThumbprintLower, caFingerprint, nextCaFingerprint,
                    out newCertificateFingerprint))
                {
                    // This clears the value CheckFingerprints assigned on failure, so callers
                    // never receive a fingerprint that did not match.
                    newCertificateFingerprint = null;
                    Log.Warn(message: "CA fingerprint does not match the one from the URL. " +
                                      $"URL: {caFingerprint}, Controller: {controllerCertSha256ThumbprintLower}\n" +
                                      $"Full Certificate: {newCertificate}");
                    CleanUp();
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info(message: "CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info(message: $"Identity Provider {identityProviderName} found.");
            // The field is set only after the fetch succeeds. A failed fetch leaves the earlier
            // identity provider unchanged.
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Checks caFingerprintOnController against the URL fingerprint, if not available then against the next URL
        /// fingerprint.
        /// </summary>
        /// <param name="caFingerprintOnController">CA cert fingerprint from controller.</param>
        /// <param name="caFingerprint">Fingerprint of the new CA cert from the URL.</param>
        /// <param name="nextCaFingerprint">Fingerprint of the next CA cert from the URL.</param>
        /// <returns>True if one of the URL fingerprints matches.</returns>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            // A match on the current fingerprint wins. The comparison ignores case, so upper-case
            // fingerprints taken from a URL still match the lower-case thumbprint. A null
            // caFingerprint simply fails this test.
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            // The out value is set to nextCaFingerprint even when the method returns false, so
            // callers must discard it on failure, as InitializeController does.
            matchingFingerprint = nextCaFingerprint;
            // An empty or null next fingerprint never matches, so an absent next CA cannot be
            // accepted by accident.
            return !string.IsNullOrEmpty(nextCaFingerprint) && (caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Sets a new controller for the APIs from an storage URL.
        /// </summary>
        /// <param name="controllerUrl">Controller url to connect with.</param>
        /// <param name="newCertificate">New certificate (as string). A value of null when no new certificate available.</param>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                newCertificate = certificateProvider.RetrieveCaCertificate(controllerUrl, controllerApi, secureStorage, requireCaCertificateInSystemStorage);

                // Initialize Api with the provider CA.
                try
                {
                    // When no new certificate was retrieved, the API is initialised with the CA
                    // already held by the certificate provider.
                    controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException ex)
                {
                    // After a failed initialisation, the retrieved certificate is dropped. This
                    // makes InitializeController skip fingerprint checking for a certificate that
                    // was not used.
                    newCertificate = null;

                    // Initialisation continues only when the CA itself was invalid and switching
                    // to the next CA succeeded. Any other certificate failure ends the first
                    // connection.
                    if (!ex.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException ex)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException ex)
            {
                // A status below 500 means the host answered but rejected the request, so it is
                // reported as not being a controller. Statuses of 500 and above are reported as
                // internal errors.
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                    $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Fetch Identity provider.
        /// </summary>
        /// <param name="identityProviderName">Identity Provider name.</param>
        /// <returns>Initialized <see cref="IdentityProvider" /> given by <paramref name="identityProviderName"/>.</returns>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var identityProviderContract = controllerApi.FetchIdentityProviderByName(identityProviderName);

                // A null contract means the named provider does not exist on the controller. This
                // is reported separately from transport errors.
                if (identityProviderContract == null)
                {
                    Log.Info(message: $"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(identityProviderContract);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                    $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Login with selected IdP against the controller.
        /// </summary>
        /// <param name="loginData">Data to login.</param>
        /// <param name="displayMessages">Display string specific for each client type.</param>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the controller URL is required here, because the identity provider is taken
            // from loginData on the next line.
            IsOperationValid();

            // The updated IdP information retrieved from controller.
            _identityProvider = loginData.IdentityProvider;

            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            try
            {
                // The order matters. Claims are obtained first, then entitlement tokens, then the
                // VPN certificate, and each step relies on the one before having succeeded.
                await LoginControllerAsync(loginData, displayMessages)
                    .ConfigureAwait(continueOnCapturedContext: false);

                await RetrieveEntitlementTokenAsync(loginData)
                    .ConfigureAwait(continueOnCapturedContext: false);

                await UpdateVpnTokenAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                Log.Debug(message: "Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // Every failure path clears tokens, so a login that fails partway never leaves
                // claims, authorisation data or CA login tokens from the attempt behind.
                CleanLoginTokens();
                throw new ErrorMessageException(message: DisplayMessages.NoEntitlementToken);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info(message: "Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Log.Debug(message: "Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info(message: "Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                // The on-boarding OTP request is passed up unchanged. The caller is expected to
                // collect the OTP and call LoginWithOnBoardingOtpAsync.
                throw;
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Login using on boarding OTP against the controller.
        /// </summary>
        /// <param name="loginData">Data to login.</param>
        /// <param name="otp">The OTP to complete the login.</param>
        /// <param name="isCanceled">Function to know whether the login request has been canceled or not.</param>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            // Both the URL and the identity provider must already be set. No provider is taken
            // from loginData on this path.
            IsOperationValid(checkAll: true);

            try
            {
                var response = await controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // The response may be null, in which case no password warning is added.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                await RetrieveEntitlementTokenAsync(loginData)
                    .ConfigureAwait(continueOnCapturedContext: false);

                await UpdateVpnTokenAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                Log.Debug(message: "Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException) when (loginData.IdentityProvider is SamlProvider)
            {
                // do nothing with No Entitlement exception in this case, just rethrow for handling at client side
                throw;
            }
            catch (NoEntitlementException)
            {
                // Rethrow other Identity Provider to be handled in GUI
                throw new ErrorMessageException(message: DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(message: DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(ex.Message);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException)
            {
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException ex)
            {
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
            }
            catch (FormatException ex)
            {
                Log.Error(message: $"JSON parsing error. {ex}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Get provider details.
        /// </summary>
        /// <param name="providerName">The provider to retrieve.</param>
        /// <returns>An asynchronous task with the provider details.</returns>
        public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            try
            {
                Log.Info(message: $"Fetching provider details for '{providerName}'.");
                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException ex)
            {
                // Only an invalid CA with a successful switch to the next CA is retried. The retry
                // runs once, and its exceptions leave this method unhandled.
                if (!ex.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(ex.Message);
                }

                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(continueOnCapturedContext: false);
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(continueOnCapturedContext: false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Login against the controller.
        /// </summary>
        /// <param name="loginData">Data needed to log in.</param>
        private async Task LoginControllerAsync([NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");

            // Clean old CA tokens if there are any
            certificateProvider.CleanLoginTokens();

            try
            {
                var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(continueOnCapturedContext: false);

                if (response == null)
                {
                    // A null response is turned into an ArgumentException. The ArgumentException
                    // handler below then triggers failover and shows the administrator message.
                    throw new ArgumentNullException(nameof(response));
                }

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException ex)
            {
                // As in GetProviderDetailsAsync, the claims request is repeated once after
                // migrating to the next CA. Failures of the retry are not handled by the handlers
                // below.
                if (!ex.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(continueOnCapturedContext: false);

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // A redirect is passed up unchanged so the generic HttpException handler does not
                // wrap it or trigger failover.
                throw;
            }
            catch (HttpNotAcceptableException ex)
            {
                // A 406 response is treated as an API version mismatch. Failover is offered first,
                // and LoginAsync then maps the mismatch to its display message.
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);

                // remove some per user information from the idp.
                _identityProvider.DiscardToken(true);

                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // A 412 response carries an on-boarding error in its body. An OTP requirement
                // becomes OnBoardingOtpException, and anything else becomes a generic on-boarding
                // failure.
                var innerError = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);

                if (innerError.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = innerError.OtpMessage,
                        Username = innerError.Username,
                    };
                }

                Log.Warn(message: $"On-boarding failed on the controller '{_controllerUrl}'. " + innerError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException ex)
            {
                // Cryptographic failures are shown to the user directly, with no failover, since
                // another controller would not change the local result.
                throw new ErrorMessageException(ex.Message);
            }
            catch (ArgumentException ex)
            {
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
            }
            catch (FormatException ex)
            {
                Log.Error(message: $"JSON parsing error. {ex}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Generate a PasswordWarning consumable and add it to the list of consumables needed for login (if password warning is available).
        /// </summary>
        /// <param name="loginData">The login data object.</param>
        /// <param name="passwordWarning">The password warning contract containing message and expiration date data.</param>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Retrieve an entitlement token from the currently connected controller.
        /// </summary>
        /// <param name="loginData">The login data object.</param>
        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            // This requires both URL and provider, so it can only follow a step that set the
            // provider.
            IsOperationValid(checkAll: true);

            try
            {
                Log.Info(message: "Getting entitlement tokens for the first time.");
                var authorizationData = await controllerApi.UpdateEntitlementTokensAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                // An empty token list is a normal response, not an error. It becomes
                // NoEntitlementException, which no handler here catches, so the caller decides how
                // to report it.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug(message: "Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                    return;
                }

                Log.Info(message: "No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                    $" Reason: {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpLicenseException ex)
            {
                // The license handler must stay before the HttpException handler, since that more
                // general handler would otherwise take it.
                Log.Warn(message: $"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.LicenseError, ex.StatusCode);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(ex.Message);
            }
            catch (FormatException ex)
            {
                Log.Error(message: $"JSON parsing error. {ex}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn(message: $"Claims token update failed: {ex.Message}");
                // An invalid claims token does not trigger failover, because another controller
                // would reject the same token.
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Update authentication data. E.g: set Motd lookup.
        /// </summary>
        /// <param name="loginData">The loginData to be updated.</param>
        /// <param name="authorizationData">The authentication data to used for update.</param>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                // The message of the day is keyed by the controller host, so it is shown full
                // screen.
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }

            // When ClientSettings is absent this sets null, overwriting any earlier value.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Retrieve a new VPN token from the currently connected controller.
        /// </summary>
        private async Task UpdateVpnTokenAsync()
        {
            IsOperationValid(checkAll: true);

            try
            {
                Log.Info(message: "Updating vpn certificate.");

                // A false result is not a transport error, so it fails the login without failover.
                if (controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug(message: "Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info(message: "Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                    $" Reason: {ex.Message}");

                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);

                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Generate a new OTP seed for current Identity Provider.
        /// </summary>
        /// <returns>Returns a IOtpSeed to the new seed.</returns>
        public IOtpSeed InitializeOnBoardingOtpSeed() => controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);

        /// <summary>
        /// Determines whether the current OS is Android or iOS.
        /// </summary>
        static bool IsMobile
            => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>
        /// Determines whether the current DNS call is responsive or not.
        /// </summary>
        /// <returns>Boolean -true, if DNS is responsive, otherwise false.</returns>
        public async Task<bool> IsDnsResponsive()
        {
            // On Android and iOS the platform resolver is used instead of DnsClient.
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }

            try
            {
                var lookup = new LookupClient();
                // Only an A query is sent. If _controllerUrl is null, the resulting exception is
                // caught below and reported as unresponsive.
                var question = new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN);
                // The cache is disabled so that a cached answer cannot make a dead resolver look
                // responsive.
                var options = new DnsQueryAndServerOptions { UseCache = false, Timeout = _dnsResponseTimeout };
                await lookup.QueryAsync(question, options);
                // Any completed query counts as responsive. The returned records are not
                // inspected.
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(message: $"DNS lookup failed: {ex.Message}");
                // Every failure, including a timeout or a missing URL, is reported as false and
                // never thrown.
                return false;
            }
        }

        /// <summary>
        /// Determines whether the DNS is responsive or not.
        /// </summary>
        /// <returns>Boolean -true, if DNS is responsive, otherwise false.</returns>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            var host = _controllerUrl?.Url?.Host;

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                // When the token cancels after the timeout, the lookup throws. That exception is
                // caught below and reported as unresponsive.
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);

                // On this path an empty address list counts as unresponsive, unlike the DnsClient
                // path.
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception ex)
            {
                Log.Debug(message: $"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resets the state of the object to its default values.
        /// </summary>
        public void CleanUp()
        {
            // Tokens are cleared first, then the URL and provider, so IsControllerInitialized
            // returns false afterwards and any later login must call InitializeController again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            controllerApi.CleanUp();
        }

        /// <summary>
        /// Performs cleanup operations and releases any resources used by the current instance of the class.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
    }
}
