/*
 * RADIUS challenge seed: prompt text, input type, the inherited timeout, and an optional State
 * that HandleOtpAsync sends back with the answer.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge : OtpSeedWithTimeout
{
    public RadiusChallenge(string message, string? state, int timeout, string inputType) : base(timeout)
    {
        Message = message;
        State = state;
        InputType = inputType;
    }

    public string Message { get; }
    public string? State { get; }
    public string InputType { get; }
}
