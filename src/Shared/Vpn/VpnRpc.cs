namespace Shared.Vpn;

using Shared.Client.Logic.Components.VpnDriver;
using Shared.Service.Interfaces;

/// <summary>
/// JSON-RPC link to the VPN driver; incoming calls are dispatched to the receiver.
/// </summary>
public class VpnRpc
{
    public event Action? OnDisconnected;

    public VpnRpc(VpnDriverRpcService receiver, ITextCommunicationFactory communicationFactory)
    {
        throw new NotImplementedException();
    }

    public void Connect() => throw new NotImplementedException();

    public void Close() => throw new NotImplementedException();

    public void Notification(string method, object? parameter) => throw new NotImplementedException();

    public void Request(string method, object? parameters, int? timeoutMilliseconds) => throw new NotImplementedException();

    public T Request<T>(string method, params object[] parameters) => throw new NotImplementedException();
}
