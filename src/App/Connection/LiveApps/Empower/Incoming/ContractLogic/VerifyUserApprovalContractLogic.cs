namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class VerifyUserApprovalContractLogic : IncomingContractLogic<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.AppSettings.UserApprovalVerified = true;
        statusProvider.SendCurrentState();
        return Ok;
    }
}
