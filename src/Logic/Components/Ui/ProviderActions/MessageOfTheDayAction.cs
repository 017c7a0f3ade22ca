/*
 * User action carrying the message of the day and the collective it belongs to. It is always
 * created with the same fixed id.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction
    {
        public readonly string Collective;
        /// <summary>
        /// Every instance gets this id, whatever its collective.
        /// </summary>
        private const string FixedId = "message-of-the-day";

        public MessageOfTheDayAction(string collective, string message) : base(id: FixedId, message: message)
        {
            Collective = collective;
        }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        public override string Type => "messageOfTheDay";
    }
}
