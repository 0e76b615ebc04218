/*
 * Customer orders made of lines, with completion derived from line progress rather than stored. An
 * order is done when it has no lines, or when every line is either filled or marked exhausted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Models;

public sealed class CustomerOrderState
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ArchetypeId { get; set; } = "";
    public List<string> SourceArchetypeIds { get; set; } = new();
    public string TemplateId { get; set; } = "";
    public string Channel { get; set; } = "InStore";
    public int ActiveLineIndex { get; set; }
    public List<CustomerOrderLineState> Lines { get; set; } = new();
    /// <summary>
    /// Example: with two lines, one filled and one exhausted, the order is complete; one unfilled,
    /// non-exhausted line keeps it open.
    /// </summary>
    public bool IsComplete => Lines.Count == 0 || Lines.All(line => line.IsComplete || line.IsExhausted);
}

public sealed class CustomerOrderLineState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TemplateLineId { get; set; } = "";
    public string ArchetypeId { get; set; } = "";
    public string ShopTypeId { get; set; } = "";
    public string ProductForm { get; set; } = "Loose";
    public CosItemCategory[] AcceptedCategories { get; set; } = Array.Empty<CosItemCategory>();
    public string[] AcceptedItemIds { get; set; } = Array.Empty<string>();
    public string RequiredStorageState { get; set; } = "";
    public string[] RequiredFactIds { get; set; } = Array.Empty<string>();
    public string[] PreferredFactIds { get; set; } = Array.Empty<string>();
    public string SubstitutionGroup { get; set; } = "";
    public int Priority { get; set; }
    public int TargetQuantity { get; set; } = 1;
    public int CompletedQuantity { get; set; }
    /// <summary>
    /// An exhausted line counts toward order completion even when CompletedQuantity is short of its
    /// target.
    /// </summary>
    public bool IsExhausted { get; set; }
    public bool AcceptAnyStockedItem { get; set; }
    /// <summary>
    /// A TargetQuantity below 1 is treated as 1. Target 0 with 0 completed is not complete and
    /// leaves RemainingQuantity 1; target 3 with 5 completed gives 0, not -2.
    /// </summary>
    public bool IsComplete => CompletedQuantity >= Math.Max(1, TargetQuantity);
    public int RemainingQuantity => Math.Max(0, Math.Max(1, TargetQuantity) - CompletedQuantity);
}
