namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider description returned by the controller's identity-providers endpoints.
/// </summary>
public class ProviderNameObject
{
}
