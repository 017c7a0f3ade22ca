// Stand-in for the gateways behind the VPN driver stand-in's tunnels: each deployed site's
// control-channel messages go to that site's gateway logic and its answers come back through the
// driver. Written for this project.
namespace Stubs.Gateway;

using System.Text.Json.Nodes;
using Stubs.VpnDriver;

public sealed class GatewayRelay : IGatewayRelay
{
    private readonly VpnDriverStub _driver;
    private readonly string _tokenPublicKeyPem;
    private readonly Func<JsonNode?> _data;
    private readonly Dictionary<string, GatewayControlChannel> _channels = new();

    public GatewayRelay(VpnDriverStub driver, string tokenPublicKeyPem, Func<JsonNode?> data)
    {
        _driver = driver;
        _tokenPublicKeyPem = tokenPublicKeyPem;
        _data = data;
    }

    // The gateway logic of a site, made at its first message.
    public GatewayControlChannel this[string siteId]
    {
        get
        {
            lock (_channels)
            {
                if (!_channels.TryGetValue(siteId, out var channel))
                {
                    _channels[siteId] = channel = new GatewayControlChannel(_tokenPublicKeyPem, _data, siteId, text => _driver.SendTo(siteId, JsonNode.Parse(text)));
                }
                return channel;
            }
        }
    }

    public bool SendTo(string siteId, JsonObject site, JsonNode? message)
    {
        this[siteId].Receive(message?.ToJsonString() ?? "null");
        return true;
    }
}
