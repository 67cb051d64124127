/*
 * Compares two lists element by element in order, and hashes their elements in that same order, so
 * lists that Eq calls equal get equal Hash values.
 */
namespace LanraVia.Core;

internal static class Seq
{
    public static bool Eq<T>(IReadOnlyList<T> left, IReadOnlyList<T> right)
        => ReferenceEquals(left, right) || left.SequenceEqual(right);

    public static int Hash<T>(IReadOnlyList<T> items)
    {
        var hash = new HashCode();
        foreach (var item in items) hash.Add(item);
        return hash.ToHashCode();
    }
}
