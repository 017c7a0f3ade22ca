/*
 * Turns a host:port string into a stream factory: each Open call makes a new TCP connection and
 * reports an unreachable endpoint as an IOException.
 */
namespace Shared.Base.Stream;

using System.Net.Sockets;
using Shared.Service.Interfaces;

/// <summary>
/// Opens a TCP connection to a local endpoint ("host:port", AppSettings.VpnDriverEndpoint).
/// </summary>
public class LocalTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly string _host;
    private readonly int _port;

    public LocalTextCommunicationFactory(string endpoint)
    {
        // Splitting at the last colon keeps colons in the host, so "::1:5000" gives host "::1" and
        // port 5000; with no colon, LastIndexOf returns -1 and the slice throws.
        var separator = endpoint.LastIndexOf(':');
        _host = endpoint[..separator];
        _port = int.Parse(endpoint[(separator + 1)..]);
    }

    public System.IO.Stream Open()
    {
        var client = new TcpClient();
        try
        {
            client.Connect(_host, _port);
        }
        catch (SocketException e)
        {
            client.Dispose();
            throw new IOException($"Cannot reach '{_host}:{_port}': {e.Message}", e);
        }
        return client.GetStream();
    }
}
