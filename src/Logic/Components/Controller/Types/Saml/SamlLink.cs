namespace Shared.Client.Logic.Components.Controller.Types.Saml;

/// <summary>
/// SAML sign-in link to open in a browser; Instance selects the UI instance that asked for it
/// (null: the first one).
/// </summary>
public record SamlLink(string Url, Guid? Instance);
