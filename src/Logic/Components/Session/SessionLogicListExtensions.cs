namespace Shared.Client.Logic.Components.Session;

public static class SessionLogicListExtensions
{
    /// <summary>
    /// How long a session stays unavailable after UnavailableAt before it is tried again.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Chooses the session of a group to use: the first available one by priority, or, when none
    /// is, the one available soonest once its time comes, waiting until cancelled.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = sessionLogics.OrderBy(s => s.Profile.Grouping?.Priority ?? 0).ToList();
        var available = ordered.FirstOrDefault(s => AvailableFrom(s) <= now);
        if (available != null || ordered.Count == 1)
        {
            return available ?? ordered[0];
        }

        var next = ordered.MinBy(AvailableFrom)!;
        await Task.Delay(AvailableFrom(next) - now, cancellationToken).ConfigureAwait(false);
        return next;
    }

    /// <summary>
    /// Weighted random choice by profile weight, ignoring availability; the first session when
    /// all weights are 0.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var pick = random.Next(sessionLogics.Sum(Weight));
        foreach (var sessionLogic in sessionLogics)
        {
            pick -= Weight(sessionLogic);
            if (pick < 0) return sessionLogic;
        }

        return sessionLogics[0];
    }

    private static int Weight(ISessionLogic sessionLogic) => sessionLogic.Profile.Grouping?.Weight ?? 1;

    /// <summary>
    /// MinValue marks a session that is not unavailable.
    /// </summary>
    private static DateTimeOffset AvailableFrom(ISessionLogic sessionLogic) =>
        sessionLogic.UnavailableAt == DateTimeOffset.MinValue ? DateTimeOffset.MinValue : sessionLogic.UnavailableAt + RetryAfter;
}
