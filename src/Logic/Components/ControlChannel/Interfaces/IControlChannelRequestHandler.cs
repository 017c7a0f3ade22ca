namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Communication;

/// <summary>
/// The pending outcome of a request sent to the gateway.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// Completes with the gateway's answer: true, or false with the mapped exception (null when
    /// the failure was not recognised).
    /// </summary>
    Task<AsyncRequestResult<bool>> Result { get; }
}
