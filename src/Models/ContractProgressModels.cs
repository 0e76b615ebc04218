namespace CommercializationOfStardewValley.Models;

/// <summary>
/// One thing that happened in the game and may move contract objectives. Type is one of
/// ContractProgressEventTypes; an event without an EventId changes nothing.
/// </summary>
public sealed class ContractProgressEvent
{
    public string EventId { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// 0 means the branch owner is unknown; the local player is assumed.
    /// </summary>
    public long OwnerPlayerId { get; set; }
    public int Day { get; set; }
    public string LocationName { get; set; } = "";
    public string SupplierShopId { get; set; } = "";
    public string ShopTypeId { get; set; } = "";
    public string ProductForm { get; set; } = "";
    public string PosterId { get; set; } = "";
    /// <summary>
    /// Total revenue of the event; visit revenue objectives take this rather than the line
    /// revenues.
    /// </summary>
    public int Revenue { get; set; }
    public List<ContractProgressItemLine> Items { get; set; } = new();
}

/// <summary>
/// One item of an event. Lines with no item id, a quantity below 1, an invalid product or a
/// service fee never count toward an objective.
/// </summary>
public sealed class ContractProgressItemLine
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// Other ids the item is known by; an objective item id matches any of them.
    /// </summary>
    public List<string> Aliases { get; set; } = new();
    public string MarketFamilyId { get; set; } = "";
    public List<string> CategoryIds { get; set; } = new();
    /// <summary>
    /// An empty shop type matches an objective of any shop type.
    /// </summary>
    public string ShopTypeId { get; set; } = "";
    public string ProductForm { get; set; } = "Loose";
    public string ShelfDefId { get; set; } = "";
    public int Quantity { get; set; }
    public int Revenue { get; set; }
    public bool IsValidProduct { get; set; }
    public bool IsServiceFee { get; set; }
    public bool IsRestaurantOrderItem { get; set; }
    public bool IsFresh { get; set; }
    public bool IsChilled { get; set; }
}

/// <summary>
/// The objectives an event moved; empty when it moved none.
/// </summary>
public sealed class ContractProgressResult
{
    public List<ContractProgressChange> Changes { get; set; } = new();
    public bool Changed => Changes.Count > 0;
}

public sealed class ContractProgressChange
{
    public string ContractId { get; set; } = "";
    public string ObjectiveId { get; set; } = "";
    public string ObjectiveType { get; set; } = "";
    public int PreviousProgress { get; set; }
    public int CurrentProgress { get; set; }
}

/// <summary>
/// A saved record of one applied event, kept in ProgressionState.ContractProgressAuditEntries.
/// </summary>
public sealed class ContractProgressAuditState
{
    public string EventId { get; set; } = "";
    public string EventType { get; set; } = "";
    public int Day { get; set; }
    public string LocationName { get; set; } = "";
    public int ChangedObjectiveCount { get; set; }
}
