/*
 * Passes the contract's PinCaching value to the status provider and answers Ok without sending the
 * current state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetPinCachingContractLogic : IncomingContractLogic<SetPinCachingContract>
{
    public SetPinCachingContractLogic(SetPinCachingContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return Ok;
    }
}
