namespace Shared.Utility.Url;

using System.Net;
using System.Net.Sockets;

public static class DNSLookup
{
    /// <summary>
    /// Resolves host. A failed lookup throws AggregateException (wrapping SocketException);
    /// no answer within timeoutSeconds throws SocketException (TimedOut).
    /// </summary>
#pragma warning disable VSTHRD002 // synchronous by design: the callers are synchronous
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new SocketException((int)SocketError.TimedOut);
        }
        entry = lookup.Result;
    }
#pragma warning restore VSTHRD002
}
