/*
 * Whether a profile switch is in progress or finished.
 */
namespace Shared.Client.Logic.Components.Profiles;

public enum ProfileSwitching
{
    Switching,
    Done
}
