/*
 * Switches to the profile named by the contract through the status provider and answers Ok
 * straight away.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SwitchProfile(Contract.Profile);
        return Ok;
    }
}
