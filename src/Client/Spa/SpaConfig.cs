namespace Shared.Client.Spa;

/// <summary>
/// Single Packet Authorization key of a site; empty when the site has none.
/// </summary>
public class SpaConfig
{
    public string? Name { get; set; }
    public string? Key { get; set; }
}
