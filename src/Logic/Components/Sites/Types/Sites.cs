namespace Shared.Client.Logic.Components.Sites.Types;

// Status of every site, keyed by site name.
public class Sites
{
    public Sites()
    {
        Statuses = new Dictionary<string, SiteStatus>();
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses;
    }

    public Dictionary<string, SiteStatus>? Statuses { get; set; }
}
