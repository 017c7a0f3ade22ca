namespace Shared.Vpn;

// Element-wise list comparison for the deployment value types; null equals null only.
internal static class ListEquality
{
    public static bool Equal<T>(List<T>? a, List<T>? b) =>
        ReferenceEquals(a, b) || (a != null && b != null && a.SequenceEqual(b));

    public static int Hash<T>(List<T>? list)
    {
        if (list == null)
            return 0;
        var hash = new HashCode();
        foreach (var item in list)
            hash.Add(item);
        return hash.ToHashCode();
    }
}
