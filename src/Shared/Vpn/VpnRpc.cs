namespace Shared.Vpn;

using System.IO.Pipelines;
using System.Text.Json;
using Microsoft.VisualStudio.Threading;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Service.Interfaces;
using StreamJsonRpc;

/// <summary>
/// JSON-RPC link to the VPN driver (newline-delimited JSON); incoming calls are dispatched to the
/// receiver. Requests wait for their reply; a lost link is an IOException.
/// </summary>
public class VpnRpc
{
    private readonly VpnDriverRpcService _receiver;
    private readonly ITextCommunicationFactory _communicationFactory;
    private JsonRpc? _rpc;
    private Stream? _stream;

    public event Action? OnDisconnected;

    public VpnRpc(VpnDriverRpcService receiver, ITextCommunicationFactory communicationFactory)
    {
        _receiver = receiver;
        _communicationFactory = communicationFactory;
    }

    private JsonRpc Rpc => _rpc ?? throw new IOException("Not connected to the VPN driver.");

    public void Connect()
    {
        Close();
        var stream = _communicationFactory.Open();
        var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) };
        // The pipe writer writes through to the stream on flush, so a sent message is not lost by a Close right after.
        var handler = new NewLineDelimitedMessageHandler(PipeWriter.Create(stream), PipeReader.Create(stream), formatter);
        var rpc = new JsonRpc(handler, _receiver)
        {
            // Driver callbacks run one at a time in arrival order, so statuses are not reordered.
            SynchronizationContext = new NonConcurrentSynchronizationContext(false)
        };
        // Only a link lost on the driver's side is reported; Close clears _rpc first.
        rpc.Disconnected += (_, _) =>
        {
            if (_rpc == rpc)
            {
                OnDisconnected?.Invoke();
            }
        };
        _rpc = rpc;
        _stream = stream;
        rpc.StartListening();
    }

    public void Close()
    {
        var rpc = _rpc;
        _rpc = null;
        rpc?.Dispose();
        _stream?.Dispose();
        _stream = null;
    }

    public void Notification(string method, object? parameter) =>
        Wait(() => parameter == null ? Rpc.NotifyAsync(method) : Rpc.NotifyWithParameterObjectAsync(method, parameter));

    // Waits with Task.Wait, so an RPC error arrives as an AggregateException around the RemoteInvocationException.
    public void Request(string method, object? parameters, int? timeoutMilliseconds)
    {
        using var cancellation = new CancellationTokenSource(timeoutMilliseconds ?? Timeout.Infinite);
        Rpc.InvokeWithParameterObjectAsync(method, parameters, cancellation.Token).Wait();
    }

    public T Request<T>(string method, params object[] parameters)
    {
        T result = default!;
        Wait(async () => result = await Rpc.InvokeAsync<T>(method, parameters));
        return result;
    }

    private static void Wait(Func<Task> send)
    {
        try
        {
            send().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(e.Message, e);
        }
    }
}
