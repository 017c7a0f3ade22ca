/*
 * Keeps the action center in step with what the controller and control channel ask of the user.
 * ConsumeAsync and the Handle methods turn incoming consumables and remedies into actions. Each
 * action's AnswerAsync sends the user's input to the controller through IRemedyActionHandler or
 * IControllerApi, turning failures into ErrorMessageException for the prompt to show. Token
 * renewals go through a cached ProviderHandler, and TokenRenewalResultAsync ends them or queues
 * them again with an error. Every path that needs the session's provider throws until the provider
 * function yields one.
 */
namespace Shared.Client.Logic.Components.UserAction;

using System.Text.Json;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Service.Exceptions;

/// <summary>
/// Turns consumables and remedies into user actions, and removes them again, for one session.
/// </summary>
public class UserActionLifeCycleLogic
{
    /// <summary>
    /// All four renewal prompt types, removed together whenever a renewal ends.
    /// </summary>
    private static readonly Type[] RenewalActions = { typeof(RenewCredentialsAction), typeof(RenewCertificateAction), typeof(RenewCertificatePinAction), typeof(RenewExternalAction) };

    private readonly ActionCenter _actionCenter;
    private readonly Func<IdentityProvider?> _identityProvider;
    private readonly IControllerApi _controllerApi;
    private readonly IRemedyActionHandler _remedyActionHandler;
    /// <summary>
    /// Built by CreateProviderHandler and replaced only when a handler for another provider is
    /// asked for. QueueTokenRenewalAsync creates one only when none exists.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// The renewal being asked for, kept so that an error can queue it again.
    /// TokenRenewalResultAsync clears it in every other case.
    /// </summary>
    private TokenRenewalConsumable? _tokenRenewal;

    /// <summary>
    /// identityProvider gives the session's provider, known once the controller has named it.
    /// </summary>
    public UserActionLifeCycleLogic(ActionCenter actionCenter, Func<IdentityProvider?> identityProvider, IControllerApi controllerApi, IRemedyActionHandler remedyActionHandler)
    {
        _actionCenter = actionCenter;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _remedyActionHandler = remedyActionHandler;
    }

    /// <summary>
    /// Throws InvalidOperationException when the function yields null, so the OTP and renewal paths
    /// fail before reaching the controller.
    /// </summary>
    private IdentityProvider Provider => _identityProvider() ?? throw new InvalidOperationException("No identity provider yet");

    /// <summary>
    /// The session's handler (built with its PIN-caching setting) is kept for the same provider.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool usePinCaching) =>
        _providerHandler = _providerHandler?.IdentityProvider == identityProvider ? _providerHandler : new ProviderHandler(identityProvider, usePinCaching, _actionCenter);

    /// <summary>
    /// Ends the pending token renewal; null when it ends without a result. An error message puts
    /// the renewal prompt back with the error; true when it did.
    /// </summary>
    public async Task<bool> TokenRenewalResultAsync(object? result)
    {
        // Prompts are removed first, so a re-queued prompt replaces the old one. Example: an
        // ErrorMessage with a renewal pending queues it again with that error and returns true. An
        // ErrorMessage with none pending, or any other result, clears the renewal and returns
        // false.
        foreach (var type in RenewalActions)
        {
            await _actionCenter.RemoveAsync(type).ConfigureAwait(false);
        }
        if (result is ErrorMessage error && _tokenRenewal != null)
        {
            await QueueTokenRenewalAsync(_tokenRenewal, error).ConfigureAwait(false);
            return true;
        }
        _tokenRenewal = null;
        return false;
    }

