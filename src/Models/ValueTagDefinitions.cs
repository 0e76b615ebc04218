/*
 * Definitions for value tags, raw tags and recipes that produce a value tag from raw tags. A
 * recipe names its output tag and priority, and lists raw tag ids under all-of, any-of group and
 * excluded fields.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ValueTagDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public CosItemCategory[] Categories { get; set; } = Array.Empty<CosItemCategory>();
    /// <summary>
    /// The multiplier and CustomerScoreDelta both default to 1, while AddUnitPrice defaults to 0.
    /// </summary>
    public float UnitPriceMultiplier { get; set; } = 1f;
    public int AddUnitPrice { get; set; }
    public int CustomerScoreDelta { get; set; } = 1;
    public int LifetimeDays { get; set; }
    public string ExclusiveGroup { get; set; } = "";
    public int ExclusivePriority { get; set; }
    public bool AllowSupplierGrant { get; set; }
    public bool IsSpecial { get; set; }
    public string DynamicAddUnitPriceDataKey { get; set; } = "";
    public string[] AlwaysActiveProductForms { get; set; } = Array.Empty<string>();
}

public sealed class RawTagDef
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Group { get; set; } = "";
    public string SourceSummary { get; set; } = "";
}

public sealed class ValueTagRecipeDef
{
    public string Id { get; set; } = "";
    public string OutputValueTagId { get; set; } = "";
    public int Priority { get; set; }
    public string[] RequiredAllRawTagIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A jagged array where each inner array is one group of raw tag ids.
    /// </summary>
    public string[][] RequiredAnyRawTagIds { get; set; } = Array.Empty<string[]>();
    public string[] ExcludedRawTagIds { get; set; } = Array.Empty<string>();
}
