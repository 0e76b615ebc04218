/*
 * Plain data classes with no behavior of their own; every property is publicly settable. Their
 * defaults keep a new instance free of nulls: strings start empty and lists and dictionaries start
 * empty. Four of the classes give themselves an Id at construction. DeliveryPackageState and
 * PendingDeliveryPackageState share most of their item and pricing fields. The placed type adds a
 * tile position and two outcome flags, while the pending type adds a due day, a retry count and a
 * world-creation flag.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class PendingDelivery
{
    public long OwnerPlayerId { get; set; }

    public string ItemId { get; set; } = "";

    public int Quantity { get; set; }

    public string SupplierId { get; set; } = "";

    public int UnitCost { get; set; }

    public int MarketPrice { get; set; }

    public List<string> ValueTagIds { get; set; } = [];

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "Grade" and "grade" name one entry. Assigning a
    /// new dictionary through the setter drops this unless the new one is built with the same
    /// comparer.
    /// </summary>
    public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PendingCartRecoveryState
{
    /// <summary>
    /// Guid "N" format gives 32 hex digits with no hyphens, and each new instance gets its own
    /// value unless the setter overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public long OwnerPlayerId { get; set; }

    public string CustomerId { get; set; } = "";

    public string SourceStoreLocationName { get; set; } = "";

    public string SourceShelfInstanceId { get; set; } = "";

    public ShelfStockBatchState Batch { get; set; } = new();
}

public sealed class DeliveryPackageState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public long OwnerPlayerId { get; set; }

    /// <summary>
    /// Starts as the literal "stock" rather than empty, so a package built without setting this
    /// already has a type.
    /// </summary>
    public string PackageType { get; set; } = "stock";

    public string ItemId { get; set; } = "";

    public string ShelfDefId { get; set; } = "";

    /// <summary>
    /// Starts at 1, unlike PendingDelivery.Quantity, which starts at 0.
    /// </summary>
    public int Quantity { get; set; } = 1;

    public string SupplierId { get; set; } = "";

    public int UnitCost { get; set; }

    public int MarketPrice { get; set; }

    public int BogoChancePercent { get; set; }

    public List<string> ValueTagIds { get; set; } = [];

    public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both flags start false, and nothing in this class keeps BogoAwarded consistent with
    /// BogoResolved.
    /// </summary>
    public bool BogoResolved { get; set; }

    public bool BogoAwarded { get; set; }

    public int TileX { get; set; }

    public int TileY { get; set; }

    public string LocationName { get; set; } = "";
}

/// <summary>
/// Carries no tile position. LocationName and DueDay are its only placement data, and
/// WorldPackageCreated starts false.
/// </summary>
public sealed class PendingDeliveryPackageState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public long OwnerPlayerId { get; set; }

    public string PackageType { get; set; } = "stock";

    public string ItemId { get; set; } = "";

    public string ShelfDefId { get; set; } = "";

    public int Quantity { get; set; } = 1;

    public string SupplierId { get; set; } = "";

    public int UnitCost { get; set; }

    public int MarketPrice { get; set; }

    public int BogoChancePercent { get; set; }

    public List<string> ValueTagIds { get; set; } = [];

    public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string LocationName { get; set; } = "";

    public int DueDay { get; set; }

    public int RetryCount { get; set; }

    public bool WorldPackageCreated { get; set; }
}

public sealed class LedgerEntry
{
    public long OwnerPlayerId { get; set; }

    public int Day { get; set; }

    public string TypeKey { get; set; } = "";

    /// <summary>
    /// Signed int, so one entry can record money in either direction.
    /// </summary>
    public int Amount { get; set; }

    public string DetailKey { get; set; } = "";

    public string DetailValue { get; set; } = "";
}

public sealed class CheckoutSnapshotState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public long OwnerPlayerId { get; set; }

    public int Day { get; set; }

    /// <summary>
    /// Defaults to "store" while the other text fields default to empty.
    /// </summary>
    public string CheckoutType { get; set; } = "store";

    public string ReferenceId { get; set; } = "";

    public string CustomerName { get; set; } = "";

    public string StoreLocationName { get; set; } = "";

    public int StoreIndex { get; set; }

    public string MatchKind { get; set; } = "";

    public string DeliveryMode { get; set; } = "";

    public int Total { get; set; }

    public int DeliveryFee { get; set; }

    public int Tip { get; set; }

    public string LedgerCardPngFileName { get; set; } = "";

    /// <summary>
    /// Holds the image bytes as Base64 text, so a 3,000-byte PNG becomes a 4,000-character string.
    /// The pixel size lives separately in LedgerCardWidth and LedgerCardHeight.
    /// </summary>
    public string LedgerCardPngBase64 { get; set; } = "";

    public int LedgerCardWidth { get; set; }

    public int LedgerCardHeight { get; set; }

    /// <summary>
    /// RequestedItems and Items are separate lists of the same element type, and both start empty.
    /// </summary>
    public List<CheckoutSnapshotItemState> RequestedItems { get; set; } = [];

    public List<CheckoutSnapshotItemState> Items { get; set; } = [];
}

public sealed class CheckoutSnapshotItemState
{
    public string ItemId { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public int Quantity { get; set; }

    /// <summary>
    /// BaseUnitPrice and UnitPrice are stored independently, and nothing here derives one from the
    /// other.
    /// </summary>
    public int BaseUnitPrice { get; set; }

    public int UnitPrice { get; set; }

    public List<string> ValueTagIds { get; set; } = [];

    public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> AppliedPosterIds { get; set; } = [];

    public List<string> AppliedEffectIds { get; set; } = [];
}
