namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offers to reconnect to the preferred profile while on a fallback one; Cancel declines.
/// </summary>
public class ReconnectFallbackProfileAction : UserAction
{
    public ReconnectFallbackProfileAction(string message, Func<Task> reconnectAsync) : base("reconnect-fallback-profile", message)
    {
        AnswerAsync = async action =>
        {
            if (!Cancel)
            {
                await reconnectAsync().ConfigureAwait(false);
            }
            return true;
        };
    }

    public bool Cancel { get; set; }
    public override string Type => "reconnectFallbackProfile";
}
