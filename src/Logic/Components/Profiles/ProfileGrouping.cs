namespace Shared.Client.Logic.Components.Profiles;

public class ProfileGrouping
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Order within the group; the lowest number is tried first.
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Weight in the weighted choice within the group; 0 marks a fallback profile.
    /// </summary>
    public int Weight { get; set; }
}
