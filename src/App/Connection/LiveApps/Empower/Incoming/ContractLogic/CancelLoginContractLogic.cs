/*
 * Cancels a login in progress on the current session and resets the action center's login
 * processing. The current state is sent afterwards in every case.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class CancelLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // If there is no current session or no action center, the null-conditional calls are
        // skipped, but the state is still sent.
        Sessions.CurrentSessionLogic?.CancelLogin();
        statusProvider.ActionCenter?.ResetLoginActionProcessing();
        statusProvider.SendCurrentState();
        return Ok;
    }
}
