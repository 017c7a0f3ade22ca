/*
 * Profile settings from the controller: the admin-control and force flags plus the profile URLs.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
    /// <summary>Profile URLs of the collective.</summary>
    public List<string> Profiles { get; set; } = new();

    /// <summary>
    /// Profiles are left out of this text.
    /// </summary>
    public override string ToString() => $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}";
}
