namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user for a reason to access a site.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string message, string? groupId) : base(id, message, groupId)
    {
    }

    public string? Reason { get; set; }
    public override string Type => "reason";
}
