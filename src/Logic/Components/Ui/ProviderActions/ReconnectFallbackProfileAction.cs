namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offers to reconnect to the preferred profile while on a fallback one; Cancel declines.
/// </summary>
public class ReconnectFallbackProfileAction : UserAction
{
    public bool Cancel { get; set; }
    public override string Type => "reconnectFallbackProfile";
}
