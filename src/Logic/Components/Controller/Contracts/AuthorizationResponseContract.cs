namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply of the authorization endpoint; read by TokenParser.ParseAuthorizationData.
/// </summary>
public class AuthorizationResponseContract
{
}
