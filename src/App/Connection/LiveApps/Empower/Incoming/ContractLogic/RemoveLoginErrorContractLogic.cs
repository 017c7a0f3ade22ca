/*
 * Clears the current session's login error message, if there is a session. It then sends the
 * current state so that the cleared message shows.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class RemoveLoginErrorContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        Sessions.CurrentSessionLogic?.ClearLoginErrorMessage();
        statusProvider.SendCurrentState();
        return Ok;
    }
}
