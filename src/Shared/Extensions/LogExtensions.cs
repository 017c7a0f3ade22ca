namespace Shared.Extensions;

using System.Runtime.CompilerServices;

public static class LogExtensions
{
    /// <summary>A log line prefixed with the object's debug name and the calling member.</summary>
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "") =>
        $"[{debugName}] {caller}: {message}";
}
