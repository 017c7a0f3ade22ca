/*
 * User action that prompts for a credentials password and holds the remedy properties and the
 * entered password.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; init; }
        public string Password { get; set; }

        /// <summary>
        /// The result masks the entered password.
        /// </summary>
        public override string ToString()
        {
            // A null password prints as empty; any other value, even an empty string, prints as
            // three asterisks.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(Password == null ? null : "***")}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
