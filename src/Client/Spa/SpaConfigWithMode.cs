namespace Shared.Client.Spa;

/// <summary>
/// A site's SPA key together with the SPA mode to use on its gateways.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string Mode { get; set; } = string.Empty;
}
