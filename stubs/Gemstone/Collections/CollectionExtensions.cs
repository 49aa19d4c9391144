// Stand-in for the outside library's collection extensions (namespace
// Gemstone.Collections.CollectionExtensions: AddOrUpdate, Median).

namespace Gemstone.Collections.CollectionExtensions;

/// <summary>
/// Extensions of collections.
/// </summary>
public static class CollectionExtensions
{
    /// <summary>Sets the value of <paramref name="key"/>, adding the key when it is absent.</summary>
    public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value) => dictionary[key] = value;

    /// <summary>
    /// Gets the middle value of the sorted values: one value for an odd count, the two middle values for an
    /// even count, none for no values.
    /// </summary>
    public static IEnumerable<double> Median(this IEnumerable<double> source)
    {
        double[] values = source.Order().ToArray();

        if (values.Length == 0)
            return [];

        int middle = values.Length / 2;
        return values.Length % 2 == 1 ? [values[middle]] : [values[middle - 1], values[middle]];
    }
}
