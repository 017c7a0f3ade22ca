/*
 * A display-only remedy: message, action identifier and optional group, which
 * HandleDisplayMessageAsync turns into a DisplayMessageAction.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage
{
    public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public string ActionIdentifier { get; }
    public string? GroupId { get; }
}
