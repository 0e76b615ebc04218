/*
 * Configuration shapes for market conditions: a condition lists hot categories, a duration, demand
 * and external stock ranges, random factors and per-tick chances, plus tier tables, a price
 * distribution rule, demand families and item valuation rules. Each tier type pairs a lower and an
 * upper bound with its values. Upper bounds default to their type's maximum, so a tier that sets
 * no upper bound stays open-ended.
 */
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

public sealed class MarketConditionDef
{
	public string Id { get; set; } = "";
	public string NameKey { get; set; } = "";
	public string DescriptionKey { get; set; } = "";
	public string[] EffectIds { get; set; } = [];
	
	public CosItemCategory[] HotCategories { get; set; } = [];

	public int DurationDays { get; set; } = 1;

	/// <summary>
	/// BaseDemandMin and BaseDemandMax default to the range 2 to 8, and ExternalStockMin and
	/// ExternalStockMax below default to 0 to 10.
	/// </summary>
	public int BaseDemandMin { get; set; } = 2;
	public int BaseDemandMax { get; set; } = 8;
	public int DemandScale { get; set; } = 1;
	public int FamilyLayoutVersion { get; set; } = 1;
	public int ExternalStockMin { get; set; } = 0;
	public int ExternalStockMax { get; set; } = 10;
	/// <summary>
	/// The random factor defaults span 0.9 to 1.1, ten percent either side of 1.
	/// </summary>
	public float RandomFactorMin { get; set; } = 0.9f;
	public float RandomFactorMax { get; set; } = 1.1f;
	public float DemandGiveUpDecayChance { get; set; } = 0.15f;
	public float FamilyDemandFallbackPurchaseChance { get; set; } = 0.7f;

	public float ExternalSalesChancePerTick { get; set; } = 0.2f;
	public int MaxExternalSalesPerTick { get; set; } = 2;

	public float DemandDecayChancePerTick { get; set; } = 0.08f;
	public int MaxDemandDecayPerTick { get; set; } = 1;

	public MarketPressureTierDef[] PressureTiers { get; set; } = [];
	public MarketScoreTierDef[] ProductPremiumTiers { get; set; } = [];
	public MarketScoreTierDef[] QualityResistanceTiers { get; set; } = [];
	public MarketScoreTierDef[] PainfulPurchaseChanceTiers { get; set; } = [];
	public MarketRatioTierDef[] OverpriceGoOutsideChanceTiers { get; set; } = [];
	public MarketDistributionRuleDef Distribution { get; set; } = new();
	public MarketDemandFamilyDef[] DemandFamilies { get; set; } = [];
	public ItemValuationRuleDef[] ValuationRules { get; set; } = [];
}

public sealed class MarketDemandFamilyDef
{
	public string Id { get; set; } = "";
	public string NameKey { get; set; } = "";
	public string IconItemId { get; set; } = "";
	public float BaseShare { get; set; } = 0.05f;
	public int MinimumDemand { get; set; } = 1;
	public CosItemCategory[] Categories { get; set; } = [];
	public string[] PreserveTypes { get; set; } = [];
	public string[] ItemIds { get; set; } = [];
	public string[] ContextTags { get; set; } = [];
	/// <summary>
	/// Keyed by plain strings, unlike Categories, which holds CosItemCategory values.
	/// </summary>
	public Dictionary<string, float> DetailCategoryShares { get; set; } = [];
	/// <summary>
	/// The default multipliers of 0.5 and 1.5 span half to one and a half times.
	/// </summary>
	public float ExternalStockMinMultiplier { get; set; } = 0.5f;
	public float ExternalStockMaxMultiplier { get; set; } = 1.5f;
}

public sealed class ItemValuationRuleDef
{
	public string Id { get; set; } = "";
	public int Priority { get; set; }
	public CosItemCategory[] Categories { get; set; } = [];
	public string[] ItemIds { get; set; } = [];
	public string[] PreserveTypes { get; set; } = [];
	public string[] ContextTags { get; set; } = [];
	/// <summary>
	/// All numeric fields of a valuation rule default to 0 and GalaxyWeapon defaults to false, so
	/// any field left unset holds zero.
	/// </summary>
	public bool GalaxyWeapon { get; set; }
	public int MinimumAppraisedValue { get; set; }
	public int MinimumSupplierCost { get; set; }
	public int MinimumMarketPrice { get; set; }
	public float PreservedInputMultiplier { get; set; }
	public int PreservedInputAdditive { get; set; }
}

public sealed class MarketDistributionRuleDef
{
	/// <summary>
	/// Normal multipliers default to 0.5 to 1.5, and ScarceMaxMultiplier defaults higher at 2.0.
	/// </summary>
	public float NormalMinMultiplier { get; set; } = 0.5f;
	public float NormalMaxMultiplier { get; set; } = 1.5f;
	public float ScarceMaxMultiplier { get; set; } = 2.0f;
	public int ScarceCategoryItemThreshold { get; set; } = 80;
	/// <summary>
	/// Both dictionaries are keyed by strings and start empty.
	/// </summary>
	public Dictionary<string, float> CategoryItemCountMultipliers { get; set; } = [];
	public Dictionary<string, int> CategoryMinimumItemCounts { get; set; } = [];
	public float DemandPricePenalty { get; set; } = 0.45f;
	public float StockPricePenalty { get; set; } = 0.8f;
	public float MinimumDemandPriceWeight { get; set; } = 0.4f;
	public float LowPriceSurplusChance { get; set; } = 0.5f;
	public float HighPriceSurplusChance { get; set; } = 0.2f;
	public int PlayerCategorySalesSurplusThreshold { get; set; } = 15;
	public int PlayerCategorySalesMaxExtraStock { get; set; } = 20;
	public float DetailDemandConcentration { get; set; } = 1.15f;
	public float DetailStockConcentration { get; set; } = 1.05f;
}

public sealed class MarketPressureTierDef
{
	public string Id { get; set; } = "";
	public float MinPressure { get; set; }
	/// <summary>
	/// float.MaxValue leaves the tier with no practical upper bound unless one is set.
	/// PriceFactorMin and PriceFactorMax both default to 1.
	/// </summary>
	public float MaxPressure { get; set; } = float.MaxValue;
	public float PriceFactorMin { get; set; } = 1.0f;
	public float PriceFactorMax { get; set; } = 1.0f;
	public float OutsideAvailabilityFactor { get; set; } = 1.0f;
	public bool ExternalStockZero { get; set; }
	public int DemandHeatScore { get; set; }
	public float ScarcityBonus { get; set; }
}

public sealed class MarketScoreTierDef
{
	public int MinScore { get; set; }
	/// <summary>
	/// int.MaxValue leaves the default score range open-ended above MinScore.
	/// </summary>
	public int MaxScore { get; set; } = int.MaxValue;
	public float Value { get; set; }
}

public sealed class MarketRatioTierDef
{
	/// <summary>
	/// Ratio tiers start at 1 by default, whereas score and pressure tiers start at 0.
	/// </summary>
	public float MinRatio { get; set; } = 1f;
	public float MaxRatio { get; set; } = float.MaxValue;
	public float ChanceMin { get; set; }
	public float ChanceMax { get; set; }
}
