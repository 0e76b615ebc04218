/*
 * Plain data shapes for customer behavior configuration. A behavior definition bundles customer
 * caps and timings with four nested rule sets: route weights, satisfaction changes, tips and
 * path-failure handling. Demand profiles describe which categories and items a customer accepts,
 * how many it buys, and how its weight varies by time and season. Area groups pair a display-name
 * key with a color. Every property starts with a default, so a freshly constructed object is
 * complete before anything is assigned.
 */
using System;

namespace CommercializationOfStardewValley.Models;

public sealed class CustomerBehaviorDef
{
    public string Id { get; set; } = "default";
    public int MaxActiveCustomers { get; set; } = 3;
    public int InspectTicks { get; set; } = 90;
    public int MaxRegisterQueueLength { get; set; } = 3;
    /// <summary>
    /// The nested rule objects are created with new(), so a definition constructed without them
    /// still exposes their defaults, e.g. RouteWeights.CrowdingPenalty reads 60.
    /// </summary>
    public CustomerRouteWeights RouteWeights { get; set; } = new();
    public CustomerSatisfactionRules SatisfactionRules { get; set; } = new();
    public CustomerTipRules TipRules { get; set; } = new();
    public CustomerPathFailurePolicy PathFailurePolicy { get; set; } = new();
}

public sealed class CustomerTipRules
{
    public int Negative { get; set; } = 0;
    public int Positive { get; set; } = 50;
    public int Neutral { get; set; } = 10;
}

public sealed class CustomerRouteWeights
{
    /// <summary>
    /// Defaults span very different scales: a demand match adds 1000, while price attraction is
    /// 0.01 per gold.
    /// </summary>
    public float DemandMatchBonus { get; set; } = 1000f;
    public float PriceAttractionPerGold { get; set; } = 0.01f;
    public float PathLengthPenalty { get; set; } = 1f;
    public float CrowdingPenalty { get; set; } = 60f;
    public float RandomShelfBonus { get; set; } = 20f;
}

public sealed class CustomerSatisfactionRules
{
    /// <summary>
    /// QueueJoin has no initializer and so defaults to 0, unlike the other satisfaction deltas,
    /// which are +1, +2 or -1.
    /// </summary>
    public int QueueJoin { get; set; }
    public int PurchaseBase { get; set; } = 1;
    public int DemandSatisfied { get; set; } = 2;
    public int QueueBlocked { get; set; } = -1;
    public int PathFailure { get; set; } = -1;
    public int LeaveWithoutPurchase { get; set; } = -1;
}

public sealed class CustomerPathFailurePolicy
{
    public int RetryTicks { get; set; } = 90;
    public int MaxFailures { get; set; } = 3;
    /// <summary>
    /// Failure actions are free strings rather than an enum. The shelf default is "Reselect", and
    /// both register and blocked-queue default to "Leave".
    /// </summary>
    public string ShelfFailureAction { get; set; } = "Reselect";
    public string RegisterFailureAction { get; set; } = "Leave";
    public string QueueBlockedAction { get; set; } = "Leave";
}

public sealed class CustomerDemandProfileDef
{
    public string Id { get; set; } = "";
    public string DemandGroupId { get; set; } = "";
    /// <summary>
    /// Array properties default to empty arrays rather than null.
    /// </summary>
    public CosItemCategory[] AcceptedCategories { get; set; } = Array.Empty<CosItemCategory>();
    public string[] AcceptedItemIds { get; set; } = Array.Empty<string>();
    public string RequiredStorageState { get; set; } = "";
    public int BaseMaxPurchaseCount { get; set; } = 2;
    public string[] TimeSpeechKeys { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Each rule names an NPC, a related NPC, an extra purchase count (default 1) and a speech key.
    /// </summary>
    public CustomerRelationshipExtraPurchaseRule[] RelationshipExtraPurchaseRules { get; set; } = Array.Empty<CustomerRelationshipExtraPurchaseRule>();
    public CustomerDemandWeightRule[] WeightRules { get; set; } = Array.Empty<CustomerDemandWeightRule>();
}

public sealed class CustomerRelationshipExtraPurchaseRule
{
    public string NpcName { get; set; } = "";
    public string RelatedNpcName { get; set; } = "";
    public int ExtraCount { get; set; } = 1;
    public string SpeechKey { get; set; } = "";
}

public sealed class CustomerDemandWeightRule
{
    public int MinTime { get; set; } = 0;
    /// <summary>
    /// With no values set, a weight rule covers MinTime 0 through MaxTime 2600 with Weight 1 and an
    /// empty Season.
    /// </summary>
    public int MaxTime { get; set; } = 2600;
    public float Weight { get; set; } = 1f;
    public string Season { get; set; } = "";
}

public sealed class StoreAreaGroupDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    /// <summary>
    /// Color is kept as a hex color string.
    /// </summary>
    public string Color { get; set; } = "#4DAA57";
}
