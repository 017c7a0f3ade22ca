namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for the password to renew the sign-in.
/// </summary>
public class RenewCredentialsAction : UserAction
{
    public string? Password { get; set; }
    public override string Type => "renewCredentials";
}
