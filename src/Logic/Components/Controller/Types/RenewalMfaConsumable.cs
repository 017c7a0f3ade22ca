namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Asks the user for a second factor during claims token renewal; the callbacks report the
/// outcome: new claims token, expired MFA window, giving up (logout) or collective failover.
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string otpMessage, Func<PostAuthenticationResponse, Task> onNewClaimsTokenAsync,
        Action onMfaExpired, Action onLogout, Func<Task> onCollectiveFailoverAsync)
    {
        OtpMessage = otpMessage;
        OnNewClaimsTokenAsync = onNewClaimsTokenAsync;
        OnMfaExpired = onMfaExpired;
        OnLogout = onLogout;
        OnCollectiveFailoverAsync = onCollectiveFailoverAsync;
    }

    public string OtpMessage { get; }

    public Func<PostAuthenticationResponse, Task> OnNewClaimsTokenAsync { get; }

    public Action OnMfaExpired { get; }

    public Action OnLogout { get; }

    public Func<Task> OnCollectiveFailoverAsync { get; }
}
