namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Native;

/// <summary>
/// Asks for a second factor: a code (with a secret to enroll or a RADIUS challenge shown), a
/// FIDO2 authenticator (with PIN) or a push approval, as the seed says.
/// </summary>
public class MfaAction : ProcessingAction
{
    public MfaAction(IOtpSeed? seed, string message, string? id = null, string? groupId = null)
        : base(id ?? Guid.NewGuid().ToString(), (seed as RadiusChallenge)?.Message ?? message, groupId)
    {
        Seed = seed;
    }

    public IOtpSeed? Seed { get; set; }
    public string? Otp { get; set; }
    public string? Pin { get; set; }
    public bool Fido2 { get; set; }
    public bool Push { get; set; }

    /// <summary>
    /// The OTP the answer gives: the authenticator's response to the challenge for FIDO2, "push"
    /// for a push approval, otherwise the typed code.
    /// </summary>
    public string GetOtp() => GetOtp(Seed, Otp, Pin, Fido2, Push);

    internal static string GetOtp(IOtpSeed? seed, string? otp, string? pin, bool fido2, bool push)
    {
        if (fido2 && seed is FIDO2Otp fido2Seed)
        {
            return Fido2Authenticator.Respond(fido2Seed.Challenge, fido2Seed.IsRegistrationFlow, pin);
        }
        return push ? "push" : otp ?? "";
    }
}
