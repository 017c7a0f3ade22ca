namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A new OTP secret to enroll, with its barcode and otpauth URL.
/// </summary>
public class SecretOtp : IOtpSeed
{
    public SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType)
    {
        Secret = secret;
        Barcode = barcode;
        OtpAuthUrl = otpAuthUrl;
        InputType = inputType;
    }

    public string Secret { get; }
    public string Barcode { get; }
    public string OtpAuthUrl { get; }
    public string InputType { get; }
}
