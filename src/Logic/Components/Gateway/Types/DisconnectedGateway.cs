namespace Shared.Client.Logic.Components.Gateway.Types;

// A gateway the session lost; reported to the VPN driver with the "disconnect" notification.
public class DisconnectedGateway
{
    public string SiteId { get; set; } = "";
    public string GatewayId { get; set; } = "";
}
