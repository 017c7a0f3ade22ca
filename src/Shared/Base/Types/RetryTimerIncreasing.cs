namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose timeout doubles on each restart, from minSeconds up to maxSeconds.
/// Reset goes back to minSeconds.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly int _minSeconds;
    private readonly int _maxSeconds;
    private int _currentSeconds;
    private int _nextSeconds;

    public RetryTimerIncreasing(int minSeconds, int maxSeconds, Behavior behavior) : base(minSeconds, behavior)
    {
        _minSeconds = minSeconds;
        _maxSeconds = Math.Max(minSeconds, maxSeconds);
        _currentSeconds = minSeconds;
        _nextSeconds = minSeconds;
    }

    protected override int TimeoutSeconds => _currentSeconds;

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        _currentSeconds = _nextSeconds;
        _nextSeconds = (int)Math.Min(Math.Max(1L, 2L * _nextSeconds), _maxSeconds);
        base.RestartTimer(currentTime, behavior);
    }

    public override void Reset()
    {
        _currentSeconds = _minSeconds;
        _nextSeconds = _minSeconds;
        base.Reset();
    }
}
