namespace Shared.Client.Logic.Components.ControlChannel;

using Shared.Client.App;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

/// <summary>
/// What one site's gateway asks of the session. Remedies become user actions whose answers go to
/// the controller; the claims token that brings reaches the gateways through SiteControlChannels.
/// </summary>
public class ControlChannelRemedyEvents : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly SiteControlChannels _channels;
    private readonly ITokenProvider _tokenProvider;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly AppShortcutStore _appShortcutStore;
    private readonly ControllerLogic _controllerLogic;
    private readonly IControllerApi _controllerApi;
    private readonly LogPackageHandler? _logPackageHandler;

    /// <summary>
    /// Without a log package handler the client cannot send logs.
    /// </summary>
    public ControlChannelRemedyEvents(string siteId, SiteControlChannels channels, ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        AppShortcutStore appShortcutStore, ControllerLogic controllerLogic, IControllerApi controllerApi, LogPackageHandler? logPackageHandler)
    {
        _siteId = siteId;
        _channels = channels;
        _tokenProvider = tokenProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _appShortcutStore = appShortcutStore;
        _controllerLogic = controllerLogic;
        _controllerApi = controllerApi;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// The relayed gateways replace the site's; the driver gets them with the next deploy.
    /// </summary>
    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        var site = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == _siteId)?.SiteInfo;
        if (site != null)
        {
            site.Gateways = gatewayConfigRelay.Gateways.Select(gateway => Serializer.ToObject<GatewayInfo>(Serializer.ToJson(gateway))).ToList();
        }
    }

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage message) => _userActionLifeCycleLogic.HandleDisplayMessageAsync(message);

    public Task HandleOtpAsync(RemedyOtp otp) => _userActionLifeCycleLogic.HandleOtpAsync(otp);

    public Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword) => _userActionLifeCycleLogic.HandleEnterPasswordAsync(enterPassword);

    public Task HandleReasonAsync(RemedyReason reason) => _userActionLifeCycleLogic.HandleReasonAsync(reason);

    public void HandleTokenRenewal(TokenRenewal tokenRenewal) => _controllerLogic.RequestClaimsTokenRefresh();

    /// <summary>
    /// The revoked token is the claims token or, by elimination, an entitlement token.
    /// </summary>
    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"'{_siteId}': token '{tokenRevocation.Id}' revoked: {tokenRevocation.Reason}.");
        if (tokenRevocation.Id == _tokenProvider.ClaimsToken?.Info.TokenId)
        {
            _controllerLogic.ClaimsTokenRejected();
        }
        else
        {
            _controllerLogic.EntitlementTokenRejected();
        }
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        Log.Info($"'{_siteId}': gateway removed the session: {sessionRemoved.Reason}.");
        _channels.Login(_siteId);
    }

    public void HandleAppUpdate(AppsContract apps)
    {
        _appShortcutStore.Apps = apps.Apps;
        _ = _userActionLifeCycleLogic.HandleAppUpdateAsync(apps.Apps);
    }

    /// <summary>
    /// Builds the log package and uploads it to the controller for the gateway's request id.
    /// </summary>
    public void HandleSendLogs(string id, string hostname)
    {
        if (_logPackageHandler == null)
        {
            throw new NotImplementedException();
        }
        var path = _logPackageHandler.SaveLogsAsync().GetAwaiter().GetResult();
        _controllerApi.UploadLogsAsync(id, hostname, path).GetAwaiter().GetResult();
    }
}
