namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;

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

    public string Id { get; init; }
    public string Message { get; init; }

    /// <summary>
    /// Actions of one remedy group share it; answering one of them answers the group.
    /// </summary>
    public string? GroupId { get; init; }

    /// <summary>
    /// The action's name on the interface, e.g. "displayMessage".
    /// </summary>
    public abstract string Type { get; }

    /// <summary>
    /// Set while the interface shows the action.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Why the last answer failed; cleared when the action is answered again.
    /// </summary>
    public ErrorMessage? Error { get; set; }

    /// <summary>
    /// The action center the action is queued in.
    /// </summary>
    public ActionCenter? ActionCenter { get; internal set; }

    /// <summary>
    /// What the answer does, set by whoever queues the action; true when the action is done and
    /// leaves the action center. Without one, answering dismisses the action. An
    /// ErrorMessageException keeps the action with the error.
    /// </summary>
    public Func<UserAction, Task<bool>>? AnswerAsync { get; set; }

    /// <summary>
    /// What stepping back does; without one the action is dropped.
    /// </summary>
    public Func<UserAction, Task>? OnBackAsync { get; set; }

    /// <summary>
    /// Hands the user's answer to the session.
    /// </summary>
    public virtual async Task SubmitAsync()
    {
        var done = false;
        try
        {
            Error = null;
            done = AnswerAsync == null || await AnswerAsync(this).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            Error = new ErrorMessage(e.Message, e.Code);
        }
        finally
        {
            AnswerEnded();
            if (ActionCenter != null)
            {
                await (done ? ActionCenter.RemoveAsync(this) : ActionCenter.NotifyAsync()).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The user stepped back from the action.
    /// </summary>
    public Task BackAsync() => OnBackAsync?.Invoke(this) ?? ActionCenter?.RemoveAsync(this) ?? Task.CompletedTask;

    protected virtual void AnswerEnded()
    {
    }
}
