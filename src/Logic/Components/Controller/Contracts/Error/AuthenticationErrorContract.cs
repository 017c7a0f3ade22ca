namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// 401 body of an authentication request; FailureType "Login" means the primary sign-in expired.
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    public string? FailureType { get; set; }
}
