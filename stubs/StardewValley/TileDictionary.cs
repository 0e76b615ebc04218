// Stand-in for the game (StardewValley): a dictionary keyed by tile (a location's objects, its doors) that also lists its pairs.
namespace StardewValley;

public class TileDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    where TKey : notnull
{
    /// <summary>The key/value pairs.</summary>
    public IEnumerable<KeyValuePair<TKey, TValue>> Pairs => this;
}
