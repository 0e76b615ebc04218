// Stand-in for the game (StardewValley): the context tags of item types.
namespace StardewValley;

public static class ItemContextTagManager
{
    private static readonly Dictionary<string, HashSet<string>> baseTags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gives an item type a base context tag (its data's tags).</summary>
    public static void AddBaseTag(string itemId, string tag)
    {
        string id = ItemRegistry.QualifyItemId(itemId);
        if (!baseTags.TryGetValue(id, out var tags))
            baseTags[id] = tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        tags.Add(tag);
    }

    /// <summary>The item type's data has the tag.</summary>
    public static bool HasBaseTag(string itemId, string tag)
    {
        return !string.IsNullOrEmpty(itemId)
            && baseTags.TryGetValue(ItemRegistry.QualifyItemId(itemId), out var tags)
            && tags.Contains(tag);
    }
}
