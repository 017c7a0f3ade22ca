/*
 * Base for OTP seeds with a timeout. HandleOtpAsync sends that timeout, or 0 for other seeds.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public abstract class OtpSeedWithTimeout : IOtpSeed
{
    protected OtpSeedWithTimeout(int timeout)
    {
        Timeout = timeout;
    }

    public int Timeout { get; }
}
