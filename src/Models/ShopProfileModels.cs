/*
 * Saved shop branch state, keyed by owner player id and location name. It records accumulated
 * experience per shop type, the shelf experience ids already claimed, and a daily snapshot of shop
 * type levels, combination ranks and customer archetype weighting. The snapshot's Day defaults to
 * -1.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ShopBranchProfileState
{
    public long OwnerPlayerId { get; set; }
    public string LocationName { get; set; } = "";
    public List<ShopTypeProgressState> TypeProgress { get; set; } = [];
    /// <summary>
    /// Held as a list, so nothing in this type stops the same id from appearing twice.
    /// </summary>
    public List<string> ShelfExperienceClaimedIds { get; set; } = [];
    public ShopProfileSnapshotState DailySnapshot { get; set; } = new();
}

public sealed class ShopTypeProgressState
{
    public string ShopTypeId { get; set; } = "";
    public int Experience { get; set; }
}

public sealed class ShopProfileSnapshotState
{
    public int Day { get; set; } = -1;
    public List<ShopTypeLevelState> ShopTypes { get; set; } = [];
    public List<ShopCombinationLevelState> Combinations { get; set; } = [];
    public List<string> CustomerArchetypeIds { get; set; } = [];
    /// <summary>
    /// The default weight dictionaries compare keys case-insensitively, so archetype ids that
    /// differ only in letter case share one entry.
    /// </summary>
    public Dictionary<string, float> CustomerArchetypeWeightMultipliers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, float> CustomerArchetypeAdditiveWeights { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> PreferredItemScores { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ShopTypeLevelState
{
    public string ShopTypeId { get; set; } = "";
    public int Level { get; set; }
    public int Experience { get; set; }
    public int ProgressValue { get; set; }
    public bool LicenseUnlocked { get; set; }
}

public sealed class ShopCombinationLevelState
{
    public string CombinationId { get; set; } = "";
    public int Rank { get; set; }
}

public sealed class CustomerPoolEntryState
{
    public string ArchetypeId { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    public float Weight { get; set; }
    public float Probability { get; set; }
    public string SourceId { get; set; } = "";
}
