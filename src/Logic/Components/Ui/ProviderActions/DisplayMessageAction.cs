/*
 * User action that carries only a message and a group id, with type "displayMessage". ToString
 * shows just the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message, string groupId) : base(id, message, groupId: groupId)
        {
        }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        public override string Type => "displayMessage";
    }
}
