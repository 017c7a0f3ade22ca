namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// One request from the UI: the contract it carries and the logic that answers it.
/// </summary>
public abstract class IncomingContractLogic<TContract>
{
    protected IncomingContractLogic(TContract contract)
    {
        Contract = contract;
    }

    public TContract Contract { get; }

    /// <summary>
    /// The profiles and sessions; set by EmpowerIncomingContractLogic before ExecuteAsync.
    /// </summary>
    public SessionCollection Sessions { get; set; } = null!;

    /// <summary>
    /// Runs the logic against the status provider; the result goes back to the UI.
    /// </summary>
    public abstract Task<object> ExecuteAsync(StatusProvider statusProvider);

    protected static Task<object> Ok => Task.FromResult<object>(ContractResult.Ok);

    protected static Task<object> UnknownAction(string? id) => Task.FromResult<object>(ContractResult.Fail($"No pending action with id '{id}'."));

    /// <summary>
    /// Answers the pending action of type TAction with the given id (any id when null): fill sets
    /// the answer, then the action is submitted. An unknown id is refused; an answer the session
    /// rejected fails with its error.
    /// </summary>
    protected static async Task<object> AnswerAsync<TAction>(StatusProvider statusProvider, string? id, Action<TAction>? fill = null) where TAction : UserAction
    {
        var action = id == null
            ? statusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault()
            : statusProvider.GetUserActionFromId(id) as TAction;
        if (action == null)
        {
            return await UnknownAction(id).ConfigureAwait(false);
        }

        fill?.Invoke(action);
        await (action is ProcessingAction processing ? processing.SubmitWithProcessingAsync() : action.SubmitAsync()).ConfigureAwait(false);
        return action.Error is { } error ? ContractResult.Fail(error.Message) : ContractResult.Ok;
    }
}
