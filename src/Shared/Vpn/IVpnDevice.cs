/*
 * Contract for a VPN device: its IPv4/IPv6 addresses, connecting, writing packets and logging out.
 */
namespace Shared.Vpn;

public interface IVpnDevice
{
    string Ip4 { get; }
    string Ip6 { get; }
    void Connect();
    bool WritePacket(byte[] pkt, int len);
    void Logout(bool undeploy = true);
}
