/*
 * Handles a request that carries no payload: it tells the status provider to abort profile
 * selection, then returns the base class's Ok result without sending the current state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class AbortProfileSelectionContractLogic : IncomingContractLogic<EmptyContract>
{
    public AbortProfileSelectionContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return Ok;
    }
}
