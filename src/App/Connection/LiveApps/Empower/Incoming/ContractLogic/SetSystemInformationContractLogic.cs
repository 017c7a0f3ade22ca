/*
 * Records the client's locale, OS, version, device id, browser and host on the status provider,
 * then sends the current state.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetSystemInformationContractLogic : IncomingContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var version = typeof(StatusProvider).Assembly.GetName().Version?.ToString() ?? "";
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, version, Contract.DeviceId, Contract.Browser!, Contract.Host);
        statusProvider.SendCurrentState();
        return Ok;
    }
}
