namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Asks the user action logic to renew the sign-in; onTokenRenewed runs when it is done.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action onTokenRenewed)
    {
        OnTokenRenewed = onTokenRenewed;
    }

    public Action OnTokenRenewed { get; }
}
