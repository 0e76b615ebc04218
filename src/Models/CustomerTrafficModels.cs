/*
 * Store traffic configuration and runtime state. Rule definitions give score bounds, random jitter
 * and per-time, per-date and per-weather score tables. Stages map a score range to a customer cap
 * and a spawn gap. Shelf rules grant a bonus per distinct stocked category or item, up to a cap.
 * CustomerTrafficState keeps each bonus source in its own field alongside spawn counters.
 * CustomerTrafficUiSnapshot bundles that state with named source lines and per-shelf breakdowns
 * for display.
 */
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

public sealed class CustomerTrafficRulesDef
{
    public string Id { get; set; } = "default";
    /// <summary>
    /// Default bounds: outdoor score 0 to 300, final score 0 to 1000, random jitter -10 to 10.
    /// </summary>
    public int OutdoorScoreMin { get; set; } = 0;
    public int OutdoorScoreMax { get; set; } = 300;
    public int FinalScoreMin { get; set; } = 0;
    public int RandomMin { get; set; } = -10;
    public int RandomMax { get; set; } = 10;
    public int FinalScoreMax { get; set; } = 1000;
    public CustomerTrafficTimeScores TimeTraffic { get; set; } = new();
    public CustomerTrafficDateScores DateTraffic { get; set; } = new();
    public CustomerTrafficWeatherScores WeatherTraffic { get; set; } = new();
    /// <summary>
    /// No stages by default. A stage's default MaxScore of 1000 matches the default FinalScoreMax.
    /// </summary>
    public CustomerTrafficStageDef[] Stages { get; set; } = System.Array.Empty<CustomerTrafficStageDef>();
}

public sealed class CustomerTrafficTimeScores
{
    public int Opening { get; set; } = 15;
    public int Morning { get; set; } = 45;
    public int Noon { get; set; } = 65;
    public int Afternoon { get; set; } = 55;
    public int EveningPeak { get; set; } = 85;
    public int Night { get; set; } = 35;
    public int NearClosing { get; set; } = 10;
}

public sealed class CustomerTrafficDateScores
{
    public int Weekday { get; set; } = 30;
    public int Weekend { get; set; } = 60;
    public int FestivalEve { get; set; } = 95;
    public int FestivalDay { get; set; } = 120;
}

public sealed class CustomerTrafficWeatherScores
{
    public int Sunny { get; set; } = 55;
    public int Cloudy { get; set; } = 40;
    public int Rain { get; set; } = 25;
    public int Snow { get; set; } = 30;
    public int Storm { get; set; } = 8;
    public int SpecialGood { get; set; } = 70;
    public int SpecialBad { get; set; } = 5;
}

public sealed class CustomerTrafficStageDef
{
    public int MinScore { get; set; }
    public int MaxScore { get; set; } = 1000;
    public int MaxActiveCustomers { get; set; } = 3;
    /// <summary>
    /// The spawn gap is in seconds, default 5.
    /// </summary>
    public float SpawnGapSeconds { get; set; } = 5f;
}

public sealed class ShelfTrafficRulesDef
{
    public string Id { get; set; } = "default";
    public ShelfTrafficRuleDef[] Rules { get; set; } = System.Array.Empty<ShelfTrafficRuleDef>();
}

public sealed class ShelfTrafficRuleDef
{
    public string Id { get; set; } = "";
    public string ShelfDefId { get; set; } = "";
    /// <summary>
    /// RuleType is a string, default "distinct_stock_categories". Both the per-category bonus (5)
    /// and the per-item bonus (10) are present, and MaxBonus defaults to 1000.
    /// </summary>
    public string RuleType { get; set; } = "distinct_stock_categories";
    public int BonusPerDistinctCategory { get; set; } = 5;
    public int BonusPerDistinctItem { get; set; } = 10;
    public int MaxBonus { get; set; } = 1000;
}

public sealed class CustomerTrafficSourceLineState
{
    public string Name { get; set; } = "";
    public int Amount { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class CustomerTrafficUiSnapshot
{
    public CustomerTrafficState Traffic { get; set; } = new();
    public List<CustomerTrafficSourceLineState> Sources { get; set; } = new();
    public List<ShelfTrafficBreakdownState> ShelfTraffic { get; set; } = new();
}

public sealed class ShelfTrafficBreakdownState
{
    public string ShelfInstanceId { get; set; } = "";
    public string ShelfDefId { get; set; } = "";
    public string LocationName { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string RuleType { get; set; } = "";
    /// <summary>
    /// Count, BonusPerUnit and Bonus are stored side by side so the breakdown can show each part.
    /// </summary>
    public int Count { get; set; }
    public int BonusPerUnit { get; set; }
    public int Bonus { get; set; }
    /// <summary>
    /// A shelf not Included carries its reason in ExclusionReason.
    /// </summary>
    public bool Included { get; set; }
    public string ExclusionReason { get; set; } = "";
}

public sealed class CustomerTrafficState
{
    /// <summary>
    /// Day starts at -1, which is distinct from any non-negative day number.
    /// </summary>
    public int Day { get; set; } = -1;
    public int OutdoorScore { get; set; }
    public int ShelfTrafficBonus { get; set; }
    /// <summary>
    /// Poster, effect, future and completed-order bonuses are kept in separate fields alongside the
    /// shelf bonus rather than as one merged number.
    /// </summary>
    public int PosterTrafficBonus { get; set; }
    public int EffectTrafficBonus { get; set; }
    public int FutureTrafficBonus { get; set; }
    public int CompletedOrderTrafficBonus { get; set; }
    public int FinalScore { get; set; }
    /// <summary>
    /// A running traffic total and a sample count are kept as a pair next to the previous day's
    /// average.
    /// </summary>
    public int TrafficSampleTotal { get; set; }
    public int TrafficSampleCount { get; set; }
    public int PreviousDayAverageTraffic { get; set; }
    public float SpawnGapTimerSeconds { get; set; }
    public int GeneratedCustomerCount { get; set; }
    public int LeftCustomerCount { get; set; }
    public int RemovedCustomerCount { get; set; }
    public int PendingSpawnCount { get; set; }
    public float SpawnIntervalSeconds { get; set; }
    public int MaximumActiveCustomers { get; set; }
    public bool SpawnPaused { get; set; }
    /// <summary>
    /// The skip reason is a free-text string, empty by default.
    /// </summary>
    public string LastSpawnSkipReason { get; set; } = "";
}
