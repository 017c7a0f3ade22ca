namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Client.Tokens;

public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}
