/*
 * Contract for the holder of a session's CA and VPN certificates. It retrieves them through
 * fetchers, using secure storage where given, and stores a CA per controller URL. It raises an
 * event for each kind of certificate and derives an SPA config from an entitlement token. It can
 * also clean login tokens and remove the client certificate for a controller.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    string CaCertificate { get; set; }
    string VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }

    void CleanLoginTokens();

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    void StoreCaCertificate(ControllerUrl controllerUrl, string caCertificate);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
