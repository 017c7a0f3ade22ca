/*
 * Request to start an OTP: the provider id as a string and an optional password.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }
    public string ProviderId { get; set; } = string.Empty;
}
