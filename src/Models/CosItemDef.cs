/*
 * Settable item definition record whose string and array members start empty or at fixed defaults,
 * and whose food status is derived from its category.
 */
using System;

namespace CommercializationOfStardewValley.Models;

public sealed class CosItemDef
{
    public string Id { get; set; } = "";
    public string StardewObjectId { get; set; } = "";
    public string QualifiedItemId { get; set; } = "";
    public string NameKey { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public CosItemCategory Category { get; set; } = CosItemCategory.General;
    public string[] AllowedShelfIds { get; set; } = Array.Empty<string>();
    public int BaseCost { get; set; }
    /// <summary>
    /// Computed on each read rather than stored, so it is true only while Category is Food and
    /// changes whenever Category is reassigned.
    /// </summary>
    public bool IsFood => Category == CosItemCategory.Food;
    public int MarketPrice { get; set; }
    public string[] Seasons { get; set; } = Array.Empty<string>();
    public string Color { get; set; } = "none";
    public int ShelfLifeDays { get; set; } = 7;
    public string RecommendedTemperature { get; set; } = "Ambient";
    /// <summary>
    /// This flag and the next are nullable, so an unset value (null) stays distinct from an
    /// explicit false.
    /// </summary>
    public bool? UsesShelfLife { get; set; }
    public bool? UsesStorageTemperature { get; set; }
}
