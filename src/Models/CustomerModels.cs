/*
 * Mutable state for simulated customers, market demand and decision tracing, with no logic of
 * their own. CustomerIntent and CustomerMemory hold per-customer plans, and DailyNeedPool keeps a
 * list of intents in Remaining next to a ConsumedCount. ShelfSummary carries cached figures
 * alongside a Version number. DecisionTrace records candidates as lists of named score components.
 * Sets and dictionaries keyed by ids compare case-insensitively, and days default to -1 so an
 * untouched object carries no real day.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class CustomerIntent
{
    /// <summary>
    /// Each intent gets a fresh 32-hex-digit id at construction; ParentIntentId starts empty.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public CustomerIntentType Type { get; set; }

    public string TargetCategoryId { get; set; } = "";

    public string TargetTagId { get; set; } = "";

    public string TargetItemId { get; set; } = "";

    public string TargetShelfId { get; set; } = "";

    public string DemandProfileId { get; set; } = "";

    public string DemandGroupId { get; set; } = "";

    public int Priority { get; set; }

    public bool IsForced { get; set; }

    /// <summary>
    /// Defaults to "daily-need-pool" instead of empty.
    /// </summary>
    public string SourceId { get; set; } = "daily-need-pool";

    public string ParentIntentId { get; set; } = "";

    public int ChainDepth { get; set; }

    public int TriggerCount { get; set; }

    /// <summary>
    /// AttemptCount starts at 0 and MaxAttempts at 2, but nothing in this class compares them or
    /// stops AttemptCount from passing MaxAttempts.
    /// </summary>
    public int AttemptCount { get; set; }

    public int MaxAttempts { get; set; } = 2;

    public IntentFailurePolicy FailurePolicy { get; set; }
}

public sealed class CustomerMemory
{
    public int CompletedPurchaseCount { get; set; }

    /// <summary>
    /// Starts at 1, while CompletedPurchaseCount starts at 0.
    /// </summary>
    public int PlannedPurchaseCount { get; set; } = 1;

    public int IntentChainDepth { get; set; }

    public int TotalGeneratedIntents { get; set; }

    public int TotalRuleCommands { get; set; }

    public List<CustomerIntent> PendingIntents { get; set; } = [];

    public List<CustomerIntent> SuspendedIntents { get; set; } = [];

    /// <summary>
    /// OrdinalIgnoreCase means adding an id that differs only in case from one already present
    /// returns false and adds nothing; PurchasedItemIds and Flags behave the same way.
    /// </summary>
    public HashSet<string> VisitedShelfIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> PurchasedItemIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Indexing a key that was never set throws KeyNotFoundException, so reads need TryGetValue or
    /// a prior write.
    /// </summary>
    public Dictionary<string, int> Counters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Flags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ShelfSummary
{
    public string ShelfId { get; set; } = "";

    public string LocationName { get; set; } = "";

    public int TileX { get; set; }

    public int TileY { get; set; }

    public string ShelfTypeId { get; set; } = "";

    public int TotalItemCount { get; set; }

    public int DistinctItemCount { get; set; }

    public bool IsEmpty { get; set; }

    public bool IsEntertainmentShelf { get; set; }

    public bool IsAquariumShelf { get; set; }

    public HashSet<string> Categories { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Tags { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, int> ItemCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string HighestHeatItemId { get; set; } = "";

    /// <summary>
    /// The three cached floats and Version are plain values. Nothing in this class recomputes them
    /// or bumps Version when ItemCounts or the other fields change.
    /// </summary>
    public float CachedBaseAttractiveness { get; set; }

    public float CachedAveragePrice { get; set; }

    public float CachedHighestMarketHeat { get; set; }

    public long Version { get; set; }
}

public sealed class CategoryDemandState
{
    public string CategoryId { get; set; } = "";

    /// <summary>
    /// Weight defaults to 1f and PlannedCount to 0.
    /// </summary>
    public float Weight { get; set; } = 1f;

    public int PlannedCount { get; set; }
}

public sealed class ItemHeatState
{
    public string ItemId { get; set; } = "";

    public string CategoryId { get; set; } = "";

    /// <summary>
    /// Both Demand and NormalizedHeat start at 1 rather than 0.
    /// </summary>
    public int Demand { get; set; } = 1;

    public float NormalizedHeat { get; set; } = 1f;
}

public sealed class MarketDemandState
{
    /// <summary>
    /// -1 sets a fresh state apart from any real day numbered 0 or above; DailyNeedPool.Day uses
    /// the same default.
    /// </summary>
    public int Day { get; set; } = -1;

    public List<CategoryDemandState> Categories { get; set; } = [];

    public List<ItemHeatState> Items { get; set; } = [];
}

public sealed class DailyNeedPool
{
    public int Day { get; set; } = -1;

    public string StoreId { get; set; } = "";

    public int ExpectedCustomerCount { get; set; }

    public int Seed { get; set; }

    public int ConsumedCount { get; set; }

    public List<CustomerIntent> Remaining { get; set; } = [];
}

public sealed class DecisionScoreComponent
{
    public string SourceId { get; set; } = "";

    public float Amount { get; set; }
}

public sealed class DecisionCandidateTrace
{
    public string CandidateId { get; set; } = "";

    /// <summary>
    /// Stored separately from Components, so it is not guaranteed to equal the sum of their Amount
    /// values.
    /// </summary>
    public float TotalScore { get; set; }

    public List<DecisionScoreComponent> Components { get; set; } = [];
}

public sealed class DecisionTrace
{
    public string CustomerId { get; set; } = "";

    public string CustomerType { get; set; } = "";

    public string CurrentIntentId { get; set; } = "";

    public string IntentSource { get; set; } = "";

    public int PlannedPurchaseCount { get; set; }

    public List<DecisionCandidateTrace> ShelfCandidates { get; set; } = [];

    public string SelectedShelfId { get; set; } = "";

    public List<DecisionCandidateTrace> ItemCandidates { get; set; } = [];

    public string SelectedItemId { get; set; } = "";

    public string PurchaseFailureReason { get; set; } = "";

    public List<string> TriggeredRuleIds { get; set; } = [];

    public List<string> ProducedCommands { get; set; } = [];

    public string CheckoutKind { get; set; } = "";

    public string LeaveReason { get; set; } = "";
}
