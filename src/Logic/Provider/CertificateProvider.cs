/*
 * Holds the CA and VPN client certificates for a controller connection, taking each from secure
 * storage when it is there and from the controller otherwise. Every assignment through the
 * CaCertificate or VpnCertificate setter raises the matching update event, so listeners see each
 * change, including null. A new VPN certificate is made in three steps: a fresh key pair is
 * generated, the controller signs its public key, and the SSL provider combines the key pair with
 * the signed result before it is stored. CertificationForceUpdate can make the next VPN retrieval
 * skip the stored certificate, and a successful signing resets it to NoUpdate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;
        
        /// <summary>
        /// Backing fields; they are written only through the properties, so the update events fire
        /// on each change.
        /// </summary>
        private string _caCertificate;
        private string _vpnCertificate;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }
        
        /// <summary>
        /// These events fire on every set, even when the new value equals the old one.
        /// </summary>
        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        public string CaCertificate
        {
            get => _caCertificate;
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }
        
        /// <summary>
        /// When this is VpnCert, RetrieveVpnCertificate ignores any stored client certificate and
        /// requests a new one.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // The setter is private, so VPN certificate changes only come from retrieval or
            // CleanLoginTokens.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Convenience overload that supplies a new SslProvider for key generation and certificate
        /// assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) 
            : this(secureStorage, tokenProvider, new SslProvider())
        {
        }

        /// <summary>
        /// Has three outcomes. If a certificate is stored for the host, it becomes CaCertificate
        /// and null is returned. If nothing is stored and throwIfNotStoredInSystem is set, it
        /// throws. Otherwise the controller's certificate is fetched, set and returned. Lookup uses
        /// the storage argument rather than the injected one.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
        {
            // Always prefer CA certificate in storage if it exists to ensure that we are not overriding the admin with another certificate
            var caCertificateInStorage = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
            // An empty stored string counts the same as no certificate.
            if (!string.IsNullOrEmpty(caCertificateInStorage))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = caCertificateInStorage;
                
                // Don't return certificate, as it will fail to connect (Windows Only)
                return null;
            }

            if (throwIfNotStoredInSystem)
            {
                Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(false);
            }

            Log.Info($"No CA certificate found in storage. Retrieving from controller.");
            // The fetched certificate is not persisted here; StoreCaCertificate does that
            // separately.
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        /// <summary>
        /// A 404 from the fetcher means there is no next certificate. Any other exception
        /// propagates to the caller.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                var nextCertificate = fetcher.GetNextCaCertificate();

                Log.Info("Received a next CA certificate. Storing it.");
                // Stored by host only; CaCertificate itself is left unchanged.
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCertificate);
            }
            catch (HttpNotFoundException)
            {
                // Keep current CA certificate
                Log.Info("No next CA certificate in the system.");
            }
        }

        /// <summary>
        /// Keeps the controller's CA, once verified, for its host: RetrieveCaCertificate prefers it
        /// from then on.
        /// </summary>
        public void StoreCaCertificate(ControllerUrl controllerUrl, string caCertificate)
        {
            Log.Info($"Storing the CA certificate of '{controllerUrl.Url.Host}'.");
            _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, caCertificate);
        }

        /// <summary>
        /// Setting VpnCertificate to null raises OnVpnCertificateUpdated. The stored client
        /// certificate stays in storage.
        /// </summary>
        public void CleanLoginTokens()
        {
            VpnCertificate = null;
            // Don't clear the CA certificate when disconnecting, since this is the same cert as on controller.
        }
        
        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key. When it has one, the name falls
        /// back to the site Id if SpaKeyName is null.
        /// </summary>
        public SpaConfig GetSpa(Tokens.EntitlementToken entitlementToken)
        {
            var spa = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spa.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spa.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spa;
        }
        
        /// <summary>
        /// Returns true when a stored certificate is used or a new one is signed, and false only
        /// when signing fails.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
        {
            // Needs a non-null ClaimsToken; the distinguished name is used only in log messages.
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var clientCertificateInStorage = storage.FetchClientCertificate(storageName);
            if (!string.IsNullOrEmpty(clientCertificateInStorage) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = clientCertificateInStorage;
                Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
                return true;
            }
            
            // No matching VPN certificate found. Generate new key pair, then sign a certificate with the controller who will create a VPN certificate for it.
            Log.Info(VpnCertificate == null ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair." :
                $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
            var keyPair = _sslProvider.GenerateKeyPair();
            Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");
            if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                // Falls back to the stored value, which may be null or empty.
                // CertificationForceUpdate is left as it was, so a forced update is tried again on
                // the next call.
                VpnCertificate = clientCertificateInStorage; // Use cert from storage, if it exists
                return false;
            }
                    
            Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
            Log.Debug(vpnCertificate);
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info($"VPN certificate retrieved for {distinguishedName}.");
            VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
            // Persists the combined certificate, not the raw signed one, under storageName.
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }
        
        /// <summary>
        /// A null result from the fetcher is treated as a signing failure.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            return vpnCertificate != null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token there is no distinguished name to build the storage name, so
            // nothing is removed.
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(certificateStorageName);
        }
  
    }
}
