/*
 * Collects the outcome of a control channel request into one awaitable task. CreateRequest hands
 * out a callback, and the first result delivered through any callback completes Result;
 * TrySetResult drops later results.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result doesn't run inside the callback
    /// that delivers the outcome.
    /// </summary>
    private readonly TaskCompletionSource<AsyncRequestResult<bool>> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
    }

    public Task<AsyncRequestResult<bool>> Result => _result.Task;

    /// <summary>
    /// Returns the callback that delivers the outcome of the request named by its second argument.
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateRequest() => (result, method) =>
    {
        if (!result.Result)
        {
            Log.Debug(_debugName.CreateCallerLog($"Request '{method}' failed: {result.Exception?.GetType().Name ?? "unknown error"}."));
        }
        _result.TrySetResult(result);
    };
}
