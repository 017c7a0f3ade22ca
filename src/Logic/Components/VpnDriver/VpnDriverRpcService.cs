/*
 * Receives JSON-RPC calls from the VPN driver by method name through StreamJsonRpc's JsonRpcMethod
 * attributes. Each call goes straight to a handler on the shared VpnDriverCommunication instance,
 * and pause and resume share one handler that takes a flag.
 */
namespace Shared.Client.Logic.Components.VpnDriver;

using Shared.Client.Logic.Components.Sites.Types;
using StreamJsonRpc;

/// <summary>
/// JSON-RPC target for calls from the VPN driver; forwards them to VpnDriverCommunication.
/// </summary>
public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication _vpnDriverCommunication;

    public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
    {
        _vpnDriverCommunication = vpnDriverCommunication;
    }

    /// <summary>
    /// The driver may omit ip4 and ip6, and they then arrive as null; the ! only silences the
    /// nullable warning and checks nothing.
    /// </summary>
    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string? ip4 = null, string? ip6 = null) =>
        _vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4!, ip6!);

    [JsonRpcMethod("log")]
    public void Log(string message) => _vpnDriverCommunication.HandleOnLogDelegate(message);

    [JsonRpcMethod("send-to")]
    public void SendTo(string id, string siteId, object message) => _vpnDriverCommunication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId) => _vpnDriverCommunication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("pause")]
    public void Pause() => _vpnDriverCommunication.HandlePauseResume(true);

    [JsonRpcMethod("resume")]
    public void Resume() => _vpnDriverCommunication.HandlePauseResume(false);

    [JsonRpcMethod("network-idle-status")]
    public void NetworkIdleStatus(uint secondsIdle) => _vpnDriverCommunication.HandleNetworkIdleStatus(secondsIdle);
}
