/*
 * Passes on a list of gateways as untyped objects, stored without copying.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayConfigRelay
{
    public GatewayConfigRelay(List<object> gateways)
    {
        Gateways = gateways;
    }

    public List<object> Gateways { get; }
}
