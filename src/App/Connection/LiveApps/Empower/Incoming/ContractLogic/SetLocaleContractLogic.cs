/*
 * Applies the contract's locale through the status provider, then sends the current state so the
 * change shows, and answers Ok.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetLocaleContractLogic : IncomingContractLogic<SetLocaleContract>
{
    public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        statusProvider.SendCurrentState();
        return Ok;
    }
}
