namespace Shared.Client.Logic.Components.Controller.Types.Radius;

/// <summary>
/// When a rejected RADIUS challenge answer means the challenge must be initialized again rather
/// than an error shown.
/// </summary>
public static class RadiusRetryPolicy
{
    /// <summary>
    /// True for a request carrying RADIUS state that failed with 401 (wrong answer) or 500.
    /// </summary>
    public static bool ShouldReinitialize(string? state, int statusCode)
    {
        return !string.IsNullOrEmpty(state) && (statusCode == 401 || statusCode == 500);
    }
}
