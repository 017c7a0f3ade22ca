/*
 * Answers a profile configuration update by passing its type and the contract's id to the base
 * AnswerAsync, leaving the action's properties unchanged.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class RespondProfileConfigurationUpdateContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => AnswerAsync<ProfileConfigurationUpdateAction>(statusProvider, Contract.Id);
}
