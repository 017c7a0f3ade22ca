namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The second factor the controller asks for during sign-in, answered like MfaAction.
/// </summary>
public class OnboardingOtpLoginAction : OnboardingLoginAction
{
    public string? OtpMessage { get; set; }
    public IOtpSeed? Seed { get; set; }
    public string? Otp { get; set; }
    public string? Pin { get; set; }
    public bool Fido2 { get; set; }
    public bool Push { get; set; }

    public string GetOtp() => MfaAction.GetOtp(Seed, Otp, Pin, Fido2, Push);
}
