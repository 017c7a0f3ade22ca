/*
 * Process-wide log filtered by one volatile level, which every write reads without locking. The
 * setter locks only to compare and store the level. It raises OnLogLevelChanged outside the lock,
 * and only when the level actually changed.
 */
namespace Shared.Debug;

/// <summary>
/// Process-wide log. Lines at or above Level go to standard error with time and level.
/// </summary>
public static class Log
{
    private static readonly object LevelLock = new();
    /// <summary>
    /// Messages below this level are dropped; the default is Info.
    /// </summary>
    private static volatile LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            lock (LevelLock)
            {
                if (_level == value)
                {
                    return;
                }
                _level = value;
            }
            // Raised after the lock is released, so handlers never run while LevelLock is held;
            // two racing setters may raise their events in either order.
            OnLogLevelChanged?.Invoke(value);
        }
    }

    public static bool IsDebugEnabled => _level <= LogLevel.Debug;

    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Dump(string message) => Write(LogLevel.Dump, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        // Reads _level once per message, so a concurrent level change affects only later messages.
        if (level < _level)
        {
            return;
        }
        // Console.Error is synchronized, so lines from different threads do not interleave.
        Console.Error.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level.ToString().ToUpperInvariant(),-5}] {message}");
    }
}
