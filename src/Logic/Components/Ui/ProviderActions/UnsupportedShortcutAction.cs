namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells that an app shortcut is not supported here; answering dismisses it.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    public UnsupportedShortcutAction(string id, string message) : base(id, message)
    {
    }

    public override string Type => "unsupportedShortcut";
}
