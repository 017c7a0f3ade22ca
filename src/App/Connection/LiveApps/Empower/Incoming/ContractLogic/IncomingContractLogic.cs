namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.Logic.Components.Ui;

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
    /// Runs the logic against the status provider; the result goes back to the UI.
    /// </summary>
    public abstract Task<object> ExecuteAsync(StatusProvider statusProvider);
}
