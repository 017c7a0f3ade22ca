/*
 * Drops null references from a sequence and types the result as non-nullable.
 */
namespace Shared.Utility.Linq;

public static class LinqExtensions
{
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> values) where T : class =>
        values.Where(v => v != null)!;
}
