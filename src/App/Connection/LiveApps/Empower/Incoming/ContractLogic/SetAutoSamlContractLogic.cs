/*
 * Passes the contract's AutoSaml value to the status provider and answers Ok. Unlike the locale
 * handler, it sends no state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetAutoSamlContractLogic : IncomingContractLogic<SetAutoSamlContract>
{
    public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return Ok;
    }
}
