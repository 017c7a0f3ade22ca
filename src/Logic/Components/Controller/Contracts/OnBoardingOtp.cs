/*
 * An on-boarding OTP, empty by default, with an optional state.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnBoardingOtp
{
    public string Otp { get; set; } = string.Empty;
    public string? State { get; set; }
}
