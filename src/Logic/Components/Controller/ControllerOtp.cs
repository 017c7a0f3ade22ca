namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Resources;

public static class ControllerOtp
{
    /// <summary>
    /// User message for a rejected OTP, depending on the OTP kind and whether the input was invalid.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool isHttpErrorInvalidInput)
    {
        if (!isHttpErrorInvalidInput)
        {
            return DisplayMessages.InternalError;
        }
        return push ? DisplayMessages.PushFailed : fido2 ? DisplayMessages.Fido2Failed : DisplayMessages.InvalidOtp;
    }
}
