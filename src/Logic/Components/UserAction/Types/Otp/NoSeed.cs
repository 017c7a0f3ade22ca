namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's OTP is already set up; only the input type is known.
/// </summary>
public class NoSeed : IOtpSeed
{
    public NoSeed(string inputType)
    {
        InputType = inputType;
    }

    public string InputType { get; }
}
