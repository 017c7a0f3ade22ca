namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An app shortcut offered on the interface: triggering it opens its link (an app without one is
/// not supported here), Cancelled drops it.
/// </summary>
public class AppAction : UserAction
{
    public AppAction(string id, string name, string? url) : base(id, name)
    {
        Url = url;
        AnswerAsync = async action =>
        {
            if (!Cancelled && Url != null)
            {
                ActionCenter?.SendWeblink(Url);
            }
            else if (!Cancelled && ActionCenter != null)
            {
                await ActionCenter.AddAsync(new UnsupportedShortcutAction($"{Id}-unsupported", $"'{Message}' cannot be opened on this client.")).ConfigureAwait(false);
            }
            return true;
        };
    }

    public string? Url { get; }
    public bool Cancelled { get; set; }
    public override string Type => "app";
}