    public Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming {consumable.GetType().Name}");
        // The method is not async, so an unknown consumable throws ArgumentException straight to
        // the caller rather than inside a returned task. A TokenRenewalConsumable is stored in
        // _tokenRenewal before its prompt is queued.
        return consumable switch
        {
            TokenRenewalConsumable renewal => QueueTokenRenewalAsync(_tokenRenewal = renewal, null),
            RenewalMfaConsumable mfa => QueueRenewalMfaAsync(mfa),
            PasswordWarningConsumable warning => _actionCenter.AddAsync(new PasswordExpirationAction(warning.Message, warning.Expires)),
            MotdConsumable motd => _actionCenter.AddAsync(new MessageOfTheDayAction(motd.Collective, motd.Message)),
            _ => throw new ArgumentException($"Unknown consumable {consumable.GetType().Name}"),
        };
    }

    /// <summary>
    /// The gateway's apps replace the app shortcuts offered on the interface.
    /// </summary>
    public async Task HandleAppUpdateAsync(Dictionary<string, AppContract> apps)
    {
        // Yields a property only when it is a JSON string. A missing name falls back to the app
        // id, and a missing url stays null.
        string? Text(AppContract app, string name) => app.Properties.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // All app shortcuts are removed first, so the offered set matches the new dictionary; an
        // empty dictionary clears them.
        await _actionCenter.RemoveAsync(typeof(AppAction)).ConfigureAwait(false);
        foreach (var (id, app) in apps)
        {
            await _actionCenter.AddAsync(new AppAction(id, Text(app, "name") ?? id, Text(app, "url"))).ConfigureAwait(false);
        }
    }

    public Task RemoveRequestsAsync(Type userActionType) => _actionCenter.RemoveAsync(userActionType);

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage message) =>
        _actionCenter.AddAsync(new DisplayMessageAction(message.ActionIdentifier, message.Message, message.GroupId!));

    public Task HandleReasonAsync(RemedyReason reason)
    {
        var action = new ReasonAction(reason.ActionIdentifier, reason.Message, reason.GroupId);
        // The typed reason is sent as the OTP of an OtpRequestInformation, as an empty string when
        // nothing was typed. Validation errors propagate out of AnswerAsync.
        action.AnswerAsync = async _ =>
        {
            await ValidateOtpAsync(new OtpRequestInformation { RemedyProperties = reason.RemedyProperties, Otp = action.Reason ?? "" }, action).ConfigureAwait(false);
            return true;
        };
        return _actionCenter.AddAsync(action);
    }

    /// <summary>
    /// The seed comes from the controller; without one the code is asked for as it stands. A wrong
    /// RADIUS answer ends its challenge: the prompt shows the error and asks again with a new one.
    /// </summary>
    public Task HandleOtpAsync(RemedyOtp otp)
    {
        // The bool result is ignored; the seed is used whatever it holds.
        _remedyActionHandler.InitializeOtpSeed(Provider, otp.RemedyProperties.ProviderId, out var seed);
        var action = new MfaAction(seed, otp.Message, otp.ActionIdentifier, otp.GroupId);
        action.AnswerAsync = async _ =>
        {
            try
            {
                // Each seed type fills its own fields: State only from a RadiusChallenge,
                // SendPassword only from a PushOtp (otherwise false), and Timeout from any
                // OtpSeedWithTimeout (otherwise 0). Example: a RadiusChallenge with timeout 30
                // sends its State, SendPassword false and Timeout 30.
                await ValidateOtpAsync(new OtpRequestInformation
                {
                    RemedyProperties = otp.RemedyProperties,
                    Otp = action.GetOtp(),
                    State = (seed as RadiusChallenge)?.State,
                    SendPassword = (seed as PushOtp)?.SendPassword ?? false,
                    Push = action.Push,
                    FIDO2 = action.Fido2,
                    Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0,
                }, action).ConfigureAwait(false);
            }
            catch (RadiusReinitializeException e)
            {
                // Reassigns the captured seed, so the next answer sends the new challenge's State;
                // the prompt also shows the new seed.
                _remedyActionHandler.InitializeOtpSeed(Provider, otp.RemedyProperties.ProviderId, out seed);
                action.Seed = seed;
                // Carries the controller's message, or the invalid-OTP text when the controller
                // gave none. Other exceptions propagate unchanged.
                throw new ErrorMessageException(e.HttpMessage ?? DisplayMessages.InvalidOtp);
            }
            return true;
        };
        return _actionCenter.AddAsync(action);
    }

    /// <summary>
    /// The password is asked for in the way the session's provider signs in.
    /// </summary>
    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy)
    {
        // Picked by the provider's runtime type; a null provider reaches the default arm and
        // throws ProviderNotSupportedException. A certificate with a non-null Pin gets
        // EnterPasswordCertificateAction, and one with a null Pin gets
        // EnterPasswordCertificatePinAction. The guarded arm has to stay above the plain
        // CertificateProvider arm.
        UserAction action = _identityProvider() switch
        {
            CredentialProvider => new EnterPasswordCredentialsAction { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = remedy.RemedyProperties },
            CertificateProvider c when c.SecureCertificate.Pin != null => new EnterPasswordCertificateAction { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = remedy.RemedyProperties, CreateSignedDataFunction = () => Sign(c) },
            CertificateProvider c => new EnterPasswordCertificatePinAction { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = remedy.RemedyProperties, CreateSignedDataFunction = _ => Sign(c) },
            SamlProvider => new EnterPasswordExternalAction { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = remedy.RemedyProperties, Name = remedy.RemedyProperties.Name },
            _ => throw new ProviderNotSupportedException($"Password remedy is not supported for {_identityProvider()}"),
        };
        // Fills EnterPasswordInfo according to the answered action's type: the typed password,
        // data signed with the session's certificate, or, for SAML, an answer awaited from the
        // action center.
        action.AnswerAsync = async a =>
        {
            var info = new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties };
            if (a is EnterPasswordCredentialsAction credentials)
            {
                info.Password = credentials.Password;
            }
            else if (a is EnterPasswordCertificateAction certificate)
            {
                info.SignedData = certificate.CreateSignedDataFunction();
            }
            else if (a is EnterPasswordCertificatePinAction pinned)
            {
                info.SignedData = pinned.CreateSignedDataFunction(pinned.Pin);
            }
            else
            {
                info.SamlToken = await _actionCenter.RequestSamlAnswerAsync(null).ConfigureAwait(false);
            }
            if (!_remedyActionHandler.ValidateEnterPassword(info, out var error))
            {
                // Passes the handler's message and code to the caller of AnswerAsync.
                throw new ErrorMessageException(error.Message, error.Code);
            }
            return true;
        };
        return _actionCenter.AddAsync(action);
    }

    // Data signed with the certificate the session signed in with.
    private static SignedData Sign(CertificateProvider provider) => ProviderHandler.SignData(provider.SecureCertificate.Id, DateTimeOffset.UtcNow.ToString("O"));

    /// <summary>
    /// The cancel check turns true once the action is no longer pending, so validation can see that
    /// the prompt was closed.
    /// </summary>
    private Task ValidateOtpAsync(OtpRequestInformation info, UserAction action) =>
        _remedyActionHandler.ValidateOtpAsync(Provider, info, () => !_actionCenter.IsPending(action));

    private Task QueueTokenRenewalAsync(TokenRenewalConsumable renewal, ErrorMessage? error)
    {
        // Builds a handler without PIN caching only when none exists; an existing handler is
        // reused as it is.
        _providerHandler ??= CreateProviderHandler(Provider, false);
        return _providerHandler.AddRenewalActionAsync(() =>
        {
            // OnTokenRenewed runs synchronously whenever the handler invokes this callback.
            renewal.OnTokenRenewed();
            return Task.CompletedTask;
        }, error);
    }

    /// <summary>
    /// The outcome goes back through the consumable's callbacks; stepping back signs out, and a
    /// RADIUS challenge that has to start over is asked for again with a new seed.
    /// </summary>
    private async Task QueueRenewalMfaAsync(RenewalMfaConsumable consumable)
    {
        // A fresh seed for every prompt, including the prompt queued again after a RADIUS restart.
        var seed = _controllerApi.InitializeOnBoardingOtpSeed(Provider);
        var action = new MfaAction(seed, consumable.OtpMessage);
        action.AnswerAsync = async _ =>
        {
            try
            {
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(Provider, seed, action.GetOtp(), () => !_actionCenter.IsPending(action)).ConfigureAwait(false);
                // A null response reports nothing to the consumable but still completes the
                // answer.
                if (response != null)
                {
                    await consumable.OnNewClaimsTokenAsync(response).ConfigureAwait(false);
                }
            }
            catch (OnBoardingLoginException)
            {
                // A failed on-boarding login is reported to the consumable as expired MFA.
                consumable.OnMfaExpired();
            }
            catch (RadiusReinitializeException)
            {
                // The old prompt is removed before the new one is queued, so only one MFA prompt
                // remains.
                await _actionCenter.RemoveAsync(action).ConfigureAwait(false);
                await QueueRenewalMfaAsync(consumable).ConfigureAwait(false);
            }
            catch (CollectiveFailoverPendingException)
            {
                await consumable.OnCollectiveFailoverAsync().ConfigureAwait(false);
            }
            // Every handled case counts as answered; other exceptions propagate out of
            // AnswerAsync.
            return true;
        };
        action.OnBackAsync = async _ =>
        {
            await _actionCenter.RemoveAsync(action).ConfigureAwait(false);
            // Sign-out is requested only after the prompt has been removed.
            consumable.OnLogout();
        };
        await _actionCenter.AddAsync(action).ConfigureAwait(false);
    }
}
