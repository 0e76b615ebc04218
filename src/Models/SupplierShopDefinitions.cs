/*
 * Supplier definitions and the saved records around buying from them. A SupplierShopDef gives the
 * unlock cost and license, slot counts, a rotation period, pool filters and its declared slots.
 * Each slot carries an item id, cost and price inputs, multipliers and a daily limit.
 * SupplierPriceQuote holds a price breakdown, and rotation, lifetime purchase, daily purchase and
 * product sales data are kept as rows keyed by shop or supplier id and item id.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class SupplierShopDef
{
    public string Id { get; set; } = "";
    public string RequiredLicenseId { get; set; } = "";
    public string ContractGroupId { get; set; } = "";
    public bool ContractEligible { get; set; } = true;
    public string ContactId { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    public string SpecialtyItemId { get; set; } = "";
    public string IntroductionKey { get; set; } = "";
    public string[] Categories { get; set; } = Array.Empty<string>();
    public int UnlockMoneyCost { get; set; } = 10;
    public string[] AutoUnlockSupplierValueTagIds { get; set; } = Array.Empty<string>();
    public int FixedSlotCount { get; set; } = 3;
    public int BaseVisibleSlotCount { get; set; } = 5;
    public int RotationDays { get; set; } = 7;
    public bool AllowModdedPoolItems { get; set; } = true;
    public bool AllowGeneratedPoolItems { get; set; } = true;
    public int ModdedVisibleSlotCount { get; set; } = 2;
    /// <summary>
    /// The shop and each slot have separate QuotePosition fields, both defaulting to -1, so a slot
    /// can hold a value apart from its shop's.
    /// </summary>
    public float QuotePosition { get; set; } = -1f;
    public string[] PoolCategories { get; set; } = Array.Empty<string>();
    public string[] PoolRequiredContextTags { get; set; } = Array.Empty<string>();
    public string[] PoolExcludedContextTags { get; set; } = Array.Empty<string>();
    public int SharedPoolSlotCount { get; set; }
    public SupplierShopSlotDef[] Slots { get; set; } = Array.Empty<SupplierShopSlotDef>();
}

public sealed class SupplierShopSlotDef
{
    public string ItemId { get; set; } = "";
    public int UnitCost { get; set; }
    public int MarketPrice { get; set; }
    /// <summary>
    /// A slot defaults to a market anchor multiplier of 1.35, a wholesale multiplier of 0.72 and a
    /// daily limit of 10 units.
    /// </summary>
    public float MarketAnchorMultiplier { get; set; } = 1.35f;
    public float WholesaleMultiplier { get; set; } = 0.72f;
    public float QuotePosition { get; set; } = -1f;
    public int DailyLimit { get; set; } = 10;
    public bool IsGenerated { get; set; }
    public string[] UnlockableValueTagIds { get; set; } = Array.Empty<string>();
    public int GeneratedSlotIndex { get; set; } = -1;
}

public sealed class SupplierPriceQuote
{
    public int OriginalPrice { get; set; }
    public int UnitCost { get; set; }
    public float DailyMarketMultiplier { get; set; } = 1f;
    public float DemandMarketMultiplier { get; set; } = 1f;
    public int MarketPrice { get; set; }
    public int DailyLimit { get; set; }
    public int PurchasedToday { get; set; }
    public int RemainingToday { get; set; }
    public int ShippingBinPrice { get; set; }
    public int AppraisedValue { get; set; }
}

public sealed class SupplierOfferRotationState
{
    public string ShopId { get; set; } = "";
    public int SlotIndex { get; set; }
    /// <summary>
    /// Records which item a shop's slot holds for one rotation period, and PeriodKey defaults to
    /// -1.
    /// </summary>
    public int PeriodKey { get; set; } = -1;
    public string ItemId { get; set; } = "";
}

public sealed class SupplierPurchaseStatState
{
    public string SupplierId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int QuantityPurchased { get; set; }
}

public sealed class SupplierDailyPurchaseState
{
    public string SupplierId { get; set; } = "";
    public string ItemId { get; set; } = "";
    /// <summary>
    /// Day here, and FirstSoldDay and LastSoldDay below, default to -1.
    /// </summary>
    public int Day { get; set; } = -1;
    public int QuantityPurchased { get; set; }
}

public sealed class ProductSalesStatState
{
    public string ItemId { get; set; } = "";
    public int QuantitySold { get; set; }
    public int FirstSoldDay { get; set; } = -1;
    public int LastSoldDay { get; set; } = -1;
}
