namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An app shortcut started from the interface; Cancelled when the user cancels it.
/// </summary>
public class AppAction : UserAction
{
    public bool Cancelled { get; set; }
    public override string Type => "app";
}
