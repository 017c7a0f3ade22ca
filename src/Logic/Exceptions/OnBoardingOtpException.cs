namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// On-boarding needs a one-time password before the login can go on.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public OnBoardingOtpException()
        : base("A one-time password is required for on-boarding.")
    {
    }

    public string? OtpMessage { get; set; }
    public string? Username { get; set; }
}
