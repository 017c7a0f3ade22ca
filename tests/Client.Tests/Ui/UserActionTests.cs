/*
 * Exercises the user-action flow: a ProviderHandler or a UserActionLifeCycleLogic adds actions to
 * a shared ActionCenter, and the test fills them in and submits them. Each test then checks what
 * the center still holds, what reached the provider or controller, and how often the center
 * announced a change. xUnit builds a new instance per test, so every test starts with an empty
 * ActionCenter, a fresh CredentialProvider and a zero update counter. The nested RemedyController
 * records the OTP request it is given and rejects it on demand, so one MFA test can cover both
 * outcomes.
 */
namespace Client.Tests.Ui;

using System.Text;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Cryptography;
using Xunit;

public class UserActionTests
{
    private readonly ActionCenter _actionCenter = new();
    private readonly CredentialProvider _provider = new();
    /// <summary>
    /// Counts raises of OnPendingConsumerActionsUpdatedAsync. The successful login test expects
    /// exactly two raises between adding the action and completing it.
    /// </summary>
    private int _updates;

    public UserActionTests() => _actionCenter.OnPendingConsumerActionsUpdatedAsync += () => { _updates++; return Task.CompletedTask; };

    /// <summary>
    /// Turns a test password into the SecureBytes form that CredentialsLoginAction takes for its
    /// Password.
    /// </summary>
    private static SecureBytes Secret(string value) => new(Encoding.UTF8.GetBytes(value));

    [Fact]
    public async Task SubmittedCredentialsLoginReachesTheSessionsSignIn()
    {
        Credentials? signedInWith = null;
        var processingMeanwhile = false;
        // The callback stands in for the sign-in step. It captures the provider's credentials and
        // the action's Processing flag at call time. This lets the asserts show that the typed
        // username and password were already on the provider and that Processing was true during
        // sign-in. Returning true reports success, which is expected to remove the action.
        await new ProviderHandler(_provider, false, _actionCenter).AddLoginActionAsync(action =>
        {
            signedInWith = _provider.Credentials;
            processingMeanwhile = action.Processing;
            return Task.FromResult(true);
        });
        var login = Assert.IsType<CredentialsLoginAction>(Assert.Single(_actionCenter.GetPendingConsumerActions()));

        login.Username = "alice";
        login.Password = Secret("s3cret");
        await login.SubmitWithLinksAsync();

        Assert.Equal("alice", signedInWith!.Username);
        Assert.Equal("s3cret", signedInWith.Password);
        Assert.True(processingMeanwhile);
        Assert.False(login.Processing);
        Assert.Empty(_actionCenter.GetPendingConsumerActions());
        Assert.Equal(2, _updates);
    }

    [Fact]
    public async Task WrongPasswordLeavesTheLoginActionWithTheError()
    {
        // Sign-in throws an ErrorMessageException with status 401. The test expects the same
        // action instance to stay registered under its Id, with the message as Error and
        // Processing reset to false.
        var login = await new ProviderHandler(_provider, false, _actionCenter).AddLoginActionAsync(_ => throw new ErrorMessageException("Invalid password", 401));
        ((CredentialsLoginAction)login).Password = Secret("wrong");

        await login.SubmitWithProcessingAsync();

        Assert.Same(login, _actionCenter.GetUserActionFromId(login.Id));
        Assert.Equal("Invalid password", login.Error?.Message);
        Assert.False(login.Processing);
    }

