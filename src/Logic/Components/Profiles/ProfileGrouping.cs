namespace Shared.Client.Logic.Components.Profiles;

public class ProfileGrouping
{
    /// <summary>
    /// Weight in the weighted choice within the group; 0 marks a fallback profile.
    /// </summary>
    public int Weight { get; set; }
}
