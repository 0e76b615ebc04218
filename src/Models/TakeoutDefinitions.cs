/*
 * Takeout order, rule and bag data. An order records who asked, where to deliver (a location name
 * and a tile Point from the XNA framework), its status and mode, a countdown, counters for bag
 * changes, the requested and delivered lines, and the fee, tip, total, review and claim fields.
 * TakeoutRulesDef supplies a default bag id and capacity plus a per-bag capacity map. A bag state
 * lists slots, each a variant snapshot with a count, and carries a revision number.
 */
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models;

public sealed class TakeoutOrderState
{
    /// <summary>
    /// ModelVersion starts at this constant, so a newly built order carries version 6, but the
    /// public setter lets an older stored number overwrite it.
    /// </summary>
    public const int CurrentModelVersion = 6;

    public int ModelVersion { get; set; } = CurrentModelVersion;
    /// <summary>
    /// Each new order gets a fresh GUID formatted with "N": 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string RequesterNpcName { get; set; } = "";
    public string RequesterDisplayName { get; set; } = "";
    public string TargetLocationName { get; set; } = "";
    public Point TargetTile { get; set; }
    public TakeoutOrderStatus Status { get; set; }
    public TakeoutDeliveryMode DeliveryMode { get; set; }
    public int CreatedDay { get; set; }
    public int CreatedTime { get; set; }
    /// <summary>
    /// The countdown starts at 300 seconds as a float, and the last bag change time starts at -1.
    /// </summary>
    public float RemainingSeconds { get; set; } = 300f;
    public float DeliveryElapsedSeconds { get; set; }
    public float LastBagMutationElapsedSeconds { get; set; } = -1f;
    public int BagMutationCount { get; set; }
    public int BagMutationDuringJourneyCount { get; set; }
    public bool DeliveryJourneyStarted { get; set; }
    public bool PlayerDidOtherActivity { get; set; }
    public bool DeliveredInRain { get; set; }
    public List<TakeoutOrderLineState> RequestedItems { get; set; } = [];
    public List<TakeoutOrderLineState> DeliveredItems { get; set; } = [];
    public int DeliveredTime { get; set; }
    public int RequestedTotal { get; set; }
    public int DeliveredTotal { get; set; }
    public int DeliveryDistanceTiles { get; set; }
    public int BaseDeliveryFee { get; set; }
    public int DeliveryFee { get; set; }
    public int Tip { get; set; }
    public int FinalTotal { get; set; }
    public float ReviewScore { get; set; }
    public string ReviewBodyKey { get; set; } = "";
    public bool ReviewPublished { get; set; }
    public bool SettlementCommitted { get; set; }
    public string MatchKind { get; set; } = "";
    public long ClaimedByPlayerId { get; set; }
    public string ClaimedByPlayerName { get; set; } = "";
    /// <summary>
    /// These defaults repeat the literals in TakeoutRulesDef as separate values, so changing one
    /// set does not change the other.
    /// </summary>
    public string BagQualifiedItemId { get; set; } = "(O)bratelio.COS.TakeoutBag";
    public int BagSlotCapacity { get; set; } = 6;
}

public sealed class TakeoutRulesDef
{
    public string Id { get; set; } = "default";
    public string DefaultBagQualifiedItemId { get; set; } = "(O)bratelio.COS.TakeoutBag";
    public int DefaultBagSlotCapacity { get; set; } = 6;
    public int ItemsPerLevel { get; set; } = 3;
    public int OrderVarietyCapacityDivisor { get; set; } = 2;
    public Dictionary<string, int> BagSlotCapacities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class TakeoutOrderLineState
{
    public string QualifiedItemId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Quantity { get; set; } = 1;
    public int UnitPrice { get; set; }
    public int BaseUnitPrice { get; set; }
    public int MarketPrice { get; set; }
    public int Quality { get; set; }
    public List<string> ValueTagIds { get; set; } = [];
    public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int ShelfLifeDays { get; set; }
    public string FreshnessState { get; set; } = "";
    public int StockedDay { get; set; } = -1;
    public string StoredTemperature { get; set; } = "";
}

public sealed class TakeoutBagStateV1
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public string BagId { get; set; } = Guid.NewGuid().ToString("N");
    public List<TakeoutBagSlotState> Slots { get; set; } = [];
    public long Revision { get; set; }
}

public sealed class TakeoutBagSlotState
{
    public CommercializationOfStardewValley.Services.StorageBagVariantSnapshot Snapshot { get; set; } = new();
    public int Count { get; set; }
}
