namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply a profile configuration received from a collective.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfigurationAsync) : base("profile-configuration-update", "A new profile configuration is available.")
    {
        AnswerAsync = async _ =>
        {
            await applyProfileConfigurationAsync().ConfigureAwait(false);
            return true;
        };
    }

    public override string Type => "profileConfigurationUpdate";
}