    [Fact]
    public async Task MessageOfTheDayIsDismissedByIdAndAnUnknownIdIsRefused()
    {
        // Only the action center and the provider factory take part in these calls. The remaining
        // two arguments are null!, and the fourth is the remedy handler used in the OTP test.
        var lifeCycle = new UserActionLifeCycleLogic(_actionCenter, () => _provider, null!, null!);
        await lifeCycle.ConsumeAsync(MotdConsumable.GetFullScreen("controller.local", "Welcome"));
        // The message of the day is registered under the fixed id "message-of-the-day". Lookup by
        // that id finds it, while an unknown id returns null rather than throwing.
        var motd = Assert.IsType<MessageOfTheDayAction>(_actionCenter.GetUserActionFromId("message-of-the-day"));

        Assert.Null(_actionCenter.GetUserActionFromId("no-such-action"));
        await motd.SubmitAsync();

        Assert.Empty(_actionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task AnsweringOneRemedyOfAGroupAnswersTheGroup()
    {
        var lifeCycle = new UserActionLifeCycleLogic(_actionCenter, () => _provider, null!, null!);
        // The second argument is the action id and the third the group: a1 and a2 share group "g",
        // and b1 is in "h". Submitting a2 is expected to remove a1 as well, leaving only b1
        // pending.
        await lifeCycle.HandleDisplayMessageAsync(new RemedyDisplayMessage("First", "a1", "g"));
        await lifeCycle.HandleDisplayMessageAsync(new RemedyDisplayMessage("Second", "a2", "g"));
        await lifeCycle.HandleDisplayMessageAsync(new RemedyDisplayMessage("Other", "b1", "h"));

        await ((DisplayMessageAction)_actionCenter.GetUserActionFromId("a2")!).SubmitAsync();

        Assert.Equal("b1", ((UserAction)Assert.Single(_actionCenter.GetPendingConsumerActions())).Id);
    }

    [Fact]
    public async Task TokenRenewalIsQueuedAndCallsBackOnTheAnswer()
    {
        // The renewal action only changes the password. The username has to come from the
        // credentials already on the provider, giving ("alice", "new") after submit.
        _provider.Credentials = new Credentials { Username = "alice", Password = "old" };
        var renewed = 0;
        var lifeCycle = new UserActionLifeCycleLogic(_actionCenter, () => _provider, null!, null!);
        // The callback counts its calls; submitting the renewal must invoke it exactly once.
        await lifeCycle.ConsumeAsync(new TokenRenewalConsumable(() => renewed++));
        var renewal = Assert.IsType<RenewCredentialsAction>(Assert.Single(_actionCenter.GetPendingConsumerActions()));

        renewal.Password = "new";
        await renewal.SubmitAsync();

        Assert.Equal(1, renewed);
        Assert.Equal(("alice", "new"), (_provider.Credentials.Username, _provider.Credentials.Password));
        Assert.Empty(_actionCenter.GetPendingConsumerActions());

        // A failed renewal asks again, with the error.
        await lifeCycle.TokenRenewalResultAsync(new ErrorMessage("Invalid password"));
        var again = Assert.IsType<RenewCredentialsAction>(Assert.Single(_actionCenter.GetPendingConsumerActions()));
        Assert.Equal("Invalid password", again.Error?.Message);
        // A null result counts as success and removes the re-queued renewal action.
        await lifeCycle.TokenRenewalResultAsync(null);
        Assert.Empty(_actionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task OtpRemedyAnswersGoToTheControllerAsTheSeedAsks()
    {
        // The seed handed out by InitializeOtpSeed decides how the answer is encoded. Without
        // Fido2 the typed code is sent as-is; with Fido2 the controller receives a signed JSON
        // response over the challenge text "challenge-1".
        var controller = new RemedyController { Seed = new FIDO2Otp("challenge-1", true) };
        var lifeCycle = new UserActionLifeCycleLogic(_actionCenter, () => _provider, null!, controller);
        var properties = new RemedyProperties("otp", Guid.NewGuid(), "Key");
        await lifeCycle.HandleOtpAsync(new RemedyOtp("Touch your key", properties, "r1"));
        var mfa = (MfaAction)_actionCenter.GetUserActionFromId("r1")!;

        // A rejected answer keeps the prompt with the controller's message.
        controller.Reject = "Invalid OTP";
        mfa.Otp = "123456";
        await mfa.SubmitWithProcessingAsync();
        // The rejected first submit still reached the controller, with the typed code and FIDO2
        // false. The action keeps the prompt, with the thrown message as its Error.
        Assert.Equal(("123456", false, "Invalid OTP"), (controller.Sent!.Otp, controller.Sent.FIDO2, mfa.Error?.Message));
        Assert.False(mfa.Processing);

        controller.Reject = null;
        mfa.Fido2 = true;
        mfa.Pin = "1234";
        await mfa.SubmitWithProcessingAsync();

        Assert.Empty(_actionCenter.GetPendingConsumerActions());
        Assert.True(controller.Sent.FIDO2);
        Assert.Same(properties, controller.Sent.RemedyProperties);
        // The FIDO2 answer is JSON with a base64 SubjectPublicKeyInfo "publicKey" and a base64
        // "signature". Verifying the ECDSA SHA-256 signature over the UTF-8 bytes of the seed's
        // challenge ties the response to this seed.
        var response = JsonDocument.Parse(controller.Sent.Otp).RootElement;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(response.GetProperty("publicKey").GetString()!), out _);
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("challenge-1"), Convert.FromBase64String(response.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256));
        Assert.True(response.GetProperty("userVerified").GetBoolean());
    }

    /// <summary>
    /// Returns Seed for any provider. It stores each OtpRequestInformation in Sent before deciding,
    /// so a rejected request can still be inspected. A null Reject accepts; otherwise it throws
    /// ErrorMessageException with that text. ValidateEnterPassword throws NotSupportedException
    /// because no test reaches it.
    /// </summary>
    private class RemedyController : IRemedyActionHandler
    {
        public IOtpSeed? Seed;
        public string? Reject;
        public OtpRequestInformation? Sent;

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            otpSeed = Seed!;
            return true;
        }

        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Sent = info;
            return Reject == null ? Task.CompletedTask : throw new ErrorMessageException(Reject);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage) => throw new NotSupportedException();
    }
}
