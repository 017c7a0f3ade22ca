namespace Shared.Debug;

/// <summary>Log levels, least severe first; the numeric values are shared with native code.</summary>
public enum LogLevel
{
    Trace = 0,
    Dump = 1,
    Debug = 2,
    Info = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6
}
