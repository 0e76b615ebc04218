/*
 * Saved and derived market snapshots at three levels: per item, per demand family, and per item
 * inside a family. Each is keyed by Day and an id and carries demand counters, external stock and
 * a generation source. The remaining types are views and results: family summaries with icons,
 * price change highlights, item demand summaries, valuation minimums with the rule ids applied,
 * the shared distribution state, and a purchase decision.
 */
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

// 存檔狀態：品項粒度的每日需求快照，為跨天連續性保存。
public sealed class DailyMarketState
{
	/// <summary>
	/// Day starts at -1, below any day index, until a snapshot is assigned. The family and
	/// item-in-family states use the same default.
	/// </summary>
	public int Day { get; set; } = -1;
	public string ItemId { get; set; } = "";
	/// <summary>
	/// MarketDemand sits beside counters for initial, added and removed demand and for sales made
	/// against or beyond demand. The family and item-in-family states repeat the same set.
	/// </summary>
	public int MarketDemand { get; set; }
	public int InitialDemand { get; set; }
	public int AddedDemand { get; set; }
	public int RemovedDemand { get; set; }
	public int SoldAgainstDemand { get; set; }
	public int OverDemandSales { get; set; }
	public int ExternalStock { get; set; }

	public int MarketPrice { get; set; }
	public string PressureTierId { get; set; } = "";
	public float MarketPressure { get; set; }

	/// <summary>
	/// LastSimulatedTime also starts at -1, before any time of day.
	/// </summary>
	public int LastSimulatedTime { get; set; } = -1;

	public int PlayerSold { get; set; }
	public int ExternalSold { get; set; }
	public int DemandLost { get; set; }

	public string GenerationSource { get; set; } = "";
	/// <summary>
	/// Both weights default to 1, like the fields of the same names in MarketDistributionItemState.
	/// </summary>
	public float DemandPriceWeight { get; set; } = 1f;
	public float StockPriceWeight { get; set; } = 1f;
}

// Stored derived state: family-level daily needs for cross-day continuity.
public sealed class DailyMarketFamilyState
{
	public int Day { get; set; } = -1;
	public string FamilyId { get; set; } = "";
	public int ExpectedCustomerCount { get; set; }
	/// <summary>
	/// DemandScale defaults to 1, the same as the MarketConditionDef default.
	/// </summary>
	public int DemandScale { get; set; } = 1;

	public int MarketDemand { get; set; }
	public int InitialDemand { get; set; }
	public int AddedDemand { get; set; }
	public int RemovedDemand { get; set; }
	public int SoldAgainstDemand { get; set; }
	public int OverDemandSales { get; set; }
	public int ExternalStock { get; set; }

	public int LastSimulatedTime { get; set; } = -1;
	public int ExternalSold { get; set; }
	public int DemandLost { get; set; }
	public string PressureTierId { get; set; } = "";
	public float MarketPressure { get; set; }
	/// <summary>
	/// PriceIndexPercent starts at 100, that is, one hundred percent.
	/// </summary>
	public int PriceIndexPercent { get; set; } = 100;

	public string GenerationSource { get; set; } = "";
}

// Stored derived state: item allocation inside one market demand family.
public sealed class DailyMarketItemDemandState
{
	public int Day { get; set; } = -1;
	public string FamilyId { get; set; } = "";
	public string ItemId { get; set; } = "";

	public int MarketDemand { get; set; }
	public int InitialDemand { get; set; }
	public int AddedDemand { get; set; }
	public int RemovedDemand { get; set; }
	public int SoldAgainstDemand { get; set; }
	public int OverDemandSales { get; set; }

	public int ExternalStock { get; set; }
	public int OwnedCountAtAllocation { get; set; }

	public float DemandWeight { get; set; } = 1f;
	public float StockWeight { get; set; } = 1f;
	/// <summary>
	/// InventoryBiasMode is a free string that defaults to "neutral", and the weights beside it
	/// default to 1.
	/// </summary>
	public string InventoryBiasMode { get; set; } = "neutral";

	public string GenerationSource { get; set; } = "";
}

public sealed class MarketDemandFamilySummary
{
	public MarketDemandFamilyDef Definition { get; set; } = new();
	public DailyMarketFamilyState State { get; set; } = new();
	public CosItemDef? IconItem { get; set; }
}

public sealed class DailyMarketPriceHighlights
{
	/// <summary>
	/// Both highlights are nullable and start as null.
	/// </summary>
	public MarketFamilyPriceHighlight? BiggestIncrease { get; set; }
	public MarketFamilyPriceHighlight? BiggestDecrease { get; set; }
}

public sealed class MarketFamilyPriceHighlight
{
	public string FamilyId { get; set; } = "";
	public string DisplayNameKey { get; set; } = "";
	public int ChangePercent { get; set; }
	public CosItemDef? IconItem { get; set; }
}

public sealed class MarketFamilyItemDemandSummary
{
	/// <summary>
	/// Item starts as a new CosItemDef rather than null.
	/// </summary>
	public CosItemDef Item { get; set; } = new();
	public CosItemCategory Category { get; set; }
	public int MarketDemand { get; set; }
	public int ExternalStock { get; set; }
	public bool UsesSharedFamilyPool { get; set; }
}

public sealed class ItemValuationSnapshot
{
	public int MinimumAppraisedValue { get; set; }
	public int MinimumSupplierCost { get; set; }
	public int MinimumMarketPrice { get; set; }
	public string[] AppliedRuleIds { get; set; } = [];
}

// 論壇生成與市場計算共用的分布狀態。
// 需求熱度仍屬品類，價格罕見度改為單品獨立，藉此避免整類同時被判定為罕見。
public sealed class MarketDistributionState
{
	/// <summary>
	/// Fingerprint starts empty and BuiltDay starts at -1.
	/// </summary>
	public string Fingerprint { get; set; } = "";
	public int BuiltDay { get; set; } = -1;
	public List<MarketDistributionCategoryState> Categories { get; set; } = [];
	public List<MarketDistributionItemState> Items { get; set; } = [];
}

public sealed class MarketDistributionCategoryState
{
	public string Category { get; set; } = "";
	public int ItemCount { get; set; }
	/// <summary>
	/// Demand median, minimum and maximum default to 1, while the base price bounds default to 0.
	/// </summary>
	public int DemandMedian { get; set; } = 1;
	public int DemandMin { get; set; } = 1;
	public int DemandMax { get; set; } = 1;
	public int MinBasePrice { get; set; }
	public int MaxBasePrice { get; set; }
}

public sealed class MarketDistributionItemState
{
	public string ItemId { get; set; } = "";
	public string Category { get; set; } = "";
	public int BasePrice { get; set; }
	public float PricePercentile { get; set; }
	public float DemandPriceWeight { get; set; } = 1f;
	public float StockPriceWeight { get; set; } = 1f;
}

public sealed class MarketPurchaseDecision
{
	public MarketPurchaseOutcome Outcome { get; set; }
	public int ProductScore { get; set; }
	public string PressureTierId { get; set; } = "";
	public int MarketPrice { get; set; }
	public int MaxAcceptablePrice { get; set; }
	/// <summary>
	/// MaxAcceptableRatio defaults to 1, while every other numeric field of the decision starts at
	/// 0.
	/// </summary>
	public float MaxAcceptableRatio { get; set; } = 1f;
	public float GoOutsideChance { get; set; }
	public bool UsedFamilyDemandFallback { get; set; }
	public int ItemDemand { get; set; }
	public int FamilyDemand { get; set; }
}
