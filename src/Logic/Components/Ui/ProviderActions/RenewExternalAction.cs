namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks to renew the sign-in through the external identity provider.
/// </summary>
public class RenewExternalAction : UserAction
{
    public override string Type => "renewExternal";
}
