namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

using Shared.Client.Logic.Components.VpnDriver.Contracts;

// What a per-site control channel needs from the driver link.
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    event ConnectionChangedDelegate? OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
