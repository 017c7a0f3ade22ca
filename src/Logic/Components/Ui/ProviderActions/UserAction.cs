namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// An action shown to the user and answered by them, identified by Id.
/// </summary>
public abstract class UserAction : IUserAction
{
    protected UserAction()
    {
        Id = Guid.NewGuid().ToString();
        Message = "";
    }

    protected UserAction(string id, string message, string? groupId = null)
    {
        Id = id;
        Message = message;
        GroupId = groupId;
    }

    public string Id { get; }
    public string Message { get; }

    /// <summary>
    /// Actions of one remedy group share it; answering one of them answers the group.
    /// </summary>
    public string? GroupId { get; }

    /// <summary>
    /// The action's name on the interface, e.g. "displayMessage".
    /// </summary>
    public abstract string Type { get; }

    /// <summary>
    /// Hands the user's answer to the session.
    /// </summary>
    public virtual Task SubmitAsync() => throw new NotImplementedException();

    /// <summary>
    /// Set while the interface shows the action.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// The user stepped back from the action.
    /// </summary>
    public virtual Task BackAsync() => throw new NotImplementedException();
}
