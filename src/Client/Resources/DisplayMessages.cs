namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user.
/// </summary>
public static class DisplayMessages
{
    public static string ControllerConnectionError => "Could not connect to the Controller. Please check your network connection.";
    public static string InternalError => "An internal error occurred. Please try again later.";
    public static string InvalidClaimsToken => "Your session is no longer valid. Please sign in again.";
    public static string SamlFailed => "SAML authentication failed.";
    public static string CertificateFailed => "Certificate authentication failed.";
    public static string InvalidPassword => "The password is not valid.";
    public static string InvalidCertificateError => "The Controller certificate is not valid.";
    public static string ApiIncompatibleError => "This client version is not compatible with the Controller.";
    public static string NotAController => "The server is not a Controller.";
    public static string InvalidIdentityProvider => "The identity provider does not exist on the Controller.";
    public static string NoEntitlementToken => "You are not entitled to access any site.";
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string LicenseError => "The license limit of the Controller has been reached. Please contact your administrator.";
    public static string LoginFailed => "Sign in failed.";
    public static string InvalidOtp => "The one-time password is not valid.";
    public static string PushFailed => "The push notification was declined or has expired.";
    public static string Fido2Failed => "The security key authentication failed.";
    public static string OnBoardingFailedError => "Device on-boarding failed. Please contact your administrator.";
}
