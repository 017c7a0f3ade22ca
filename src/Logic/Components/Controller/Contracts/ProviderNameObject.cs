namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider description returned by the controller's identity-providers endpoints.
/// Type is the kind of authentication: "Credentials", "Saml" (external) or "Certificate".
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
