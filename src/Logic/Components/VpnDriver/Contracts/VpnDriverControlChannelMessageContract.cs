namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

// A control-channel message to or from one site, relayed through the VPN driver.
public class VpnDriverControlChannelMessageContract
{
    public string Id { get; set; } = "";
    public string SiteId { get; set; } = "";
    public object? Message { get; set; }
}
