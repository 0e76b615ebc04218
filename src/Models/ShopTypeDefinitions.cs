/*
 * Definitions for shop types, the effects tied to each level, and combinations built from shop
 * types or other combinations. A shop type lists its accepted categories and an array of level
 * effect entries. A combination names its component ids, the levels needed per rank and a rank
 * cap, and may point to a customer archetype by id.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ShopTypeDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public string RequiredLicenseId { get; set; } = "";
    public string MechanicId { get; set; } = "";
    public CosItemCategory[] AcceptedCategories { get; set; } = Array.Empty<CosItemCategory>();
    public string ProductForm { get; set; } = "Loose";
    public ShopLevelEffectDef[] LevelEffects { get; set; } = Array.Empty<ShopLevelEffectDef>();
    /// <summary>
    /// A negative value keeps sales from earning experience for this shop type; 0 or more lets
    /// them.
    /// </summary>
    public int SellingExperiencePerUnit { get; set; }
}

public sealed class ShopLevelEffectDef
{
    public int Level { get; set; } = 1;
    public int PremiumAcceptancePercent { get; set; }
    public int TipPerUnit { get; set; }
    public int FlatTipPerUnit { get; set; }
    public int RevisitStoreCount { get; set; }
    public string EffectKey { get; set; } = "";
    public bool UnlockTemperature { get; set; }
    public string FactDimension { get; set; } = "";
    public float ExpiryValueLossMultiplier { get; set; } = 1f;
    public float VisitFeeMultiplierPerDecade { get; set; }
    public int AdditionalDemandCount { get; set; }
    public int CompletedOrderTrafficBonus { get; set; }
    public int RestaurantTipPerStar { get; set; }
    public string RequiredTemperature { get; set; } = "";
}

public sealed class ShopCombinationDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public string[] ComponentShopTypeIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A combination can list other combinations as components as well as shop types, so
    /// definitions can nest.
    /// </summary>
    public string[] ComponentCombinationIds { get; set; } = Array.Empty<string>();
    public string[] SharedMechanicIds { get; set; } = Array.Empty<string>();
    public int LevelsPerRank { get; set; } = 2;
    public int MaxRank { get; set; } = 5;
    public string CustomerArchetypeId { get; set; } = "";
    public string[] RankEffectKeys { get; set; } = Array.Empty<string>();
}
