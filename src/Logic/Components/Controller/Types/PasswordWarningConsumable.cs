namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Asks the user action logic to warn about an expiring password.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime? expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }

    public DateTime? Expires { get; }
}
