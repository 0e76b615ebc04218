/*
 * Builds read-only snapshots of item pricing, shelf eligibility, customer traffic and poster
 * state, reading the store, save and data services through the shared ServiceHub. Each method
 * creates a new snapshot from the current values and writes nothing back, so a result reflects
 * state only at the moment of the call.
 */
using CommercializationOfStardewValley.Models;
namespace CommercializationOfStardewValley.Services;

public sealed class GameplayQueryService
{
    private readonly ServiceHub services;
    public GameplayQueryService(ServiceHub services) { this.services = services; }

    public ItemPricingSnapshot GetItemPricing(CosItemDef item, ShelfStockBatchState? batch = null, int? transactionPrice = null)
    {
        var marketPrice = services.Store.GetDailyMarketPrice(item);
        // With no batch, the listed price is the daily market price. With a batch, it is the
        // batch's custom price floored at zero, so a negative custom price lists as 0.
        var listedPrice = batch is null ? marketPrice : Math.Max(0, batch.Price.CustomPrice);
        return new ItemPricingSnapshot
        {
            ItemId = item.Id,
            BasePrice = services.Store.GetBaseItemPrice(item),
            MarketPrice = marketPrice,
            ListedPrice = listedPrice,
            TransactionPrice = Math.Max(0, transactionPrice ?? listedPrice),
            PurchaseCost = Math.Max(0, batch?.Price.Cost ?? item.BaseCost),
            PriceToMarketRatio = marketPrice <= 0 ? 0m : (decimal)listedPrice / marketPrice
        };
    }

    public ItemDemandSnapshot GetItemDemand(CosItemDef item, ShelfStockBatchState? batch = null) => new() { ItemId = item.Id };

    public ItemEligibilitySnapshot GetItemEligibility(ShelfState shelf, CosItemDef item) => services.Store.GetItemEligibility(shelf, item);

    public TrafficEvaluationSnapshot GetTraffic()
    {
        var traffic = services.Save.Current.CustomerTraffic;
        // Active customers are the generated count minus those that left or were removed, clamped
        // at zero. For example, 10 generated, 3 left and 2 removed gives 5.
        var active = Math.Max(0, traffic.GeneratedCustomerCount - traffic.LeftCustomerCount - traffic.RemovedCustomerCount);
        return new TrafficEvaluationSnapshot
        {
            BaseTraffic = traffic.OutdoorScore,
            EffectiveTraffic = traffic.FinalScore,
            GeneratedCustomerCount = traffic.GeneratedCustomerCount,
            ActiveCustomerCount = active,
            LeftCustomerCount = traffic.LeftCustomerCount,
            RemovedCustomerCount = traffic.RemovedCustomerCount,
            PendingSpawnCount = traffic.PendingSpawnCount,
            SpawnIntervalSeconds = traffic.SpawnIntervalSeconds,
            MaximumActiveCustomers = traffic.MaximumActiveCustomers,
            SpawnPaused = traffic.SpawnPaused
        };
    }

    public PosterRuntimeSnapshot GetPosterState(string posterId)
    {
        var definition = services.Data.Posters.GetValueOrDefault(posterId);
        // Several racks can hold the same poster, matched without regard to case. The rack with
        // the most remaining days is reported, and with no matching rack RemainingDays is 0.
        var rack = services.Save.Current.PosterRacks.Where(item => item.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(item => item.RemainingDays).FirstOrDefault();
        return new PosterRuntimeSnapshot
        {
            PosterId = posterId,
            IsActive = services.Posters.IsPosterEffectActive(posterId),
            RemainingDays = Math.Max(0, rack?.RemainingDays ?? 0),
            EffectIds = definition?.EffectRefs.Select(reference => reference.EffectId).ToList() ?? new()
        };
    }
}
