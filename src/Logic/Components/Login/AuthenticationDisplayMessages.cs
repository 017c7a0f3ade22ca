namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Authentication texts that each client type may word its own way.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; set; } = "Authentication failed. Please check your username and password.";
}
