namespace Shared.Utility;

public static class StringExtensions
{
    /// <summary>At most maxLength characters of value, with "..." appended when cut.</summary>
    public static string Truncate(this string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength] + "...";
}
