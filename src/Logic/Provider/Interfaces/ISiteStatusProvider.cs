/*
 * Contract for the source of site status: it exposes the current site config with an update event,
 * takes new Sites, reports disconnected gateways and can mark all sites disconnected.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

public interface ISiteStatusProvider
{
    event Action<SiteConfig>? OnSiteConfigUpdated;

    bool Suspended { get; }
    SiteConfig? SiteConfig { get; }
    Sites Sites { set; }

    bool ArePrerequisitesFulfilled();

    List<DisconnectedGateway> PopDisconnectedSites();

    void SetAllSitesDisconnected();
}
