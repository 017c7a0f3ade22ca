/*
 * Name and host of a connection broker, both settable after construction.
 */
namespace Shared.Client.Logic.Components.Gateway.Types;

public class ConnectionBroker
{
    public ConnectionBroker(string name, string host)
    {
        Name = name;
        Host = host;
    }

    public string Name { get; set; }
    public string Host { get; set; }
}
