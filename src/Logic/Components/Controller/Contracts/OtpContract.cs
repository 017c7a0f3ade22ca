/*
 * OTP answer for a claim: the suffix, the code and the provider's Guid id.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpContract
{
    public string ClaimSuffix { get; set; } = string.Empty;
    public string Otp { get; set; } = string.Empty;
    public Guid ProviderId { get; set; }
}
