namespace Shared.Client.App;

using System.Globalization;
using System.IO.Pipelines;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nerdbank.Streams;
using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// The program's classes, built as Main runs them, and their JSON-RPC link to the user interface.
/// </summary>
public class ClientApp
{
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// versionUpdateLogic is for tests.
    /// </summary>
    public ClientApp(string dataDirectory, AppSettings appSettings, IVersionUpdateLogic? versionUpdateLogic = null)
    {
        var logDirectory = Path.Combine(dataDirectory, "logs");
        Directory.CreateDirectory(logDirectory);
        AppSettings = appSettings;
        SecureStorage = new FileSecureStorage(Path.Combine(dataDirectory, "storage.json"));
        var settingsManager = new FileSettingsManager(SecureStorage);
        appSettings.AutoStart = settingsManager.AutoStart;
        appSettings.AutoSaml = settingsManager.AutoSaml;
        appSettings.PinCaching = settingsManager.PinCaching;
        appSettings.NoIntroMessage = settingsManager.NoIntroMessage;
        ConfiguratorManager = new FileConfiguratorManager(Path.Combine(dataDirectory, "credentials.json"));

        var setup = new Setup(dataDirectory);
        Sessions = new SessionCollection(setup);
        var systemInformation = new SystemInformationProvider();
        var logPackageHandler = new LogPackageHandler(logDirectory, dataDirectory);
        versionUpdateLogic ??= new ClientVersionUpdateLogic(settingsManager, Path.Combine(dataDirectory, "updates"));
        StatusProvider = new StatusProvider(new SetupLogic(setup, Sessions, settingsManager), logPackageHandler, settingsManager, SecureStorage, systemInformation,
            versionUpdateLogic, appSettings, Sessions);
        SessionCollectionLogic = new SessionCollectionLogic(new SessionLogicFactory(appSettings, SecureStorage, systemInformation, new OverrideSrcIpProvider { OverrideSrcIp = appSettings.SourceAddress }, setup, Sessions, logPackageHandler, versionUpdateLogic), Sessions, new ClientIdleLogic());
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
        IncomingContractLogic = new EmpowerIncomingContractLogic(StatusProvider, Sessions);
        StatusProvider.OnSendCurrentState += AutoLogin;
        // A web UI keeps the secure storage in the blob that ready hands over.
        if (appSettings.ClientType == ClientType.Web)
        {
            SecureStorage.OnChanged += StatusProvider.SendStoredSettings;
        }
    }

    public AppSettings AppSettings { get; }
    public FileSecureStorage SecureStorage { get; }
    public FileConfiguratorManager ConfiguratorManager { get; }
    public SessionCollection Sessions { get; }
    public StatusProvider StatusProvider { get; }
    public SessionCollectionLogic SessionCollectionLogic { get; }
    public EmpowerIncomingContractLogic IncomingContractLogic { get; }

    /// <summary>
    /// Completes once the shutdown notification and the answer to quit went out.
    /// </summary>
    public Task Shutdown => _shutdown.Task;

