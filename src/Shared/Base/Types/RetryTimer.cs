namespace Shared.Base.Types;

/// <summary>
/// Spaces out retries. While Inactive the timer holds nothing back (HasTimedOut is true);
/// once restarted with Normal it times out timeoutSeconds after the restart.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal
    }

    private readonly int _timeoutSeconds;
    private DateTimeOffset? _startedAt;

    public RetryTimer(int timeoutSeconds, Behavior behavior)
    {
        _timeoutSeconds = timeoutSeconds;
        TimeoutBehavior = behavior;
    }

    public Behavior TimeoutBehavior { get; set; }

    protected virtual int TimeoutSeconds => _timeoutSeconds;

    public bool HasTimedOut(Time currentTime) =>
        TimeoutBehavior == Behavior.Inactive
        || _startedAt is not { } startedAt
        || currentTime.ToDateTimeOffset() - startedAt >= TimeSpan.FromSeconds(TimeoutSeconds);

    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        _startedAt = currentTime.ToDateTimeOffset();
        TimeoutBehavior = behavior;
    }

    public virtual void Reset()
    {
        _startedAt = null;
        TimeoutBehavior = Behavior.Inactive;
    }
}
