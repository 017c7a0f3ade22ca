namespace Shared.Client.Logic.Components.VpnDriver;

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
}
