/*
 * Acknowledges a displayed message: the DisplayMessageAction type and the contract's id go to the
 * base AnswerAsync, with no setter.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMessageContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<DisplayMessageAction>(statusProvider, Contract.Id);
}
