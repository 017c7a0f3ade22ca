/*
 * Per-session flag; PortalBannerShown stays false until SessionDetailsHandler sets it.
 */
namespace Shared.Client.Logic.Components.Session;

public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}
