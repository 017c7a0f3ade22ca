/*
 * OTP seed for FIDO2: the challenge string and whether the flow is a registration. It carries no
 * timeout.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string Challenge { get; }
    public bool IsRegistrationFlow { get; }
}
