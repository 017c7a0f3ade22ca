namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What a successful sign-in leaves for the caller to show.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}
