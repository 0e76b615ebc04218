/*
 * Copies shelf stock batches so that stock taken into a customer's cart can be put back on a
 * shelf. CaptureSourceBatch stores a one-unit copy of the batch on the cart item, and
 * CreateReturnBatch later scales that copy to the cart's quantity, or, if no usable copy exists,
 * rebuilds a batch from the cart item's own fields. CloneBatch does the copying for both paths and
 * for CloneRecovery. It builds a new PriceState, a new tag list and a new case-insensitive tag
 * dictionary, so the copy shares none of these with its source.
 */
using System;
using System.Linq;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class CartInventoryRecoveryAlgorithms
{
    /// <summary>Snapshot a source batch with a quantity of one.</summary>
    public static ShelfStockBatchState CaptureSourceBatch(ShelfStockBatchState source)
        => CloneBatch(source, 1);

    /// <summary>Reconstitute stock from the cart's quantity, not the whole old batch.</summary>
    public static ShelfStockBatchState CreateReturnBatch(CustomerCartItem cartItem, int quantity, int fallbackDay)
    {
        // Negative quantities become 0, so a batch is returned even when nothing comes back.
        int amount = Math.Max(0, quantity);
        ShelfStockBatchState? source = cartItem.SourceBatchSnapshot;
        // A snapshot counts only if it names an item; one with a blank ItemId falls through to the
        // rebuild from cart fields below.
        if (source is not null && !string.IsNullOrWhiteSpace(source.ItemId))
        {
            ShelfStockBatchState restored = CloneBatch(source, amount);
            // The cart's own non-blank ids override the snapshot's, so the returned stock keeps
            // the identity recorded on the cart item.
            if (!string.IsNullOrWhiteSpace(cartItem.BatchId)) restored.BatchId = cartItem.BatchId;
            if (!string.IsNullOrWhiteSpace(cartItem.ItemId)) restored.ItemId = cartItem.ItemId!;
            return restored;
        }

        // Negative base prices count as 0, which then allows the unit-price fallback below.
        int price = Math.Max(0, cartItem.BaseUnitPrice);
        if (price == 0 && cartItem.UnitPrice > 0)
        {
            // Fall back to the cart's unit price when no base price was recorded.
            price = cartItem.UnitPrice;
        }
        // The rebuilt batch uses one price for both custom and market price, with zero cost, the
        // market band and a multiplier of 1. It gets a fresh 32-hex-digit GUID when the cart has
        // no batch id, and is stamped as received on fallbackDay. SourceTag, the refrigeration
        // flag and ItemSnapshot keep their defaults, because the cart item carries none of them.
        return new ShelfStockBatchState
        {
            BatchId = string.IsNullOrWhiteSpace(cartItem.BatchId) ? Guid.NewGuid().ToString("N") : cartItem.BatchId!,
            ItemId = cartItem.ItemId ?? string.Empty,
            Quantity = amount,
            Price = new PriceState { CustomPrice = price, MarketPrice = price, Cost = 0, Band = PriceBand.Market, PurchaseProbabilityMultiplier = 1f },
            ReceivedDay = fallbackDay,
            StockedDay = cartItem.StockedDay >= 0 ? cartItem.StockedDay : fallbackDay,
            ShelfLifeDays = cartItem.ShelfLifeDays,
            Quality = cartItem.Quality,
            RecommendedTemperature = cartItem.RecommendedTemperature ?? "Ambient",
            StoredTemperature = cartItem.StoredTemperature ?? "Ambient",
            PreserveType = cartItem.PreserveType ?? string.Empty,
            PreservedItemId = cartItem.PreservedItemId ?? string.Empty,
            TintColor = cartItem.TintColor ?? string.Empty,
            ColorSameIndexAsParentSheetIndex = cartItem.ColorSameIndexAsParentSheetIndex,
            ClothingColor = cartItem.ClothingColor ?? string.Empty,
            ClothingIsPrismatic = cartItem.ClothingIsPrismatic,
            ValueTagIds = cartItem.ValueTagIds?.ToList() ?? new System.Collections.Generic.List<string>(),
            ValueTagData = new System.Collections.Generic.Dictionary<string, string>(cartItem.ValueTagData ?? new System.Collections.Generic.Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A null quantity keeps the source's count, and any result is clamped at 0. For example, a
    /// batch of 5 clones as 5, passing 1 gives 1, and passing -3 gives 0.
    /// </summary>
    public static ShelfStockBatchState CloneBatch(ShelfStockBatchState source, int? quantity = null)
    {
        // A batch with no price is copied with a default PriceState, so the clone always has one.
        PriceState sourcePrice = source.Price ?? new PriceState();
        return new ShelfStockBatchState
        {
            BatchId = source.BatchId ?? string.Empty,
            ItemId = source.ItemId ?? string.Empty,
            Quantity = Math.Max(0, quantity ?? source.Quantity),
            Price = new PriceState { Cost = sourcePrice.Cost, MarketPrice = sourcePrice.MarketPrice, CustomPrice = sourcePrice.CustomPrice, Band = sourcePrice.Band, PurchaseProbabilityMultiplier = sourcePrice.PurchaseProbabilityMultiplier },
            ReceivedDay = source.ReceivedDay,
            StockedDay = source.StockedDay,
            ShelfLifeDays = source.ShelfLifeDays,
            Quality = source.Quality,
            RecommendedTemperature = source.RecommendedTemperature ?? "Ambient",
            StoredTemperature = source.StoredTemperature ?? "Ambient",
            SourceTag = source.SourceTag ?? string.Empty,
            PreserveType = source.PreserveType ?? string.Empty,
            PreservedItemId = source.PreservedItemId ?? string.Empty,
            TintColor = source.TintColor ?? string.Empty,
            ColorSameIndexAsParentSheetIndex = source.ColorSameIndexAsParentSheetIndex,
            ClothingColor = source.ClothingColor ?? string.Empty,
            ClothingIsPrismatic = source.ClothingIsPrismatic,
            RefrigerationShelfLifeBonusApplied = source.RefrigerationShelfLifeBonusApplied,
            ItemSnapshot = source.ItemSnapshot is null ? null : StorageBagAlgorithms.Clone(source.ItemSnapshot),
            ValueTagIds = source.ValueTagIds?.ToList() ?? new System.Collections.Generic.List<string>(),
            ValueTagData = new System.Collections.Generic.Dictionary<string, string>(source.ValueTagData ?? new System.Collections.Generic.Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A record with no batch gets a clone of an empty batch, so the copy's Batch is never null.
    /// </summary>
    public static PendingCartRecoveryState CloneRecovery(PendingCartRecoveryState source)
        => new()
        {
            Id = source.Id ?? string.Empty,
            CustomerId = source.CustomerId ?? string.Empty,
            OwnerPlayerId = source.OwnerPlayerId,
            SourceStoreLocationName = source.SourceStoreLocationName ?? string.Empty,
            SourceShelfInstanceId = source.SourceShelfInstanceId ?? string.Empty,
            Batch = CloneBatch(source.Batch ?? new ShelfStockBatchState())
        };
}
