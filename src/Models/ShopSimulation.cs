/*
 * Persisted shop simulation data: market and promotion state, daily need pools, rule trigger
 * counters, and a per-day feedback record of traffic, demand, shelf and item activity, failure
 * reasons and revenue. ShopSimulationSaveData is the root that groups these. Its SchemaVersion
 * starts at 1, and ExtensionData holds string pairs alongside the typed fields.
 */
namespace CommercializationOfStardewValley.Models;

/// <summary>
/// Counts triggers by rule id, customer id and day, and Day defaults to -1. The rows sit in a plain
/// list, so this type does not enforce one row per key.
/// </summary>
public sealed class RuleTriggerCounterState
{
    public string RuleId { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public int Day { get; set; } = -1;
    public int Count { get; set; }
}

public sealed class DailyShopFeedback
{
    public int Day { get; set; } = -1;
    public int ExpectedTraffic { get; set; }
    public int ActualTraffic { get; set; }
    public Dictionary<string, int> ExpectedDemandByCategory { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ActualDemandByCategory { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ShelfVisits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ItemViews { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ItemCandidates { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ItemPurchases { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> FailureReasons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int EntertainmentRevenue { get; set; }
    public int ProductRevenue { get; set; }
    public Dictionary<string, int> RuleTriggers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ShopSimulationSaveData
{
    public int SchemaVersion { get; set; } = 1;
    public MarketDemandState Market { get; set; } = new();
    public List<DailyNeedPool> NeedPools { get; set; } = [];
    public List<RuleTriggerCounterState> RuleTriggers { get; set; } = [];
    public List<DailyShopFeedback> DailyFeedback { get; set; } = [];
    public PromotionWindowState PromotionWindow { get; set; } = new();
    public Dictionary<string, string> ExtensionData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
