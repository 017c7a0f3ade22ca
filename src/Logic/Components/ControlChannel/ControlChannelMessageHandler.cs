namespace Shared.Client.Logic.Components.ControlChannel;

using System.Buffers;
using System.Text;
using Shared.Base.Stream.Interfaces;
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

    public bool CanRead => true;

    public bool CanWrite => true;

    public IJsonRpcMessageFormatter Formatter => _formatter;

    public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
    {
        var text = await _channel.ReadMessageAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        return _formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(text)), Encoding.UTF8);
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
