namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells that an app shortcut is not supported here.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    public override string Type => "unsupportedShortcut";
}
