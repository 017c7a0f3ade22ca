namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client settings pushed by the controller with the authorization data; null values leave the
/// local choice to the user.
/// </summary>
public class ControllerDefinedClientSettings
{
    public bool? KeepMeSignedIn { get; set; }

    public override string ToString() => $"KeepMeSignedIn: {KeepMeSignedIn?.ToString() ?? "not set"}";
}
