namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the text channel to a local service (e.g. the VPN driver).
/// </summary>
public interface ITextCommunicationFactory
{
    // A connected duplex stream; a service that cannot be reached is an IOException.
    Stream Open();
}
