/*
 * Executes a single-unit purchase from a shelf batch, turning a request into a priced cart line.
 * It checks the shelf, batch, item definition and eligibility in order, then snapshots the batch
 * into a self-contained cart item. Promotion, customer and shop-profile services adjust it, then
 * the stock is decremented and saved or refreshed. Finally the line is committed to the customer,
 * recorded by the simulation and logged to the ledger. Every failure return comes before the batch
 * quantity changes.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed class PurchaseTransactionService
{
    private readonly ServiceHub services;

    public PurchaseTransactionService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Returns a failed result with a reason code on the first failing check. On success the
    /// result's TransactionPrice is the line's UnitPrice after promotions and customer preparation
    /// have adjusted it.
    /// </summary>
    public PurchaseResult TryExecute(PurchaseRequest request)
    {
        // A blank or whitespace id is replaced by a fresh 32-character hex GUID, so both results
        // and ledger entries always carry an id.
        string transactionId = string.IsNullOrWhiteSpace(request.TransactionId)
            ? Guid.NewGuid().ToString("N")
            : request.TransactionId;
        // The `with` expression builds a new source value tagged with the customer, shelf and
        // transaction, and leaves request.Source unchanged; it is used only for the ledger entry.
        GameplayChangeSource source = request.Source with
        {
            CustomerId = request.Customer.Id,
            ShelfId = request.Shelf.InstanceId,
            TransactionId = transactionId
        };
        // Shelves not held in the current save's shelf collection are rejected before any stock
        // lookup.
        if (!this.services.Save.Current.Shelves.Contains(request.Shelf))
        {
            return Failed(transactionId, "shelf-not-authoritative");
        }

        if (StoreService.IsDisplayOnlyShelf(request.Shelf))
        {
            return Failed(transactionId, "entertainment-display-only");
        }

        ShelfSlotState slot = this.services.Store.GetShelfSlot(request.Shelf);
        // Batch ids match case-insensitively, and only a batch with stock left counts. A matching
        // batch at quantity 0 therefore reports stock-unavailable.
        ShelfStockBatchState batch = slot.Batches.FirstOrDefault(candidate =>
            candidate.BatchId.Equals(request.BatchId, StringComparison.OrdinalIgnoreCase) &&
            candidate.Quantity > 0);
        if (batch is null)
        {
            return Failed(transactionId, "stock-unavailable");
        }

        if (!this.services.Store.TryResolveStockItemDef(batch.ItemId, out CosItemDef itemDef) || itemDef is null)
        {
            return Failed(transactionId, "item-unresolved");
        }

        ItemEligibilitySnapshot eligibility = this.services.GameplayQuery
            .GetItemEligibility(request.Shelf, itemDef);
        if (!eligibility.CanBePurchasedNormally)
        {
            return Failed(
                transactionId,
                string.IsNullOrWhiteSpace(eligibility.Reason)
                    ? "not-purchasable"
                    : eligibility.Reason);
        }

        string locationName = request.Shelf.LocationName;
        long ownerPlayerId = this.services.ProgressScopes
            .GetBranchOwnerPlayerId(locationName);
        // Materialised once, so pricing uses the same tag list that is stored on the cart line.
        List<string> valueTagIds = this.services.Store
            .GetActiveValueTagIdsForBatch(batch, locationName)
            .ToList();
        // Capture the model before mutating its authoritative stock. Player
        // sale entries must own their cart data instead of following the
        // ShelfState object after the final item is removed.
        int basePrice = request.UnitPriceOverride.HasValue
            ? Math.Max(0, request.UnitPriceOverride.Value)
            : Math.Max(1, batch.Price.CustomPrice);
        // Overrides are clamped to at least 0, so a line can be free; the shelf price is clamped
        // to at least 1. For example, an override of -5 prices at 0, while CustomPrice 0 with no
        // override prices at 1.
        var cartItem = new CustomerCartItem
        {
            LineId = Guid.NewGuid().ToString("N"),
            OwnerPlayerId = ownerPlayerId,
            SourceStoreLocationName = locationName,
            ItemId = batch.ItemId,
            Quantity = 1,
            BaseUnitPrice = basePrice,
            UnitPrice = this.services.Store.ApplyBaseValueTagPrice(
                basePrice,
                valueTagIds,
                batch.ValueTagData,
                locationName),
            IsTargetItem = request.IsTargetItem,
            SourceShelfInstanceId = request.Shelf.InstanceId,
            BatchId = batch.BatchId,
            SourceBatchSnapshot = CartInventoryRecoveryAlgorithms
                .CaptureSourceBatch(batch),
            StockedDay = batch.StockedDay,
            ShelfLifeDays = batch.ShelfLifeDays,
            Quality = batch.Quality,
            RecommendedTemperature = batch.RecommendedTemperature,
            StoredTemperature = batch.StoredTemperature,
            PreserveType = batch.PreserveType,
            PreservedItemId = batch.PreservedItemId,
            TintColor = batch.TintColor,
            ColorSameIndexAsParentSheetIndex =
                batch.ColorSameIndexAsParentSheetIndex,
            ClothingColor = batch.ClothingColor,
            ClothingIsPrismatic = batch.ClothingIsPrismatic,
            FreshnessState = this.services.Store
                .GetShelfLifeState(batch, itemDef),
            ValueTagIds = valueTagIds,
            ValueTagData = new Dictionary<string, string>(
                batch.ValueTagData,
                StringComparer.OrdinalIgnoreCase),
            IsPromotionalGift = request.IsPromotionalGift
        };
        if (!string.IsNullOrWhiteSpace(request.AppliedPosterId))
        {
            cartItem.AppliedPosterIds.Add(request.AppliedPosterId);
        }

        if (!string.IsNullOrWhiteSpace(request.AppliedEffectId))
        {
            cartItem.AppliedEffectIds.Add(request.AppliedEffectId);
        }

        // A discount slot of the promotion window prices the line, and the sale uses up the
        // item's promotional demand (a line returned to the shelf gives it back).
        this.services.Promotions.ApplyCartPrice(cartItem, itemDef, batch);
        this.services.Promotions.ConsumePromotionalDemand(itemDef, batch, cartItem.Quantity);
        // Preparation happens before the stock change, and the matching commit comes only after
        // the shelf has been saved or refreshed.
        this.services.Customers.PrepareCustomerCartItem(
            request.Customer,
            request.Shelf,
            cartItem,
            request.DemandSatisfied);
        cartItem.ShopMechanicTipAmount = this.services.ShopProfiles
            .CalculateShopMechanicTip(
                request.Customer.LocationName,
                request.Customer.Order,
                batch);
        // Kept for the ledger. For example, stock 3 becomes 2 and is logged as 3 → 2.
        int oldStock = batch.Quantity;
        batch.Quantity--;
        this.services.Store.GetShelfSlot(request.Shelf);
        if (request.PersistShelfState)
        {
            this.services.Store.PersistShelfState(request.Shelf);
        }
        else
        {
            this.services.Store.RefreshShelfRuntimeState(request.Shelf);
        }

        this.services.Customers
            .CommitPreparedCustomerCartItem(request.Customer, cartItem);
        this.services.ShopSimulation.RecordPurchase(request.Customer, cartItem);
        // The ledger key joins the shelf instance id and the batch id with a colon.
        this.services.Ledger.Append(
            "shelf.stock",
            GameplayScope.Shelf,
            request.Shelf.InstanceId + ":" + batch.BatchId,
            oldStock,
            batch.Quantity,
            source,
            "purchase-transaction");
        // The consistency check runs only in debug mode, after every mutation of this purchase.
        if (this.services.Config.DebugMode)
        {
            this.services.Consistency.Validate("purchase-transaction");
        }

        return new PurchaseResult
        {
            Succeeded = true,
            TransactionId = transactionId,
            CartItem = cartItem,
            TransactionPrice = cartItem.UnitPrice
        };
    }

    /// <summary>
    /// Carries the transaction id even on failure, so callers can correlate rejected attempts.
    /// </summary>
    private static PurchaseResult Failed(string transactionId, string reason)
    {
        return new PurchaseResult
        {
            Succeeded = false,
            TransactionId = transactionId,
            FailureReason = reason
        };
    }
}
