/*
 * Names the two kinds of client that this code tells apart: desktop and web.
 */
namespace Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;

public enum ClientType
{
    Desktop,
    Web
}
