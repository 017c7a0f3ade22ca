namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A claim the controller asks the device for; "runScript" runs the script Filename and keeps
/// its output under Name.
/// </summary>
public class OnDemandClaimContract
{
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string? Filename { get; set; }

    public override string ToString() => $"{Name}: {Command} {Filename}";
}
