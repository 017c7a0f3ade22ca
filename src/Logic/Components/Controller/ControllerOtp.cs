namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// User message for a rejected OTP, depending on the OTP kind and whether the input was invalid.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool isHttpErrorInvalidInput)
        => throw new NotImplementedException();
}
