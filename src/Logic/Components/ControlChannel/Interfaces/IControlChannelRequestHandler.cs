namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The pending outcome of a request sent to the gateway.
/// </summary>
public interface IControlChannelRequestHandler
{
}
