namespace Shared.Client.Logic.Components.ControlChannel;

using Shared.Base.Exceptions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Debug;

/// <summary>
/// The control channels of one session: one per site the driver reports connected, signed in to
/// the site's gateway with the session's tokens, which go to the gateway again when they change.
/// </summary>
public class SiteControlChannels
{
    // The control-channel API version stamped on every request.
    private const int ApiVersion = 1;

    private readonly IVpnDriverControlChannelCommunication _driver;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsHandler _deviceClaimsHandler;
    private readonly ControllerLogic _controllerLogic;
    private readonly Func<string, IControlChannelRemedyEvents> _createRemedyEvents;
    private readonly Dictionary<string, SiteChannel> _channels = new();
    private string[] _unreachableSites = [];

    /// <summary>
    /// createRemedyEvents gives the receiver of a site's gateway calls.
    /// </summary>
    public SiteControlChannels(IVpnDriverControlChannelCommunication driver, ITokenProvider tokenProvider, IDeviceClaimsHandler deviceClaimsHandler,
        ControllerLogic controllerLogic, Func<string, IControlChannelRemedyEvents> createRemedyEvents)
    {
        _driver = driver;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _controllerLogic = controllerLogic;
        _createRemedyEvents = createRemedyEvents;
    }

    /// <summary>
    /// A site the driver reports connected gets a channel and logs in; any other state closes it.
    /// </summary>
    public void OnSiteStateChanged(string siteId, SiteState state)
    {
        lock (_channels)
        {
            Close(siteId);
            if (state == SiteState.Connected)
            {
                var channel = new VpnDriverControlChannel(_driver, siteId);
                var site = new SiteChannel(channel, ControlChannelMessageHandler.Connect(channel, _createRemedyEvents(siteId), ApiVersion, siteId));
                _channels[siteId] = site;
                Login(siteId, site);
            }
        }
    }

    /// <summary>
    /// Logs in to the site's gateway again, e.g. after the gateway removed the session.
    /// </summary>
    public void Login(string siteId)
    {
        lock (_channels)
        {
            if (_channels.TryGetValue(siteId, out var site))
            {
                Login(siteId, site);
            }
        }
    }

    /// <summary>
    /// The deployed sites the driver reports down; each logged-in site's gateway is told them
    /// (unreachable-sites) once per change.
    /// </summary>
    public void SetUnreachableSites(IEnumerable<string> siteIds)
    {
        lock (_channels)
        {
            _unreachableSites = siteIds.Order().ToArray();
        }
    }

    /// <summary>
    /// Once per session pass: acts on the gateways' answers and sends the tokens that changed
    /// since the last login or update (a new login when the last one failed), then the unreachable
    /// sites that changed since the last sent.
    /// </summary>
    public void Process()
    {
        lock (_channels)
        {
            foreach (var (siteId, site) in _channels.ToList())
            {
                if (site.Request is { Result.IsCompleted: true } request)
                {
                    site.Request = null;
                    Handle(siteId, site, request.Result.Result);
                }
                else if (site.Request == null && TokensChanged(siteId, site))
                {
                    if (site.LoggedIn)
                    {
                        UpdateTokens(siteId, site);
                    }
                    else
                    {
                        Login(siteId, site);
                    }
                }
                else if (site.LoggedIn && !site.UnreachableSites.SequenceEqual(_unreachableSites))
                {
                    site.UnreachableSites = _unreachableSites;
                    site.Client.BeginSendUnreachableSites(_unreachableSites);
                }
            }
        }
    }

    public void CloseAll()
    {
        lock (_channels)
        {
            _channels.Keys.ToList().ForEach(Close);
        }
    }

    private void Handle(string siteId, SiteChannel site, AsyncRequestResult<bool> result)
    {
        switch (result.Exception)
        {
            case null when result.Result:
                if (!site.LoggedIn)
                {
                    Log.Info($"'{siteId}': logged in to the gateway.");
                }
                site.LoggedIn = true;
                break;
            case NewClaimsTokenRequiredException:
                _controllerLogic.ClaimsTokenRejected();
                break;
            case NewEntitlementTokenRequiredException:
                _controllerLogic.EntitlementTokenRejected();
                break;
            case SessionNotFoundException:
                Login(siteId, site);
                break;
            case IOException:
                // Opened again when the driver reports the site connected again.
                Close(siteId);
                break;
            default:
                Log.Warn($"'{siteId}': gateway request failed. {result.Exception?.Message}");
                break;
        }
    }

    private void Login(string siteId, SiteChannel site)
    {
        site.LoggedIn = false;
        if (Record(siteId, site) is var (claims, deviceClaims, entitlement))
        {
            site.Request = site.Client.BeginLogin(claims, deviceClaims ?? new DeviceClaimsToken(), entitlement);
        }
    }

    private void UpdateTokens(string siteId, SiteChannel site)
    {
        var (claims, deviceClaims, entitlement) = (site.Claims, site.DeviceClaims, site.Entitlement);
        if (Record(siteId, site) is var (newClaims, newDeviceClaims, newEntitlement))
        {
            // Only what changed is sent.
            site.Request = site.Client.BeginUpdateTokens(newClaims == claims ? null! : newClaims, newDeviceClaims == deviceClaims ? null! : newDeviceClaims!,
                newEntitlement.Raw == entitlement ? null! : newEntitlement);
        }
    }

    // The session's current tokens for the site, kept as the last sent; null without them.
    private (ClaimsToken, DeviceClaimsToken?, EntitlementToken)? Record(string siteId, SiteChannel site)
    {
        var claims = _tokenProvider.ClaimsToken;
        var entitlement = EntitlementToken(siteId);
        if (claims == null || entitlement == null)
        {
            return null;
        }
        site.Claims = claims;
        site.DeviceClaims = _deviceClaimsHandler.DeviceClaimsToken;
        site.Entitlement = entitlement.Raw;
        return (claims, site.DeviceClaims, entitlement);
    }

    private bool TokensChanged(string siteId, SiteChannel site) =>
        _tokenProvider.ClaimsToken != site.Claims || _deviceClaimsHandler.DeviceClaimsToken != site.DeviceClaims || EntitlementToken(siteId)?.Raw != site.Entitlement;

    private EntitlementToken? EntitlementToken(string siteId) =>
        _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

    private void Close(string siteId)
    {
        if (_channels.Remove(siteId, out var site))
        {
            site.Client.Dispose();
            site.Channel.Dispose();
        }
    }

    private sealed class SiteChannel(VpnDriverControlChannel channel, ControlChannelClient client)
    {
        public VpnDriverControlChannel Channel { get; } = channel;
        public ControlChannelClient Client { get; } = client;
        public IControlChannelRequestHandler? Request { get; set; }
        public bool LoggedIn { get; set; }
        public ClaimsToken? Claims { get; set; }
        public DeviceClaimsToken? DeviceClaims { get; set; }
        public string? Entitlement { get; set; }
        public string[] UnreachableSites { get; set; } = [];
    }
}
