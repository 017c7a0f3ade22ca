namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A request body sent to the gateway; the control channel stamps its API version on it.
/// </summary>
public interface IGatewayContract
{
    int Version { get; set; }
}
