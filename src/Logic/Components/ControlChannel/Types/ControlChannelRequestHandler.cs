namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Communication;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
    }

    /// <summary>
    /// Returns the callback that delivers the outcome of the request named by its second argument.
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateRequest() => throw new NotImplementedException();
}
