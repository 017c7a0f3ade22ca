namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The primary sign-in expired during on-boarding OTP; the login has to be restarted.
/// </summary>
public class OnBoardingLoginException : Exception
{
    public OnBoardingLoginException()
    {
    }
}
