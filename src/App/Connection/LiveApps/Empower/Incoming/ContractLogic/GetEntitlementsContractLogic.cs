/*
 * Returns the site entitlements from the current session's authorization data as the contract
 * result.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;

public class GetEntitlementsContractLogic : IncomingContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // Only a signed-in session has authorization data.
        var entitlements = Sessions.CurrentSessionLogic?.TokenProvider.AuthorizationData?.SiteEntitlements;
        // The fallback keeps the answer a list: with no session or no entitlements, the caller
        // receives an empty List rather than null.
        return Task.FromResult<object>(entitlements ?? new List<SiteEntitlement>());
    }
}
