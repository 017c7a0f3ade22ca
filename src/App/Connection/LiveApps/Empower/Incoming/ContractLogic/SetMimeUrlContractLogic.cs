/*
 * Routes an incoming URL. It is first offered to the current session as a SAML answer; otherwise
 * it is added as a profile, and auto-login may be turned on.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class SetMimeUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        // The answer of a waiting SAML sign-in; any other URL is a profile.
        if (Sessions.CurrentSessionLogic?.ActionCenter.SetSamlAnswer(Contract.Url) == true)
        {
            return Ok;
        }

        // If the setup logic rejects the URL, a Fail result quoting the URL is returned and
        // auto-login stays as it was.
        if (!statusProvider.SetupLogic.AddProfileFromUrl(Contract.Url, false))
        {
            return Task.FromResult<object>(ContractResult.Fail($"'{Contract.Url}' is not a valid profile URL."));
        }

        // The flag is only ever set to true here; a false AutoLogin leaves an earlier true in
        // place.
        if (Contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }
        return Ok;
    }
}
