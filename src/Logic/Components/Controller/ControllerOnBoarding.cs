namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;

public static class ControllerOnBoarding
{
    /// <summary>
    /// Secure-storage key of the on-boarding cookie; null when no key can be built from the provider.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        => throw new NotImplementedException();

    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
        => throw new NotImplementedException();

    /// <summary>
    /// Per-CA prefix of the on-boarding cookie keys.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate) => throw new NotImplementedException();
}
