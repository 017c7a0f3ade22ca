namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class ValidateUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider) => Task.FromResult<object>(statusProvider.SetupLogic.AddProfileFromUrl(Contract.Url, true));
}
