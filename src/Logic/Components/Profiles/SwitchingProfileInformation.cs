/*
 * Switch status starting at Done, with a timestamp that defaults to DateTime.MinValue.
 */
namespace Shared.Client.Logic.Components.Profiles;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; } = ProfileSwitching.Done;
    public DateTime Timestamp { get; set; }
}
