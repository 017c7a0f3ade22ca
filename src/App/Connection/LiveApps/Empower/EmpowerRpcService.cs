/*
 * Turns calls made over StreamJsonRpc into work for the client. Most public methods wrap their
 * arguments in a contract object, pair it with a matching contract-logic object, and pass both to
 * one shared EmpowerIncomingContractLogic instance. The result of its ContractResponseAsync is
 * returned unchanged. Logout, suspend, resume and quit call dedicated methods on that same
 * instance. Log saving and a few UI notifications go straight to the StatusProvider that the base
 * class holds. Several calls first pass through NotAllowedOnWeb, which rejects them with a
 * JSON-RPC error when the service was built for a web client.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using StreamJsonRpc;
using System;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Client.DeviceClaims;
namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Every public method except readyAsync writes a log line before acting. Passwords, PINs and
/// certificate thumbprints are never part of those lines; ids, URLs, profiles and reasons are.
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Shared handler for every contract built in this class. It also receives the Logout,
    /// SuspendAsync, Resume and Shutdown calls.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic;
    /// <summary>
    /// Set once in the constructor and read only by NotAllowedOnWeb, where it decides whether
    /// guarded calls are rejected.
    /// </summary>
    private readonly bool _isWeb;
    /// <summary>
    /// Used only to fill LiveAppInstance on the SAML contracts built by loginSamlAsync and
    /// switchUserExternalAsync.
    /// </summary>
    private readonly Guid _liveAppInstance;


    /// <summary>
    /// statusProvider is handed to the base class and is reached afterwards through StatusProvider.
    /// No argument is checked for null here, so a null incomingContractLogic only fails on the
    /// first call that uses it.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
    {
        this.incomingContractLogic = incomingContractLogic;
        _isWeb = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// Builds ReadyParams from the two arguments and passes it to the status provider first. A
    /// caller that sends no arguments gets AutoLogin true and a null StoredSettingsBlob.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });
        // This web check reads ClientType from the app settings rather than the _isWeb flag given
        // to the constructor.
        if (StatusProvider.AppSettings.ClientType == ClientType.Web)
        {
            // For web clients, Ready is followed by the same remove-login-error logic that
            // removeLoginErrorAsync runs. Its response is discarded because this method returns a
            // plain Task.
            await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets the pattern the contract methods follow: wrap the argument, pick the logic class, await
    /// ContractResponseAsync and return its result typed as object. ConfigureAwait(false) lets the
    /// continuation run without returning to a captured context.
    /// </summary>
    public async Task<object> setProfileAsync(string profile)
    {
        Log.Debug("setProfile to '" + profile + "'");
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }
    /// <summary>
    /// Reuses SetProfileContract as its payload but runs RemoveProfileContractLogic instead.
    /// </summary>
    public async Task<object> removeProfileAsync(string profile)
    {
        Log.Debug("removeProfile '" + profile + "'");
        // The guard runs after the debug log and before the contract is built. A rejected web call
        // therefore still leaves its log line but never reaches the contract logic.
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }
    public async Task<object> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike setAutoStartAsync and setPinCachingAsync, this setting has no web guard and is
    /// accepted from web clients too.
    /// </summary>
    public async Task<object> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return await incomingContractLogic.ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })).ConfigureAwait(false);
    }

    public async Task<object> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
    }

    /// <summary>
    /// Methods with a discarded optional string parameter, like this one, accept a call with zero
    /// or one argument and ignore the value. Here the contract is sent with nothing set.
    /// </summary>
    public async Task<object> verifyUserApprovalAsync(string? _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return await incomingContractLogic.ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs SetMimeUrlContractLogic, the same logic as setMimeUrlAsync, but leaves AutoLogin at
    /// whatever UrlContract defaults to.
    /// </summary>
    public async Task<object> setProvidedUrlAsync(string url)
    {
        Log.Debug("SetProvidedUrl with '" + url + "'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }
    /// <summary>
    /// Shares UrlContract with the two URL setters but runs ValidateUrlContractLogic. The URL is
    /// written to the debug log exactly as given.
    /// </summary>
    public async Task<object> validateUrlAsync(string url)
    {
        Log.Debug("ValidateUrl with '" + url + "'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
    }

    public async Task<object> setLocaleAsync(string locale)
    {
        Log.Debug("setLocale to '" + locale + "'");
        return await incomingContractLogic.ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the username reaches the log. The password and both flags go into the contract, and the
    /// crypto key from the app settings is handed to the logic object as a second constructor
    /// argument.
    /// </summary>
    public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        Log.Debug("LoginCredentials with username '" + username + "'");
        return await incomingContractLogic.ContractResponseAsync<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract
        {
            Username = username,
            Password = password,
            RememberMe = rememberMe,
            UseStoredCredentials = useStoredCredentials
        }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// The SAML login and the external user switch build the same contract with this instance's
    /// _liveAppInstance. switchUserExternalAsync differs only by also setting SwitchUser to true.
    /// </summary>
    public async Task<object> loginSamlAsync(string? _ = null)
    {
        Log.Debug("LoginSaml");
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { LiveAppInstance = _liveAppInstance })).ConfigureAwait(false);
    }
    public async Task<object> switchUserExternalAsync(string? _ = null)
    {
        Log.Debug("SwitchUserExternal");
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = _liveAppInstance })).ConfigureAwait(false);
    }

    /// <summary>
    /// The thumbprint goes into the contract but not into the log line.
    /// </summary>
    public async Task<object> loginCertificateAsync(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint })).ConfigureAwait(false);
    }

    /// <summary>
    /// PIN entry and PIN cancel share LoginCertificatePinContractLogic and
    /// LoginCertificateContract. Entry fills Pin; cancel sets CancelPin and leaves Pin unset.
    /// </summary>
    public async Task<object> loginCertificatePinAsync(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> loginCertificatePinCancelAsync(string? _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true })).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only Refresh on the certificate contract and runs its own refresh logic, separate from
    /// the thumbprint and PIN paths.
    /// </summary>
    public async Task<object> loginCertificateRefreshAsync(string? _ = null)
    {
        Log.Debug("loginCertificateRefresh");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaCodeAsync(string pin)
    {
        Log.Debug("LoginMfaCode");
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// The FIDO2 and push starts carry no data, so they send an EmptyContract. The FIDO2 PIN
    /// follow-up reuses LoginMfaCodeContract with only Pin set.
    /// </summary>
    public async Task<object> loginMfaFido2Async(string? _ = null)
    {
        Log.Debug("LoginMfaFido2");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }
    public async Task<object> loginMfaPushAsync(string? _ = null)
    {
        Log.Debug("LoginMfaPush");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Called directly by a client and also from readyAsync for web clients. The generic contract
    /// is sent without an Id.
    /// </summary>
    public async Task<object> removeLoginErrorAsync(string? _ = null)
    {
        Log.Debug("removeLoginError");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
    }

    public async Task<object> abortProfileSelectionAsync(string? _ = null)
    {
        Log.Debug("AbortProfileSelection");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> cancelAutoLoginAsync(string? _ = null)
    {
        Log.Debug("CancelAutoLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> cancelLoginAsync(string? _ = null)
    {
        Log.Debug("CancelLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns no result; the caller waits only as long as the synchronous Logout call takes.
    /// Unlike suspend, resume and quit, it has no web guard.
    /// </summary>
    public void logout(string? _ = null)
    {
        Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// The only lifecycle call here that awaits its handler. A web client is rejected before
    /// SuspendAsync is reached.
    /// </summary>
    public async Task suspendAsync(string? _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Resume and quit are synchronous and guarded like suspend, so a web client gets the same Not
    /// allowed error for all three.
    /// </summary>
    public void resume(string? _ = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    public void quit(string? _ = null)
    {
        // Logged at info level, unlike the debug lines of the other calls.
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// The response methods from here on share one shape. The id, plus a password, PIN or reason
    /// where one is needed, goes into a contract paired with its own logic class. No id is checked
    /// here.
    /// </summary>
    public async Task<object> respondMotdAsync(string id)
    {
        Log.Debug("respondMotd with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> activateUserActionAsync(string id)
    {
        Log.Debug("activateUserAction with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }
    public async Task<object> deactivateUserActionAsync(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondMessageAsync(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Both id and reason are written to the debug log, unlike the password and PIN arguments of
    /// the neighbouring methods.
    /// </summary>
    public async Task<object> respondReasonAsync(string id, string reason)
    {
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return await incomingContractLogic.ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug("RespondRenewCredentials with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCertificateAsync(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewExternalAsync(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2Async(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// The push response carries its id in a UserActionContract, the same contract type used by the
    /// activate and deactivate calls.
    /// </summary>
    public async Task<object> respondMfaPushAsync(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    /// <summary>
    /// Overloaded by argument count. With only an id it runs the certificate logic; with an id and
    /// a PIN it runs the certificate PIN logic. Both overloads write the same log text.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The fallback-profile reconnect and its cancel both send only the id, each with its own logic
    /// class.
    /// </summary>
    public async Task<object> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug("respondReconnectFallbackProfile with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Carries no id, so the update response is sent as an EmptyContract.
    /// </summary>
    public async Task<object> respondClientUpdateAsync(string? _ = null)
    {
        Log.Debug("respondClientUpdate");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes an id, but the log line does not include it.
    /// </summary>
    public async Task<object> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the id with RespondUserActionBackLogic; the log text uses the respond prefix.
    /// </summary>
    public async Task<object> triggerUserActionBackAsync(string id)
    {
        Log.Debug("respondUserActionBack");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> appTriggeredAsync(string id)
    {
        Log.Debug("appTriggered with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<AppTriggeredContract>
            (new AppTriggeredContractLogic(new AppTriggeredContract  { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// id is optional. When it is null, the contract carries a null Id and string concatenation
    /// leaves nothing after the colon in the log line.
    /// </summary>
    public async Task<object> appCancelledAsync(string? id = null)
    {
        Log.Debug("respondAppCancelled with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<AppCancelledContract>
            (new AppCancelledContractLogic(new AppCancelledContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Bypasses the contract logic and returns the string from the status provider's SaveLogsAsync
    /// directly, so its result type is string rather than object.
    /// </summary>
    public async Task<string> saveLogs(string? _ = null)
    {
        Log.Debug("saveLogs");
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Requests entitlements through the contract logic with an empty payload and returns the
    /// result unchanged.
    /// </summary>
    public async Task<object> getEntitlementsAsync(string? _ = null)
    {
        Log.Debug("getEntitlements");

        return await incomingContractLogic.ContractResponseAsync<EmptyContract>
            (new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Only locale, os and deviceId are logged. browser and host are placed into the contract
    /// without being logged.
    /// </summary>
    public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

        return await incomingContractLogic.ContractResponseAsync<SetSystemInformationContract>
            (new SetSystemInformationContractLogic(new SetSystemInformationContract { Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host })).ConfigureAwait(false);
    }

    /// <summary>
    /// This call and the next two skip the contract logic, call the status provider synchronously
    /// and return nothing to the caller.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true; no method in this class passes false.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Has no web guard and runs for any client. The warning is logged on every call.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Returns at once when the service was not built for the web. Otherwise it logs a warning and
    /// throws, so each caller places it before the work it must block.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!_isWeb)
        {
            return;
        }

        Log.Warn("Web Client attempted an API that is not allowed.");
        // StreamJsonRpc returns a RemoteInvocationException thrown from a served method to the
        // caller as an error response. That response carries this message, the code -10 and null
        // error data.
        throw new RemoteInvocationException("Not allowed", -10, (object?)null);
    }
}
