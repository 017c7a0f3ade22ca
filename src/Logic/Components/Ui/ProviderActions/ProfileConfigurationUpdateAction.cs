namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply a profile configuration received from a collective.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfigurationAsync) => throw new NotImplementedException();

    public override string Type => "profileConfigurationUpdate";
}
