namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class PushOtp : OtpSeedWithTimeout
{
    public PushOtp(bool sendPassword, int timeout) : base(timeout)
    {
        SendPassword = sendPassword;
    }

    /// <summary>
    /// The stored password is sent instead of a typed OTP.
    /// </summary>
    public bool SendPassword { get; }
}
