/*
 * Starts a client update and turns its outcome into a contract result: Ok on success, otherwise
 * Fail with the error's message.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class RespondClientUpdateContractLogic : IncomingContractLogic<EmptyContract>
{
    public RespondClientUpdateContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        var (success, error) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        // If a failure comes back with no error object, a fixed message is used instead.
        return success ? ContractResult.Ok : ContractResult.Fail(error?.Message ?? "The update could not be started.");
    }
}
