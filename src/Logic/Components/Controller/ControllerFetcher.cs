/*
 * Client for the controller's REST API. Each public call builds a bearer header from the caller's
 * claims token, sends it through the shared IRestFetcher using a "VERB:path" location string, and
 * maps the typed response contract into client objects. Every authentication response goes through
 * RequestAuthenticationResponse. There, script checksums and "runScript" on-demand claims are
 * dropped unless a verified DNS names JWT, signed with one of two embedded keys, names this
 * controller's hostname or its SHA-256 hash. The only mutable state is _oldController. It switches
 * OTP seed initialization from POST to GET for the rest of the instance's life once the controller
 * rejects POST.
 */
using System.Net;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using System.Text.Json;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Every request and upload goes through this fetcher. Dispose releases it.
        /// </summary>
        private IRestFetcher _fetcher;
        /// <summary>
        /// Controller hostname checked against the Names list of verified DNS names JWTs. Its
        /// SHA-256 hash is checked against their Hashes list.
        /// </summary>
        private string _hostname;

        #region URI
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// {0} is filled with the provider GUID by OldInitializeOtpSeed.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the log id and {1} the controller hostname. UploadLogsAsync inserts both with
        /// string.Format, as given.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";
        #endregion

        /// <summary>
        /// Set to true the first time POST OTP initialization throws HttpNotAllowedException.
        /// Nothing resets it, so every later InitializeOtpSeed call on this instance goes straight
        /// to the GET form.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect() => _fetcher.Connect();

        /// <summary>
        /// Null-conditional, so disposing with a null fetcher does nothing.
        /// </summary>
        public void Dispose() => _fetcher?.Dispose();

        /// <summary>
        /// Builds the header sent with authenticated calls. The device claims token is converted by
        /// TokenParser and added as UntrustedClaimsToken only when one is passed. Otherwise the
        /// contract carries the claims token alone.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(
            ClaimsToken claimsToken,
            DeviceClaimsToken? deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;
            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }

            var authorizationHeader = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract)
            };

            // Only the header length is logged, not the token itself.
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
            return authorizationHeader;
        }

        /// <summary>
        /// The contract is serialized to UTF-8 JSON bytes, Base64 encoded, and prefixed with
        /// "Bearer ". For example, 300 bytes of JSON become 400 Base64 characters, since 4 *
        /// ceil(300/3) = 400. With the 7-character prefix that gives the 407 that
        /// CreateAuthorizationHeader logs.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var jsonBlob = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(jsonBlob);
        }

        /// <summary>
        /// Every typed call except UploadLogsAsync goes through here. location carries the HTTP
        /// verb before a colon, such as "GET:/authorization/", and extraTimeout is passed to the
        /// fetcher unchanged. Only HttpNotAcceptableException is translated; every other exception
        /// reaches the caller as thrown.
        /// </summary>
        private TOut Request<TOut, TIn>(
            string location,
            TIn data,
            AuthorizationHeader? header = null,
            int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                // The 406 body is parsed into an error contract and attached, so callers can
                // report the API version mismatch.
                var error = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, error);
            }
        }

        /// <summary>
        /// Reset this connection
        /// </summary>
        public void ResetConnection() => _fetcher.ResetConnection();

        /// <summary>
        /// Verifies the verified DNS name JWT signature, and returns the parsed contract if valid.
        /// </summary>
        private static (VerifiedDnsNamesContract?, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            // The first key tried. A JWT verified with it is returned with the test flag false.
            const string publicKey =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                "-----END PUBLIC KEY-----";

            // Tried only after the first key fails with CryptographicException. Success returns
            // the test flag true, which makes the caller reject tokens valid for more than 7 days.
            const string publicTestKey =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                "-----END PUBLIC KEY-----";

            // The outer FormatException handler covers both verification attempts. A malformed JWT
            // is logged and ignored instead of aborting the loop in the caller.
            try
            {
                try
                {
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, publicKey), false);
                }
                catch (CryptographicException e)
                {
                    try
                    {
                        Log.Warn("Failed to verify Verified DNS Names JWT. " + e.Message + ". Will try with the test key.");
                        return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, publicTestKey), true);
                    }
                    catch (CryptographicException)
                    {
                        // e is still the exception from the first key, so this logs the original
                        // failure message, not the test-key one.
                        Log.Warn("Failed to verify Verified DNS Names JWT with the test key as well. " + e.Message + ". Ignoring it.");
                    }
                }
            }
            catch (FormatException e)
            {
                Log.Warn("Format error on Verified DNS Names JWT. " + e.Message + ". Ignoring it.");
            }

            // A null contract tells the caller to skip this JWT. The flag carries no meaning in
            // this case.
            return (null, false);
        }

        /// <summary>
        /// Returns true at the first JWT that verifies, is not expired, meets the test-key lifetime
        /// limit, and lists the hostname or its hash. An empty list, or one where every JWT fails a
        /// check, returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Computed once outside the loop and compared against each contract's Hashes. The
            // match depends on Crypto.ComputeSha256Hash producing the same text format the
            // controller put in the JWT.
            var hostnameHash = Crypto.ComputeSha256Hash(_hostname);

            Log.Debug("Validating Verified DNS Names JWTs for Controller Hostname. Hostname: " + _hostname + ", Hash: " + hostnameHash);
            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNamesContract, isTestJwt) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (verifiedDnsNamesContract != null)
                {
                    Log.Debug(
                        $"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNamesContract.Expiration}, " +
                        $"Names: {verifiedDnsNamesContract.Names.ToArrayString()}, Hashes: {verifiedDnsNamesContract.Hashes.ToArrayString()}");

                    // Expiration is compared against UTC now, so it must be a UTC time for this
                    // check to be correct.
                    if (verifiedDnsNamesContract.Expiration < DateTime.UtcNow)
                    {
                        Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                        continue;
                    }

                    if (isTestJwt)
                    {
                        // Example: a test-signed JWT expiring 10 days from now has TotalDays 10 >
                        // 7 and is skipped. One expiring in 3 days passes and still needs a
                        // hostname match.
                        var validDuration = verifiedDnsNamesContract.Expiration - DateTime.UtcNow;
                        if (validDuration.TotalDays > 7)
                        {
                            Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                            continue;
                        }
                    }

                    if (verifiedDnsNamesContract.Names.Contains(_hostname) || verifiedDnsNamesContract.Hashes.Contains(hostnameHash))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Posts the contract to location and parses the claims token. It then enforces the script
        /// rule before building AuthenticationData, so every authentication path returns data
        /// already filtered.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(
            TContract authenticationContract,
            AuthorizationHeader? authorizationHeader,
            string location,
            int extraTimeout = 0)
        {
            var response = Request<AuthenticationResponseContract, TContract>(
                "POST:" + location, authenticationContract, authorizationHeader, extraTimeout);

            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            var onDemandClaims = response.OnDemandClaims;
            var deviceScriptChecksums = response.DeviceScriptChecksums;

            // Do not accept scripts if missing or invalid verified DNS Names and Device Claim Scripts
            if (deviceScriptChecksums.Count > 0)
            {
                // The DNS JWTs are checked only when the controller sent script checksums. With
                // zero checksums, onDemandClaims, including any "runScript" ones, are returned
                // unfiltered.
                if (response.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Only claims whose Command is exactly "runScript" are removed; other
                    // on-demand claims stay. The checksums are replaced with an empty list rather
                    // than null.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }
            
            // Every other response field is passed through without checks.
            return new AuthenticationData(claimsToken, onDemandClaims,
                deviceScriptChecksums, response.OnBoardingCookie, response.DnsServers, response.DnsSearchDomains,
                response.BlockLocalDnsRequests, response.EnforceWindowsNetworkProfileAsDomain, response.PasswordWarning,
                response.InactivityTimeoutMinutes, response.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// The current form sends the user password and provider id in a POST body. After a
        /// rejection, or if _oldController is already set, it falls back to the GET form.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                return Request<OtpInitializationResponseContract, object>(
                    "POST:" + UriInitializeOtpSeedPost,
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString(),
                    },
                    authorizationHeader).ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // The flag is set before retrying, so later calls skip the POST that is known to
                // fail.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// GET form: the provider id goes in the query string and the password is not sent. Used
        /// only by InitializeOtpSeed.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            return Request<OtpInitializationResponseContract, object>(
                "GET:" + string.Format(UriInitializeOtpSeedGet, providerId), null, authorizationHeader).ToSeed();
        }

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");

            // The on-boarding cookie is assigned even when null, replacing whatever the provider's
            // contract held.
            var credentials = provider.CreateAuthenticationContract(deviceInfo);
            credentials.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader? header = null;
            // Will be available if someone login an second time while connected. Have to refresh it.
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            return RequestAuthenticationResponse(credentials, header, UriAuthentication);
        }

        /// <summary>
        /// Sends the current token as the bearer header with no body. Only the ClaimsToken field of
        /// the response is used, and it is not run through the script filtering in
        /// RequestAuthenticationResponse.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var authenticationHeader = CreateAuthorizationHeader(claimsToken);
            var response = Request<AuthenticationResponseContract, AuthTokenContract>(
                "GET:" + UriAuthenticationRefresh, null, authenticationHeader).ClaimsToken;
            return TokenParser.ParseClaimsToken(response);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
        {
            // Passed to the fetcher as extra time for the authorization call; the unit is whatever
            // IRestFetcher uses.
            var extraTimeout = 5;
            try
            {
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var response = Request<AuthorizationResponseContract, AuthTokenContract>(
                    "GET:" + UriAuthorization, null, authorizationHeader, extraTimeout);
                return TokenParser.ParseAuthorizationData(response);
            }
            catch (ArgumentNullException)
            {
                // Logs the device claims token alongside the failure before rethrowing the same
                // exception unchanged.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Sent without an authorization header, because on-boarding starts before the device has a
        /// claims token.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            return Request<OtpInitializationResponseContract, LoginContract>(
                "POST:" + UriInitializeOnBoardingOtpSeed, authenticationContract, null).ToSeed();
        }

        /// <summary>
        /// Login using OTP during on-boarding phase
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var credentials = provider.CreateAuthenticationContract(deviceInfo);
            // The OTP and the RADIUS state from the previous step travel together inside the
            // credentials contract.
            credentials.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader? header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            return RequestAuthenticationResponse(credentials, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// Returns only the claims token, although the response still passes through the script
        /// filtering in RequestAuthenticationResponse.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // If OtpRequestInformation.State is not null or not empty.
            OtpContract otpContract = string.IsNullOrEmpty(info.State)
                ? new OtpContract() {ClaimSuffix = info.RemedyProperties.ClaimSuffix, Otp = info.Otp, ProviderId = info.RemedyProperties.ProviderId}
                : new RadiusOtpContract() {ClaimSuffix = info.RemedyProperties.ClaimSuffix, Otp = info.Otp, ProviderId = info.RemedyProperties.ProviderId, State = info.State};
            return RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // ProviderId is sent as null when it is Guid.Empty, and as the GUID string otherwise.
            var enterPasswordContract = new EnterPasswordContract()
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };

            return RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        /// Posts the public key for signing. Returns null when the fetcher returns a null response.
        /// </summary>
        public string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var publicKeyContract = new PublicKeyContract() { PublicKey = publicKey };
            var response = Request<CertificateContract, PublicKeyContract>(
                                        "POST:" + UriSignCertificate,
                                        publicKeyContract, authorizationHeader);
            return response?.Certificate;
        }

        public string? GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // Sent without an authorization header.
            var response = Request<CertificateContract, object>("GET:" + UriCaCertificate, null);
            return response?.Certificate;
        }

        public string? GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var response = Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, authorizationHeader);
            return response?.Certificate;
        }

        /// <summary>
        /// A 404 maps to null for an unknown provider name. Other exceptions, including
        /// IOException, propagate, unlike in GetProviderById. The name is escaped so it stays a
        /// single path segment.
        /// </summary>
        public ProviderNameObject? GetProviderByName(string name)
        {
            try
            {
                return Request<ProviderNameObject, object>(
                    "GET:" + UriProviderNames + Uri.EscapeDataString(name),
                    null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject? GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>(
                    "GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()),
                    null);
            }
            catch (Exception e) when (e is HttpNotFoundException or IOException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // Each name is URL-encoded and repeated as a name parameter. For example, ["a b", "c"]
            // gives "?name=a+b&name=c". An empty sequence still sends "?name=" with no value.
            return Request<DeviceScriptFilesContract, object>("GET:" + UriDeviceScriptsDownload + "?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)), null, authorizationHeader).Data;
        }

        /// <summary>
        /// Goes to the fetcher directly, not through Request, so a 406 here is not translated into
        /// ControllerApiVersionIncompatibleException.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var location = string.Format(UriUploadLogs, id, controllerHostname);
            await _fetcher.UploadAsync(location, filePath, authorizationHeader).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            // Not utilizing the response from the controller
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // The response is requested as object and discarded. Failures still surface as
            // exceptions from the fetcher.
            _ = Request<object, object>("POST:" + UriLogout, null, authorizationHeader);
        }
    }
}
