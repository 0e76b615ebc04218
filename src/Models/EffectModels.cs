/*
 * Data-driven effect definitions. An effect has a deck, a trigger string, a priority, required
 * mechanic IDs, a list of conditions and a list of actions. An EffectRefDef points at an effect by
 * ID and supplies string parameters. Small state types report whether a trigger condition is met,
 * and give a poster's traffic preview (a fixed amount, or a base plus a per-unit amount times a
 * quantity).
 */
using System;
using System.Collections.Generic;
using StardewValley;

namespace CommercializationOfStardewValley.Models;

public sealed class EffectDef
{
    public string Id { get; set; } = "";
    /// <summary>
    /// DeckId defaults to "base".
    /// </summary>
    public string DeckId { get; set; } = "base";
    public string Trigger { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public int Priority { get; set; }
    public string[] RequiredMechanicIds { get; set; } = Array.Empty<string>();
    public EffectConditionDef[] Conditions { get; set; } = Array.Empty<EffectConditionDef>();
    public EffectActionDef[] Actions { get; set; } = Array.Empty<EffectActionDef>();
}

public sealed class EffectRefDef
{
    public string EffectId { get; set; } = "";
    /// <summary>
    /// The dictionary uses an ordinal, case-insensitive comparer, so "Amount" and "amount" name the
    /// same parameter.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class EffectConditionDef
{
    public string Type { get; set; } = "";
    public string TextKey { get; set; } = "";
    public string MechanicId { get; set; } = "";
    public string ValueTagId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public CosItemCategory? Category { get; set; }
    public string StoredTemperature { get; set; } = "";
    public string Season { get; set; } = "";
    public string Weather { get; set; } = "";
    public string DemandProfileId { get; set; } = "";
    public string DemandGroupId { get; set; } = "";
    public string AreaGroupId { get; set; } = "";
    public string[] FreshnessStates { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Day and time bounds default to int.MinValue and int.MaxValue, so an unset bound spans the
    /// whole int range.
    /// </summary>
    public int MinDay { get; set; } = int.MinValue;
    public int MaxDay { get; set; } = int.MaxValue;
    public int MinTime { get; set; } = int.MinValue;
    public int MaxTime { get; set; } = int.MaxValue;
    public int Count { get; set; } = 1;
    /// <summary>
    /// PreviewOnly defaults to false and Required to true. CombinationId is empty unless set.
    /// </summary>
    public bool PreviewOnly { get; set; }
    public bool Required { get; set; } = true;
    public string CombinationId { get; set; } = "";
}

public sealed class EffectActionDef
{
    /// <summary>
    /// Type is a free string. The many optional fields below all stay at their defaults unless an
    /// action sets them.
    /// </summary>
    public string Type { get; set; } = "";
    public string ItemId { get; set; } = "";
    public CosItemCategory? Category { get; set; }
    public int Amount { get; set; }
    public int BaseAmount { get; set; }
    public int AmountPerUnit { get; set; }
    public int Score { get; set; }
    public int SameDayAmount { get; set; }
    public int MaxCount { get; set; }
    public string StoredTemperature { get; set; } = "";
    public bool SameItem { get; set; }
    public bool SameCategory { get; set; }
    public bool AnyCategory { get; set; }
    public string DemandProfileId { get; set; } = "";
    public string DemandGroupId { get; set; } = "";
    public string AreaGroupId { get; set; } = "";
    public string[] FreshnessStates { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The non-zero defaults are Multiplier 1, Count 1, MinimumPrice 1 and ChancePercent 100. Other
    /// numbers default to 0 and flags to false.
    /// </summary>
    public float Multiplier { get; set; } = 1f;
    public string DynamicAmount { get; set; } = "";
    public int Count { get; set; } = 1;
    public bool Free { get; set; }
    public int MinimumPrice { get; set; } = 1;
    public string[] ItemIds { get; set; } = Array.Empty<string>();
    public string[] ExtraRewardItemIds { get; set; } = Array.Empty<string>();
    public bool OncePerCustomer { get; set; }
    public int ChancePercent { get; set; } = 100;
    public int UnitPricePerNearExpiry { get; set; }
    public int ExtraMoney { get; set; }
    /// <summary>
    /// ReviewScore is a float paired with a ReviewDimension string.
    /// </summary>
    public float ReviewScore { get; set; }
    public string ReviewDimension { get; set; } = "";
}

public sealed class EffectTriggerConditionStatus
{
    public bool IsMet { get; set; }
    public string TextKey { get; set; } = "";
}

public sealed class PosterTrafficPreviewState
{
    public int Amount { get; set; }
    public int BaseAmount { get; set; }
    public int AmountPerUnit { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// IsDynamic flags a preview built from BaseAmount, AmountPerUnit and Quantity rather than a
    /// fixed Amount.
    /// </summary>
    public bool IsDynamic { get; set; }
}
