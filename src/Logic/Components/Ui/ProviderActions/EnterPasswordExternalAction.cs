/*
 * User action for an externally entered password, carrying remedy properties and a name.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordExternalAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; init; }
        public string Name { get; init; }
        public override string Type => "enterPasswordExternal";
    }
}
