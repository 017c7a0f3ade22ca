namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client settings pushed by the controller with the authorization data; null values leave the
/// local choice to the user.
/// </summary>
public class ControllerDefinedClientSettings
{
    public bool? KeepMeSignedIn { get; set; }

    /// <summary>Installer of an offered client update (may end in "#sha256=hex"); null when none.</summary>
    public string? ClientUpdateUrl { get; set; }

    /// <summary>Start the offered update without asking the user.</summary>
    public bool ForceClientUpdate { get; set; }

    public override string ToString() => $"KeepMeSignedIn: {KeepMeSignedIn?.ToString() ?? "not set"}";
}
