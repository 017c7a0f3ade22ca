namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The user actions a session waits on, in the order they were queued, and the links it sends
/// to the interface.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly List<UserAction> _actions = new();
    private TaskCompletionSource<string>? _samlAnswer;

    public AppShortcutStore AppShortcutStore { get; } = new();

    /// <summary>
    /// The external identity provider's sign-in link, set by the session that knows its controller.
    /// </summary>
    public string? SamlUrl { get; set; }

    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event SendCurrentStateDelegate? OnSendCurrentState;

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_actions) return new List<IAction>(_actions);
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        lock (_actions) return _actions.Find(a => a.Id == id);
    }

    public T? Find<T>() where T : UserAction
    {
        lock (_actions) return _actions.OfType<T>().FirstOrDefault();
    }

    public bool IsPending(UserAction action)
    {
        lock (_actions) return _actions.Contains(action);
    }

    /// <summary>
    /// Login actions stop showing as processing, e.g. when the sign-in is cancelled.
    /// </summary>
    public void ResetLoginActionProcessing()
    {
        lock (_actions) _actions.OfType<LoginAction>().ToList().ForEach(a => a.Processing = false);
        SendCurrentState();
    }

    /// <summary>
    /// Queues the action, replacing a pending one with the same id.
    /// </summary>
    public Task AddAsync(UserAction action)
    {
        action.ActionCenter = this;
        lock (_actions)
        {
            _actions.RemoveAll(a => a.Id == action.Id);
            _actions.Add(action);
        }
        return NotifyAsync();
    }

    /// <summary>
    /// Queues the action; answering it runs onSubmitAsync, which removes the action when done.
    /// </summary>
    public Task AddAsync(UserAction action, Func<UserAction, Task> onSubmitAsync)
    {
        action.AnswerAsync = async a =>
        {
            await onSubmitAsync(a).ConfigureAwait(false);
            return false;
        };
        return AddAsync(action);
    }

    /// <summary>
    /// Removes the action and the rest of its group.
    /// </summary>
    public Task RemoveAsync(UserAction action) => RemoveAsync(a => a == action || (action.GroupId != null && a.GroupId == action.GroupId));

    public Task RemoveAsync(Type userActionType) => RemoveAsync(userActionType.IsInstanceOfType);

    public Task RemoveAsync(Func<UserAction, bool> match)
    {
        int removed;
        lock (_actions) removed = _actions.RemoveAll(a => match(a));
        return removed > 0 ? NotifyAsync() : Task.CompletedTask;
    }

    public Task NotifyAsync() => OnPendingConsumerActionsUpdatedAsync.InvokeAsync();

    public void SendCurrentState() => OnSendCurrentState?.Invoke();

    public void SendWeblink(string url) => OnSendWeblink?.Invoke(url);

    /// <summary>
    /// Sends SamlUrl to the interface for the browser and waits for the answer that comes back
    /// through SetSamlAnswer; a newer request cancels an older one.
    /// </summary>
    public Task<string> RequestSamlAnswerAsync(Guid? instance)
    {
        var url = SamlUrl ?? throw new InvalidOperationException("No SAML link for this session");
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _samlAnswer, answer)?.TrySetCanceled();
        OnSendSamlLink?.Invoke(url, instance);
        return answer.Task;
    }

    /// <summary>
    /// The answer of the browser sign-in (the URL handed to setMimeUrl); false when none is awaited.
    /// </summary>
    public bool SetSamlAnswer(string answer) => Interlocked.Exchange(ref _samlAnswer, null)?.TrySetResult(answer) == true;
}
