namespace Shared.Client.Logic.Components.Profiles;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Web;
using Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A controller to sign in to, as given by a profile URL:
/// https://controller[:port][/path]?caFingerprint=..&amp;idp=..[&amp;nextCaFingerprint=..][&amp;name=..][&amp;group=..&amp;priority=..&amp;weight=..]
/// </summary>
public class Profile
{
    /// <summary>
    /// Derived from the controller URL and identity provider name, so adding the same URL twice
    /// names the same profile.
    /// </summary>
    public string? ExtractedId { get; set; }
    public string Name { get; set; } = "";
    public string ControllerUrl { get; set; } = "";
    public string CaFingerprint { get; set; } = "";
    public string? NextCaFingerprint { get; set; }
    public string IdentityProviderName { get; set; } = "";

    /// <summary>
    /// Set when the profile belongs to a group of profiles that back each other up.
    /// </summary>
    public ProfileGrouping? Grouping { get; set; }

    /// <summary>
    /// Set once the controller named the provider; not stored.
    /// </summary>
    [JsonIgnore]
    public IdentityProvider? IdentityProvider { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId}, CA {CaFingerprint})";

    /// <summary>
    /// Null when the URL is not a profile URL: https with a host, caFingerprint and idp, and
    /// whole numbers for priority and weight.
    /// </summary>
    public static Profile? FromUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0)
        {
            return null;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var caFingerprint = query["caFingerprint"];
        var idp = query["idp"];
        if (string.IsNullOrEmpty(caFingerprint) || string.IsNullOrEmpty(idp))
        {
            return null;
        }

        var controllerUrl = uri.GetLeftPart(UriPartial.Path);
        var profile = new Profile
        {
            ExtractedId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{controllerUrl.ToLowerInvariant()}|{idp}")))[..16].ToLowerInvariant(),
            Name = query["name"] ?? uri.Host,
            ControllerUrl = controllerUrl,
            CaFingerprint = caFingerprint.ToLowerInvariant(),
            NextCaFingerprint = query["nextCaFingerprint"]?.ToLowerInvariant(),
            IdentityProviderName = idp
        };

        var group = query["group"];
        if (!string.IsNullOrEmpty(group))
        {
            if (!TryNumber(query["priority"], 0, out var priority) || !TryNumber(query["weight"], 1, out var weight))
            {
                return null;
            }

            profile.Grouping = new ProfileGrouping { Name = group, Priority = priority, Weight = weight };
        }

        return profile;
    }

    private static bool TryNumber(string? value, int defaultValue, out int number)
    {
        number = defaultValue;
        return value == null || (int.TryParse(value, out number) && number >= 0);
    }
}
