namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetMimeUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (!await statusProvider.SetupLogic.AddProfileFromUrlAsync(Contract.Url).ConfigureAwait(false))
        {
            return ContractResult.Fail($"'{Contract.Url}' is not a valid profile URL.");
        }

        if (Contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }
        return ContractResult.Ok;
    }
}
