/*
 * Acknowledges a message of the day by passing the MessageOfTheDayAction type and the contract's
 * id to the base AnswerAsync.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondMotdContractLogic : IncomingContractLogic<MessageOfTheDayContract>
{
    public RespondMotdContractLogic(MessageOfTheDayContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<MessageOfTheDayAction>(statusProvider, Contract.Id);
}
