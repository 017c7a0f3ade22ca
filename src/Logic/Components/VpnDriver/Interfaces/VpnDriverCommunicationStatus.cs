/*
 * States of the link to the VPN driver; RpcVpnDriver counts only Connected as connected.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public enum VpnDriverCommunicationStatus
{
    Disconnected,
    Connected
}
