/*
 * Read-only per-item demand figures: initial, added, removed and remaining demand, sales within
 * and beyond demand, and market supply.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ItemDemandSnapshot
{
    public string ItemId { get; init; } = "";
    public int InitialDemand { get; init; }
    public int AddedDemand { get; init; }
    public int RemovedDemand { get; init; }
    public int RemainingDemand { get; init; }
    public int SoldAgainstDemand { get; init; }
    public int OverDemandSales { get; init; }
    public int MarketSupply { get; init; }
}
