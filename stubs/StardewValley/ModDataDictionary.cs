// Stand-in for the game (StardewValley): the string data mods keep on an item, character or location.
namespace StardewValley;

/// <summary>Keys and values written by mods; what is written is kept and read back.</summary>
public class ModDataDictionary : Dictionary<string, string>
{
    public ModDataDictionary()
        : base(StringComparer.Ordinal)
    {
    }

    /// <summary>Replaces the contents with a copy of another dictionary's.</summary>
    public void CopyFrom(IDictionary<string, string> other)
    {
        this.Clear();
        foreach (var pair in other)
            this[pair.Key] = pair.Value;
    }
}
