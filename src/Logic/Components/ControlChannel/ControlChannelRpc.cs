namespace Shared.Client.Logic.Components.ControlChannel;

using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// JSON-RPC of a control channel: a RemoteInvocationException that the local target throws
/// answers the gateway with its own error code (e.g. -32600, -33000) instead of -32000.
/// </summary>
public class ControlChannelRpc : JsonRpc
{
    public ControlChannelRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target)
    {
    }

    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var details = base.CreateErrorDetails(request, exception);
        if (exception is RemoteInvocationException remote)
        {
            details.Code = (JsonRpcErrorCode)remote.ErrorCode;
        }
        return details;
    }
}
