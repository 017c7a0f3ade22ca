namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An app shortcut offered on the interface: triggering it opens its link, Cancelled drops it.
/// </summary>
public class AppAction : UserAction
{
    public AppAction(string id, string name, string url) : base(id, name)
    {
        Url = url;
        AnswerAsync = action =>
        {
            if (!Cancelled)
            {
                ActionCenter?.SendWeblink(Url);
            }
            return Task.FromResult(true);
        };
    }

    public string Url { get; }
    public bool Cancelled { get; set; }
    public override string Type => "app";
}
