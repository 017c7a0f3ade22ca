/*
 * A site gateway's name, host, protocol and integer weight; every property can be changed after
 * construction.
 */
namespace Shared.Client.Logic.Components.Gateway.Types;

public class Gateway
{
    public Gateway(string name, string host, string protocol, int weight)
    {
        Name = name;
        Host = host;
        Protocol = protocol;
        Weight = weight;
    }

    public string Name { get; set; }
    public string Host { get; set; }
    public string Protocol { get; set; }
    public int Weight { get; set; }
}
