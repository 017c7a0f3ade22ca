/*
 * Converts the controller's OTP initialization response into an IOtpSeed chosen by its Type
 * string. "Secret", "RadiusChallenge", "Push" and "Fido2" each map to a seed type that carries
 * only the response fields that kind uses, and the method logs which kind arrived. Matching is
 * exact and case-sensitive. Any other Type, including null, falls through to NoSeed, which keeps
 * just the input type; the log message treats that case as a user whose OTP seed is already
 * initialized.
 */
namespace Shared.Client.Logic.Components.Controller;

using Contracts;
using UserAction.Types.Otp;
using Debug;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
            case "RadiusChallenge":
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(
                    otpInitializationResponseContract.ResponseMessage,
                    otpInitializationResponseContract.State,
                    otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);
            case "Push":
                Log.Info("Push OTP received.");
                return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