    /// <summary>
    /// Auto-login asked by ready or setMimeUrl: the pending sign-in of the current profile, once a
    /// profile switch is over, is answered once with the configured credentials (credentials.json);
    /// checked on each state push and after each UI request.
    /// </summary>
    private void AutoLogin()
    {
        lock (ConfiguratorManager)
        {
            if (!StatusProvider.ShouldAutoLogin || StatusProvider.ProfileSelectionOngoing || StatusProvider.GetPendingConsumerActions().OfType<AuthenticationLoginAction>().FirstOrDefault() is not { } login) return;
            StatusProvider.ShouldAutoLogin = false;
            login.AutoLoginOngoing = true;
            Task.Run(() => login.ServiceResponseAsync(ConfiguratorManager))
                .ContinueWith(t => Log.Warn($"Auto-login failed: {t.Exception?.InnerException?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Serves EmpowerRpcService over newline-delimited JSON-RPC and forwards the status provider's
    /// events to the UI as notifications.
    /// </summary>
    public JsonRpc Serve(Stream sendingStream, Stream receivingStream, bool isWeb)
    {
        var formatter = new SystemTextJsonFormatter();
        formatter.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        formatter.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        // Written straight to the stream: a message counts as sent once it is out, also when the program ends next.
        var rpc = new UiJsonRpc(new NewLineDelimitedMessageHandler(PipeWriter.Create(sendingStream), receivingStream.UsePipeReader(), formatter), AutoLogin);
        rpc.AddLocalRpcTarget(new EmpowerRpcService(StatusProvider, IncomingContractLogic, isWeb, Guid.NewGuid()));

        Task Notify(string method, object? argument = null)
        {
            var sent = rpc.NotifyWithParameterObjectAsync(method, argument);
            sent.ContinueWith(t => Log.Warn($"Notification '{method}' not sent: {t.Exception?.InnerException?.Message}"), TaskContinuationOptions.OnlyOnFaulted);
            return sent;
        }

        StatusProvider.OnSendCurrentState += () => Notify("currentState", CurrentState());
        StatusProvider.OnWebStatusUpdated += () => Notify("currentState", CurrentState());
        StatusProvider.OnSendSamlLink += (url, instance) => Notify("samlLink", new { url, instance });
        StatusProvider.OnSendWeblink += url => Notify("weblink", new { url });
        StatusProvider.OnLogout += (clearCredentials, error) => Notify("logout", new { clearCredentials, error = error?.Message });
        StatusProvider.OnSendStoredSettings += blob => Notify("storedSettings", new { blob });
        StatusProvider.OnCleanUpState += () => Notify("cleanUpState");
        // The program ends once the shutdown notification and the answer to quit have gone out.
        StatusProvider.OnShutdown += () =>
        {
            var sent = Notify("shutdown");
            rpc.WhenAnswered(() => sent.ContinueWith(_ => _shutdown.TrySetResult()));
        };
        rpc.StartListening();
        return rpc;
    }

    /// <summary>
    /// What the UI shows: connection, profiles, pending actions, settings, update, login error and sites.
    /// </summary>
    public object CurrentState() => new
    {
        connectionStatus = StatusProvider.ConnectionStatus,
        suspended = StatusProvider.Suspended,
        profiles = Sessions.Profiles.Select(profile => new { id = profile.ExtractedId }).ToList(),
        selectedProfile = Sessions.SelectedProfile?.ExtractedId,
        profileSwitch = AppSettings.LastProfileSwitch.SwitchingStatus,
        pendingActions = StatusProvider.GetPendingConsumerActions().OfType<UserAction>().Select(PendingAction).ToList(),
        settings = new
        {
            AppSettings.ClientType,
            AppSettings.AutoStart,
            AppSettings.AutoSaml,
            AppSettings.PinCaching,
            AppSettings.NoIntroMessage,
            AppSettings.UserApprovalVerified,
            AppSettings.BrowserHost,
            locale = CultureInfo.DefaultThreadCurrentUICulture?.Name,
        },
        portalBannerShown = StatusProvider.SessionDetailsHandler.SessionDetails.PortalBannerShown,
        update = AppSettings.UpdateClientData,
        hasPendingVersionUpdate = StatusProvider.HasPendingVersionUpdate,
        loginError = Sessions.CurrentSessionLogic?.LoginErrorMessage?.Message,
        sites = Sessions.CurrentSessionLogic?.SiteStates.Select(site => new { name = site.Key, state = site.Value }).ToList() ?? [],
    };

    /// <summary>
    /// A pending action with what its prompt shows: the last answer's error, whether an answer is
    /// being processed, a certificate sign-in's certificates, and a second factor's seed.
    /// </summary>
    private static object PendingAction(UserAction action)
    {
        var login = action as CertificateLoginAction;
        var seed = (action as MfaAction)?.Seed ?? (action as OnboardingOtpLoginAction)?.Seed;
        return new
        {
            action.Id,
            action.Type,
            action.Message,
            action.GroupId,
            action.Active,
            error = action.Error?.Message,
            processing = (action as ProcessingAction)?.Processing,
            certificates = login?.Certificates?.Select(certificate => new { certificate.Id, certificate.Name }).ToList(),
            selectedCertificate = login?.SelectedCertificate?.Id,
            showPinUi = login?.ShowPinUi,
            seed = seed == null ? null : new
            {
                kind = seed switch { SecretOtp => "secret", RadiusChallenge => "radiusChallenge", PushOtp => "push", FIDO2Otp => "fido2", _ => "none" },
                (seed as SecretOtp)?.Secret,
                (seed as SecretOtp)?.Barcode,
                (seed as SecretOtp)?.OtpAuthUrl,
                (seed as RadiusChallenge)?.Message,
            },
        };
    }

    /// <summary>
    /// Sends a RemoteInvocationException's own error code (e.g. -10 for calls refused on web), and
    /// runs afterRequest once a request is answered.
    /// </summary>
    private class UiJsonRpc : JsonRpc
    {
        private readonly Action _afterRequest;
        private readonly AsyncLocal<RequestId> _request = new();
        private RequestId _answering;
        private Action? _whenAnswered;

        public UiJsonRpc(IJsonRpcMessageHandler handler, Action afterRequest) : base(handler)
        {
            _afterRequest = afterRequest;
        }

        /// <summary>
        /// Runs then once the answer to the request being dispatched has been written.
        /// </summary>
        public void WhenAnswered(Action then)
        {
            _answering = _request.Value;
            _whenAnswered = then;
        }

        protected override void OnResponseSent(JsonRpcMessage response)
        {
            base.OnResponseSent(response);
            if (response is IJsonRpcMessageWithId answer && answer.RequestId == _answering) _whenAnswered?.Invoke();
        }

        protected override async ValueTask<JsonRpcMessage> DispatchRequestAsync(JsonRpcRequest request, TargetMethod targetMethod, CancellationToken cancellationToken)
        {
            _request.Value = request.RequestId;
            var answer = await base.DispatchRequestAsync(request, targetMethod, cancellationToken).ConfigureAwait(false);
            _afterRequest();
            return answer;
        }

        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            var detail = base.CreateErrorDetails(request, exception);
            if (exception is RemoteInvocationException remote)
            {
                detail.Code = (JsonRpcErrorCode)remote.ErrorCode;
            }
            return detail;
        }
    }
}
