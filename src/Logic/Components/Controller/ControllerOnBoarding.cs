namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

public static class ControllerOnBoarding
{
    /// <summary>
    /// Secure-storage key of the on-boarding cookie; null when no key can be built from the
    /// provider (only credentials name the user before signing in).
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        => provider is CredentialProvider credentialProvider
            ? DistinguishedOnBoardingCookieKey(caCertificate, credentialProvider.Credentials.Username, deviceInfo)
            : null;

    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
        => string.IsNullOrEmpty(username) ? null : $"{GetOnBoardingPrefix(caCertificate)}{username}/{deviceInfo.Id}";

    /// <summary>
    /// Per-CA prefix of the on-boarding cookie keys.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate) => $"onboarding/{caCertificate.GetSha256ThumbprintLower()}/";
}
