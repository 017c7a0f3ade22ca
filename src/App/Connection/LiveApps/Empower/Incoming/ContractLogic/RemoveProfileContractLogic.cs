/*
 * Removes the profile whose ExtractedId equals the contract's Profile value. It awaits the setup
 * logic's removal before answering Ok.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class RemoveProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // If several profiles share an id, only the first match is removed; if none match, a Fail
        // result naming the id is returned.
        var profile = Sessions.Profiles.FirstOrDefault(p => p.ExtractedId == Contract.Profile);
        if (profile == null)
        {
            return ContractResult.Fail($"No profile with id '{Contract.Profile}'.");
        }

        await statusProvider.SetupLogic.RemoveProfileAsync(profile).ConfigureAwait(false);
        return ContractResult.Ok;
    }
}
