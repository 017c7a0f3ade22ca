namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Result of a successful authentication at the controller.
/// </summary>
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums, string onBoardingCookie, List<string> dnsServers,
        List<string> dnsSearchDomains, bool blockLocalDnsRequests, bool enforceNetworkProfileAsDomain,
        PasswordWarningContract passwordWarning, int? inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceNetworkProfileAsDomain = enforceNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    public ClaimsToken ClaimsToken { get; }
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string? OnBoardingCookie { get; }
    public List<string> DnsServers { get; }
    public List<string> DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceNetworkProfileAsDomain { get; }
    public PasswordWarningContract? PasswordWarning { get; }
    public int? InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }
}
