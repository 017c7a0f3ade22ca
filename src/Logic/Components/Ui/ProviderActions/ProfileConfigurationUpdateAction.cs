namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply a profile configuration received from a collective; answering applies it.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfigurationAsync) : base("profile-configuration-update", "")
    {
        AnswerAsync = async action =>
        {
            await applyProfileConfigurationAsync().ConfigureAwait(false);
            return true;
        };
    }

    public override string Type => "profileConfigurationUpdate";
}
