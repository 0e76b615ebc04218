/*
 * Builds a case-insensitive lookup from a sequence, keyed by a selector, where the first value
 * seen for a key wins.
 */
namespace CommercializationOfStardewValley.Services;

public static class DataLookupAlgorithms
{
    public static IReadOnlyDictionary<string, T> BuildFirstWinsOrdinalIgnoreCaseIndex<T>(
        IEnumerable<T> values,
        Func<T, string> getKey)
    {
        Dictionary<string, T> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (T value in values)
        {
            string key = getKey(value);
            if (!string.IsNullOrWhiteSpace(key))
            {
                // TryAdd keeps an existing entry, so with "Apple" then "apple" the first value
                // stays.
                index.TryAdd(key, value);
            }
        }

        return index;
    }
}
