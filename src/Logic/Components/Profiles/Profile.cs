namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.IdentityProviders;

public class Profile
{
    /// <summary>
    /// Set when the profile belongs to a group of profiles that back each other up.
    /// </summary>
    public ProfileGrouping? Grouping { get; set; }
    public string CaFingerprint { get; set; } = "";
    public string? ExtractedId { get; set; }
    public IdentityProvider? IdentityProvider { get; set; }

    public string ToLogString() => $"profile '{ExtractedId}' (CA {CaFingerprint})";
}
