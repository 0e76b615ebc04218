/*
 * Tooltip data for an item. It holds flags that choose which sections show (shelf life, storage
 * temperature, source, age, value tags, unknown markers), the values those sections display, and a
 * list of value-tag lines, each with a name, value text and category.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models;

public sealed class CosItemTooltipInfo
{
    public bool ShowShelfLife { get; set; }
    public bool ShowStorageTemperature { get; set; }
    public bool ShowSource { get; set; }
    public bool ShowAge { get; set; }
    public string AgeDisplayText { get; set; } = "";
    public int AgeYears { get; set; }
    public int ShelfLifeDisplayDays { get; set; }
    public string FreshnessState { get; set; } = "";
    public bool ShelfLifeExpired { get; set; }
    /// <summary>
    /// Both temperatures are strings that default to "Ambient".
    /// </summary>
    public string RecommendedTemperature { get; set; } = "Ambient";
    public string StoredTemperature { get; set; } = "Ambient";
    public bool ShowValueTags { get; set; }
    /// <summary>
    /// ShowValueTagValues defaults to true, while every other Show flag defaults to false.
    /// </summary>
    public bool ShowValueTagValues { get; set; } = true;
    public bool ShowUnknownTrait { get; set; }
    public bool ShowUnknownValueTag { get; set; }
    public List<CosValueTagTooltipLine> ActiveValueTags { get; set; } = new();
    public string SourceSummary { get; set; } = "";
}

public sealed class CosValueTagTooltipLine
{
    public string DisplayName { get; set; } = "";
    public string ValueText { get; set; } = "";
    /// <summary>
    /// Category defaults to CosItemCategory.General.
    /// </summary>
    public CosItemCategory Category { get; set; } = CosItemCategory.General;
}
