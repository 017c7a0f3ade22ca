namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the text channel to a local service (e.g. the VPN driver). Members come with its first implementer.
/// </summary>
public interface ITextCommunicationFactory
{
}
