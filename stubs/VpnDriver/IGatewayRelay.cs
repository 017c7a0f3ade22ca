// Stand-in for the VPN driver's tunnels to the gateways: the hook through which the gateway
// stand-ins take the control-channel messages the driver stand-in relays. Written for this project.
namespace Stubs.VpnDriver;

using System.Text.Json.Nodes;

public interface IGatewayRelay
{
    // Takes a client's message for a deployed site (with its gateways); false when no gateway
    // takes it. Answers come back through VpnDriverStub.SendTo.
    bool SendTo(string siteId, JsonObject site, JsonNode? message);
}
