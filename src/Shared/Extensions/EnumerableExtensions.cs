namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>The items joined with ", " for logging (no brackets).</summary>
    public static string ToArrayString<T>(this IEnumerable<T> values) => string.Join(", ", values);
}
