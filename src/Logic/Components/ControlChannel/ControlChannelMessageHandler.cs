namespace Shared.Client.Logic.Components.ControlChannel;

using System.Buffers;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// JSON-RPC over a site's text message channel (VpnDriverControlChannel), one message per text,
/// with the System.Text.Json formatter that the JsonNode parameters need. A lost channel throws
/// from the read, which ends the JSON-RPC connection.
/// </summary>
public class ControlChannelMessageHandler : IJsonRpcMessageHandler
{
    private readonly ITextMessageCommunication _channel;
    private readonly SystemTextJsonFormatter _formatter = new();

    public ControlChannelMessageHandler(ITextMessageCommunication channel)
    {
        _channel = channel;
    }

    /// <summary>
    /// The site's client over the channel, listening, with the gateway's calls going to events.
    /// </summary>
    public static ControlChannelClient Connect(ITextMessageCommunication channel, IControlChannelRemedyEvents events, int apiVersion, string siteName)
    {
        var rpc = new ControlChannelRpc(new ControlChannelMessageHandler(channel), new ControlChannelClientRpcService(events));
        var client = new ControlChannelClient(rpc, apiVersion, siteName);
        rpc.StartListening();
        return client;
    }

    public bool CanRead => true;

    public bool CanWrite => true;

    public IJsonRpcMessageFormatter Formatter => _formatter;

    public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
    {
        var text = await _channel.ReadMessageAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        var message = _formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(text)), Encoding.UTF8);
        // A call without arguments reaches its method with a null payload, an invalid request.
        return message is JsonRpcRequest { ArgumentCount: 0 } request
            ? new JsonRpcRequest { RequestId = request.RequestId, Method = request.Method, ArgumentsList = [null] }
            : message;
    }

    public ValueTask WriteAsync(JsonRpcMessage content, CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        _formatter.Serialize(buffer, content);
        // The channel sends what it buffered once a newline ends it.
        _channel.SendMessage(Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n");
        return default;
    }
}
