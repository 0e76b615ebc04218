/*
 * Read-only result of whether an item can be shelved or bought normally. It holds the separate
 * license, compatibility, capacity and display-only checks, plus a reason text.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ItemEligibilitySnapshot
{
    public string ItemId { get; init; } = "";
    public string ShelfId { get; init; } = "";
    public bool StoreOpeningLicensed { get; init; }
    public bool ShelfCompatible { get; init; }
    public bool HasCapacity { get; init; }
    public bool IsEntertainmentDisplayOnly { get; init; }
    public bool CanBeShelved { get; init; }
    public bool CanBePurchasedNormally { get; init; }
    public string Reason { get; init; } = "";
}
