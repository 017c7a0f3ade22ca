/*
 * Owns one SessionDetails. SetPortalBannerShown sets the flag before raising OnWebStatusUpdated,
 * so handlers read the new value.
 */
namespace Shared.Client.Logic.Components.Session;

public class SessionDetailsHandler
{
    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void SetPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }
}
