/*
 * Passes the contract's AutoStart value to the status provider and answers Ok without sending the
 * current state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetAutoStartContractLogic : IncomingContractLogic<SetAutoStartContract>
{
    public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return Ok;
    }
}
