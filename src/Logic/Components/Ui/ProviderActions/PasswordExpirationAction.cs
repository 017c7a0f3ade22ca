namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the password expires soon; answering dismisses it.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    public PasswordExpirationAction(string message, DateTime? expires) : base("password-expiration", message)
    {
        Expires = expires;
    }

    public DateTime? Expires { get; }
    public override string Type => "passwordExpiration";
}
