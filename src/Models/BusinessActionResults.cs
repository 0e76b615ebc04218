/*
 * Plain data for business actions: a mutation outcome with its old and new values, and a purchase
 * request and purchase result that both carry a transaction id.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class MutationResult
{
    public bool Succeeded { get; init; }
    public int OldValue { get; init; }
    public int NewValue { get; init; }
    /// <summary>
    /// Computed on every read and can be negative; for example, OldValue 12 and NewValue 7 give -5.
    /// </summary>
    public int AppliedDelta => NewValue - OldValue;
    public string Reason { get; init; } = "";
}

public sealed class PurchaseRequest
{
    /// <summary>
    /// Each request built without an explicit id gets its own fresh GUID, formatted as 32 hex
    /// digits with no hyphens.
    /// </summary>
    public string TransactionId { get; init; } = Guid.NewGuid().ToString("N");
    public MirrorCustomerState Customer { get; init; } = new();
    public ShelfState Shelf { get; init; } = new();
    public bool IsTargetItem { get; init; }
    public int? UnitPriceOverride { get; init; }
    public bool DemandSatisfied { get; init; }
    public string BatchId { get; init; } = "";
    public bool PersistShelfState { get; init; } = true;
    public bool IsPromotionalGift { get; init; }
    public string AppliedPosterId { get; init; } = "";
    public string AppliedEffectId { get; init; } = "";
    public GameplayChangeSource Source { get; init; } = new("customer-purchase", GameplayChangeSourceType.Customer);
}

public sealed class PurchaseResult
{
    public bool Succeeded { get; init; }
    public string TransactionId { get; init; } = "";
    public CustomerCartItem? CartItem { get; init; }
    public int TransactionPrice { get; init; }
    public string FailureReason { get; init; } = "";
}
