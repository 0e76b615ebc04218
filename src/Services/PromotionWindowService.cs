/*
 * Manages promotional display slots, each defined in service data, where the player places real
 * items that become active promotions on the next day preparation. Placing or taking an item moves
 * it between the player's inventory and the slot's placed snapshot, then saves. Once per game day,
 * and only on the main player, PrepareDay copies placed snapshots into active ones, advances
 * growth stages and rebuilds per-item market states keyed by item id, preserve type and preserved
 * item id. Shop simulation callers then read and consume those states through the demand, price,
 * traffic, gift, stocking and customer-priority methods, most of which call PrepareDay first. A
 * shelf stock index, rebuilt only when marked dirty, answers whether a promoted item is actually
 * on the shelves.
 */
using CommercializationOfStardewValley.Models;
using GameItem = StardewValley.Item;
using GameObject = StardewValley.Object;
using GameFarmer = StardewValley.Farmer;

namespace CommercializationOfStardewValley.Services;

public sealed class PromotionWindowService
{
    /// <summary>
    /// Memory flags with this prefix are written by ApplyCustomerPriority; every existing flag with
    /// it is removed first, so a customer carries at most one exact-target flag from the latest
    /// call.
    /// </summary>
    private const string ExactPriorityFlagPrefix = "promotion-target:";
    private readonly ServiceHub services;
    /// <summary>
    /// Total shelf quantity per item key across all shelves, compared case-insensitively; keys
    /// appear only when some batch has a positive quantity.
    /// </summary>
    private readonly Dictionary<string, int> stockByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One row per shelf batch under its item key, holding the batch custom price (at least 0), the
    /// daily market price (at least 1) and the quantity; only the special_price traffic bonus reads
    /// it.
    /// </summary>
    private readonly Dictionary<string, List<(int PriceOverride, int MarketPrice, int Quantity)>> pricedStockByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts dirty so the first stock query builds both maps from the shelves.
    /// </summary>
    private bool stockIndexDirty = true;

    public PromotionWindowService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Creates and stores an empty state in the current save when none exists, so callers never get
    /// null; filling in the slots is left to NormalizeState.
    /// </summary>
    public PromotionWindowState State
    {
        get
        {
            ShopSimulationSaveData shop = this.services.Save.Current.ShopSimulation;
            return shop.PromotionWindow ?? (shop.PromotionWindow = new PromotionWindowState());
        }
    }

    /// <summary>
    /// The index is marked dirty because the cached maps may describe another save's shelves, then
    /// the day is prepared for the loaded save.
    /// </summary>
    public void OnSaveLoaded()
    {
        this.NormalizeState();
        this.stockIndexDirty = true;
        this.PrepareDay();
    }

    /// <summary>
    /// Clears both caches so no stock from the save just left can answer a query before the next
    /// rebuild.
    /// </summary>
    public void OnReturnedToTitle()
    {
        this.stockByKey.Clear();
        this.pricedStockByKey.Clear();
        this.stockIndexDirty = true;
    }

    public void InvalidateStockIndex()
    {
        this.stockIndexDirty = true;
    }

    /// <summary>
    /// Returns early unless the world is ready and this is the main player, so farmhands never
    /// alter promotion state; PreparedDay makes any later call on the same day a no-op.
    /// </summary>
    public void PrepareDay()
    {
        if (!StardewModdingAPI.Context.IsWorldReady || !StardewModdingAPI.Context.IsMainPlayer)
            return;

        this.NormalizeState();
        int now = StardewValley.Game1.Date.TotalDays;
        if (this.State.PreparedDay == now)
            return;

        foreach (PromotionWindowSlotState slot in this.State.Slots)
        {
            // A slot has changed when its placed snapshot differs from the active one, for example
            // after an item was placed or taken since the last preparation; two nulls count as
            // unchanged.
            bool changedThisHeldSnapshot = !SameSnapshot(slot.ActiveItem, slot.PlacedItem);
            if (changedThisHeldSnapshot)
            {
                slot.ActiveItem = CloneSnapshot(slot.PlacedItem);
                // An emptied slot gets ActiveDay -1 and growth 0; a newly active item starts at
                // growth stage 1 on today's date.
                slot.ActiveDay = slot.ActiveItem is null ? -1 : now;
                slot.GrowthStage = slot.ActiveItem is null ? 0 : 1;
                // Preorder unlock is at least six days after the slot changed and never before
                // tomorrow: changed on day 18, prepared on day 20 gives max(21, 24) = 24.
                slot.PreorderUnlockDay = slot.ActiveItem is not null && IsKind(slot, "preorder")
                    ? Math.Max(now + 1, slot.ChangedDay + 6)
                    : -1;
            }
            else if (slot.ActiveItem is not null)
            {
                // Growth counts days since activation plus one, clamped to the slot's
                // MaxGrowthStages or 5 without a definition: active on day 10, now day 13 gives
                // stage 4.
                if (this.IsKind(slot, "new_product") || this.IsKind(slot, "returning"))
                    slot.GrowthStage = Math.Clamp(now - Math.Max(0, slot.ActiveDay) + 1, 1, this.GetSlotDef(slot.SlotId)?.MaxGrowthStages ?? 5);
            }
        }

        // Market states and stocked counts are replaced each day, so yesterday's consumed demand
        // is discarded and the limited slot's daily stocking count starts again at zero.
        this.State.DailyMarketStates = new List<PromotionalItemMarketState>();
        this.State.DailyStockedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (PromotionWindowSlotState slot in this.State.Slots)
        {
            // Slots whose snapshot cannot be rebuilt into an item or mapped to an item definition
            // add nothing to today's market.
            if (slot.ActiveItem is null || !this.TryResolveSnapshot(slot.ActiveItem, out CosItemDef? item, out ShelfStockBatchState? batch) || item is null || batch is null)
                continue;

            PromotionSlotDef? def = this.GetSlotDef(slot.SlotId);
            if (def is null || !this.IsItemEligible(def, item, slot.ActiveItem))
                continue;

            // Slots promoting the same item key share one market state, so their demand and
            // bonuses add together.
            PromotionalItemMarketState market = this.GetOrCreateMarketState(this.GetItemKey(item, batch));
            switch (def.Kind.ToLowerInvariant())
            {
                case "recommendation":
                    // Recommendation slots ignore the definition's amounts: 70 extra demand on
                    // Saturday or Sunday, 20 on other days.
                    market.AddedDemand += IsWeekend() ? 70 : 20;
                    break;
                case "new_product":
                case "returning":
                    {
                        // Effects scale with growth: DemandAmount 10, PremiumPercent 5 and stage 3
                        // add 30 demand and a 0.15 premium bonus.
                        int growth = Math.Clamp(slot.GrowthStage, 1, Math.Max(1, def.MaxGrowthStages));
                        market.AddedDemand += def.DemandAmount * growth;
                        market.PremiumAcceptanceBonus += def.PremiumPercent * growth / 100f;
                        break;
                    }
                case "ace":
                    // Ace eligibility is checked again each day; a failing item adds nothing, and
                    // a passing one also sets the external stock override to 0.
                    if (!this.HasAceQualification(item, slot.ActiveItem))
                        break;
                    market.AddedDemand += def.DemandAmount;
                    market.PremiumAcceptanceBonus += def.PremiumPercent / 100f;
                    market.ExternalStockOverride = 0;
                    break;
                case "limited":
                    market.PremiumAcceptanceBonus += def.PremiumPercent / 100f;
                    break;
            }
            // Remaining demand restarts from the total added so far, which covers a state shared
            // by several slots.
            market.RemainingDemand = market.AddedDemand;
        }

        // Recorded last so an early return above leaves the day unprepared; the index is dirtied
        // so stock lookups rebuild after the new day.
        this.State.PreparedDay = now;
        this.stockIndexDirty = true;
    }

    /// <summary>
    /// Places the item the player is holding, taking it out of the inventory, and shows a HUD error
    /// for any rejection including an empty hand.
    /// </summary>
    public bool TryPlaceHeldItem(string slotId)
    {
        GameFarmer? player = StardewValley.Game1.player;
        GameItem? held = player?.CurrentItem;
        if (player is null || held is null)
            return this.RejectPlacement("no_item");

        // The source item is consumed here because it still sits in the player's inventory.
        bool success = this.TryPlaceItem(slotId, held, player, consumeSource: true, out string messageKey);
        if (!success)
            this.ShowPlacementRejection(messageKey);
        return success;
    }

    /// <summary>
    /// The picked item is not consumed, so removing it from wherever it came from is left to the
    /// caller; a missing player fails without a message.
    /// </summary>
    public bool TryPlacePickedItem(string slotId, GameItem pickedItem)
    {
        if (StardewValley.Game1.player is null)
            return false;
        bool success = this.TryPlaceItem(slotId, pickedItem, StardewValley.Game1.player, consumeSource: false, out string messageKey);
        if (!success)
            this.ShowPlacementRejection(messageKey);
        return success;
    }

    /// <summary>
    /// An invalid index or an empty inventory slot returns false with the unsupported key and shows
    /// no message.
    /// </summary>
    public bool TryPlaceItemFromPlayerSlot(string slotId, GameFarmer? player, int inventorySlot, out string messageKey)
    {
        messageKey = "promotion.place.unsupported";
        if (player is null || inventorySlot < 0 || inventorySlot >= player.Items.Count || player.Items[inventorySlot] is not { } item)
            return false;
        return this.TryPlaceItem(slotId, item, player, consumeSource: true, out messageKey);
    }

    /// <summary>
    /// Checks run in order and the first failing one sets the message key; on success the key is
    /// empty and the save is written.
    /// </summary>
    private bool TryPlaceItem(string slotId, GameItem held, GameFarmer sourcePlayer, bool consumeSource, out string messageKey)
    {
        messageKey = "promotion.place.unsupported";
        PromotionWindowSlotState? slot = this.GetSlot(slotId);
        // A slot id with no slot state reports the occupied key, the same as a slot that already
        // holds an item.
        if (slot is null || slot.PlacedItem is not null)
        {
            messageKey = "promotion.place.occupied";
            return false;
        }

        if (!this.services.Store.TryGetItemDefFromItem(held, out CosItemDef? item) || item is null)
        {
            messageKey = "promotion.place.unsupported";
            return false;
        }

        string key = this.GetItemKey(item, held);
        // Keys of placed items in other slots are compared; an empty slot's key is the empty
        // string, which never equals a real key since every key contains the separator.
        if (this.State.Slots.Any(candidate => candidate != slot && this.GetSnapshotKey(candidate.PlacedItem).Equals(key, StringComparison.OrdinalIgnoreCase)))
        {
            messageKey = "promotion.place.duplicate";
            return false;
        }

        PromotionSlotDef? def = this.GetSlotDef(slot.SlotId);
        if (def is null || !this.IsItemEligible(def, item, this.CaptureSnapshot(held)))
        {
            messageKey = "promotion.place.ineligible";
            return false;
        }

        // Slots that require no previous sale reject any item with a recorded sales count above
        // zero.
        if (def.RequiresNoPreviousSale && this.GetProductSalesCount(key) > 0)
        {
            messageKey = "promotion.place.new_product_sold";
            return false;
        }

        // Slots that require a previous sale need at least one sale on record and no sale in the
        // last five days.
        if (def.RequiresPreviousSale && (this.GetProductSalesCount(key) <= 0 || this.HasSoldWithinDays(key, 5)))
        {
            messageKey = "promotion.place.returning_recent";
            return false;
        }

        // The new snapshot only takes effect at the next PrepareDay; until then the previous
        // active item keeps its promotion.
        slot.PlacedItem = this.CaptureSnapshot(held);
        slot.ChangedDay = StardewValley.Game1.Date.TotalDays;
        slot.GrowthStage = 0;
        // The unlock day is kept while an older item is still active and reset to -1 when nothing
        // is active.
        slot.PreorderUnlockDay = slot.ActiveItem is null ? -1 : slot.PreorderUnlockDay;
        // The store's leftmost-variant consumption is tried first, and the instance is removed
        // from the inventory only when that call returns false.
        if (consumeSource && !this.services.Store.ConsumeLeftmostVariant(held))
            sourcePlayer.removeItemFromInventory(held);
        this.MarkInventoryMutation();
        messageKey = "";
        return true;
    }

    /// <summary>
    /// Only the no-space key is shown as a HUD error; other failures stay silent.
    /// </summary>
    public bool TryTakeItem(string slotId)
    {
        if (StardewValley.Game1.player is null)
            return false;
        bool success = this.TryTakeItemForPlayer(slotId, StardewValley.Game1.player, out string messageKey);
        if (!success && messageKey.Equals("promotion.take.no_space", StringComparison.OrdinalIgnoreCase))
            StardewValley.Game1.addHUDMessage(new StardewValley.HUDMessage(I18n.Get(messageKey), StardewValley.HUDMessage.error_type));
        return success;
    }

    /// <summary>
    /// The message key defaults to no_space, so a null player or an empty slot also returns that
    /// key.
    /// </summary>
    public bool TryTakeItemForPlayer(string slotId, GameFarmer? player, out string messageKey)
    {
        messageKey = "promotion.take.no_space";
        if (player is null)
            return false;
        PromotionWindowSlotState? slot = this.GetSlot(slotId);
        if (slot?.PlacedItem is null)
            return false;
        GameItem? item = this.CreateSnapshotItem(slot.PlacedItem);
        // addItemToInventory returns the part that did not fit, so any non-null result leaves the
        // item in the slot.
        if (item is null || player.addItemToInventory(item) is not null)
        {
            messageKey = "promotion.take.no_space";
            return false;
        }

        // Clearing the placed snapshot makes the next PrepareDay see a change and deactivate the
        // slot.
        slot.PlacedItem = null;
        slot.ChangedDay = StardewValley.Game1.Date.TotalDays;
        slot.GrowthStage = 0;
        slot.PreorderUnlockDay = slot.ActiveItem is null ? -1 : slot.PreorderUnlockDay;
        this.MarkInventoryMutation();
        messageKey = "";
        return true;
    }

    private bool RejectPlacement(string reason)
    {
        this.ShowPlacementRejection("promotion.place." + reason);
        return false;
    }

    private void ShowPlacementRejection(string messageKey)
    {
        if (!string.IsNullOrWhiteSpace(messageKey))
            StardewValley.Game1.addHUDMessage(new StardewValley.HUDMessage(I18n.Get(messageKey), StardewValley.HUDMessage.error_type));
    }

    /// <summary>
    /// Normalizes first so the list holds one state per defined slot and no states for removed
    /// definitions.
    /// </summary>
    public IReadOnlyList<PromotionWindowSlotState> GetSlots()
    {
        this.NormalizeState();
        return this.State.Slots;
    }

    public GameItem? CreateDisplayItem(PromotionalItemSnapshot? snapshot)
    {
        return snapshot is null ? null : this.CreateSnapshotItem(snapshot);
    }

    public PromotionSlotDef? GetSlotDef(string slotId)
    {
        return this.services.Data.PromotionSlots.TryGetValue(slotId, out PromotionSlotDef? def) ? def : null;
    }

    /// <summary>
    /// Remaining promotional demand for the item's key today, or 0 when no active slot promotes
    /// that key.
    /// </summary>
    public int GetPromotionalDemand(CosItemDef item, ShelfStockBatchState batch)
    {
        this.PrepareDay();
        string key = this.GetItemKey(item, batch);
        return this.State.DailyMarketStates.FirstOrDefault(state => state.ItemKey.Equals(key, StringComparison.OrdinalIgnoreCase))?.RemainingDemand ?? 0;
    }

    public int GetPromotionalAddedDemand(CosItemDef item, ShelfStockBatchState batch)
    {
        this.PrepareDay();
        string key = this.GetItemKey(item, batch);
        return this.State.DailyMarketStates.FirstOrDefault(state => state.ItemKey.Equals(key, StringComparison.OrdinalIgnoreCase))?.AddedDemand ?? 0;
    }

    /// <summary>
    /// Takes min(max(0, quantity), max(0, remaining)) from the pool: remaining 5 and a request for
    /// 8 consume 5, leaving 0 and adding 5 to ConsumedDemand.
    /// </summary>
    public int ConsumePromotionalDemand(CosItemDef item, ShelfStockBatchState batch, int quantity)
    {
        this.PrepareDay();
        PromotionalItemMarketState? state = this.State.DailyMarketStates.FirstOrDefault(candidate => candidate.ItemKey.Equals(this.GetItemKey(item, batch), StringComparison.OrdinalIgnoreCase));
        if (state is null)
            return 0;
        int consumed = Math.Min(Math.Max(0, quantity), Math.Max(0, state.RemainingDemand));
        state.RemainingDemand -= consumed;
        state.ConsumedDemand += consumed;
        return consumed;
    }

    /// <summary>
    /// Gives back at most what was consumed: consumed 5 and a restore of 8 moves only 5 back into
    /// remaining demand; zero or negative quantities do nothing.
    /// </summary>
    public void RestorePromotionalDemand(CosItemDef item, ShelfStockBatchState batch, int quantity)
    {
        if (quantity <= 0)
            return;
        this.PrepareDay();
        PromotionalItemMarketState? state = this.State.DailyMarketStates.FirstOrDefault(candidate => candidate.ItemKey.Equals(this.GetItemKey(item, batch), StringComparison.OrdinalIgnoreCase));
        if (state is null)
            return;
        int restored = Math.Min(quantity, Math.Max(0, state.ConsumedDemand));
        state.RemainingDemand += restored;
        state.ConsumedDemand -= restored;
    }

    /// <summary>
    /// Null when the item has no market state today or no ace slot promoted it; 0 when an ace slot
    /// did.
    /// </summary>
    public int? GetExternalStockOverride(CosItemDef item, ShelfStockBatchState batch)
    {
        this.PrepareDay();
        return this.State.DailyMarketStates.FirstOrDefault(state => state.ItemKey.Equals(this.GetItemKey(item, batch), StringComparison.OrdinalIgnoreCase))?.ExternalStockOverride;
    }

    /// <summary>
    /// Premium bonus is a fraction, for example 0.15 for fifteen percent, and 0 for unpromoted
    /// items.
    /// </summary>
    public float GetPremiumAcceptanceBonus(ShelfStockBatchState batch, CosItemDef item)
    {
        this.PrepareDay();
        return this.State.DailyMarketStates.FirstOrDefault(state => state.ItemKey.Equals(this.GetItemKey(item, batch), StringComparison.OrdinalIgnoreCase))?.PremiumAcceptanceBonus ?? 0f;
    }

    /// <summary>
    /// Uses the active snapshots without preparing the day; only discount slots whose item matches
    /// and is in stock count, and the largest percent wins instead of stacking.
    /// </summary>
    public int ApplyCartPrice(CustomerCartItem cartItem, CosItemDef item, ShelfStockBatchState batch)
    {
        this.EnsureStockIndex();
        int bestPercent = 0;
        foreach (PromotionWindowSlotState slot in this.State.Slots.Where(candidate => candidate.ActiveItem is not null))
        {
            PromotionalItemSnapshot snapshot = slot.ActiveItem!;
            PromotionSlotDef? def = this.GetSlotDef(slot.SlotId);
            if (def?.Kind.Equals("discount", StringComparison.OrdinalIgnoreCase) != true || !this.SameItem(snapshot, item, batch) || !this.HasStock(this.GetItemKey(item, batch)))
                continue;
            bestPercent = Math.Max(bestPercent, def.PricePercent);
        }

        if (bestPercent <= 0)
            return cartItem.UnitPrice;

        // The discount is rounded and written back into the cart item: 250 at 30 percent gives
        // 175, and 99 at 15 percent gives 84.15, rounded to 84.
        cartItem.UnitPrice = Math.Max(0, (int)MathF.Round(cartItem.UnitPrice * (100 - bestPercent) / 100f));
        return cartItem.UnitPrice;
    }

    /// <summary>
    /// Adds traffic from discount, special_price and unlocked preorder slots; the total is clamped
    /// to at least 0.
    /// </summary>
    public int GetTrafficBonus()
    {
        this.PrepareDay();
        this.EnsureStockIndex();
        int bonus = 0;
        foreach (PromotionWindowSlotState slot in this.State.Slots.Where(candidate => candidate.ActiveItem is not null))
        {
            if (!this.TryResolveSnapshot(slot.ActiveItem!, out CosItemDef? item, out ShelfStockBatchState? batch) || item is null || batch is null)
                continue;
            PromotionSlotDef? def = this.GetSlotDef(slot.SlotId);
            if (def is null)
                continue;
            string key = this.GetItemKey(item, batch);
            if (def.Kind.Equals("discount", StringComparison.OrdinalIgnoreCase) && this.HasStock(key))
            {
                int fairPrice = Math.Max(1, this.services.Store.GetBaseItemPrice(item));
                // Base price 250 with TrafficPercent 10 adds 25 customers' worth of traffic,
                // capped at TrafficCap.
                bonus += Math.Min(def.TrafficCap, (int)MathF.Round(fairPrice * def.TrafficPercent / 100f));
            }
            else if (def.Kind.Equals("special_price", StringComparison.OrdinalIgnoreCase))
            {
                if (this.pricedStockByKey.TryGetValue(key, out List<(int PriceOverride, int MarketPrice, int Quantity)>? pricedStock))
                {
                    // Each shelf batch priced at no more than half its market price adds 20 per
                    // unit: market price 100, custom price 50 and quantity 3 add 60.
                    bonus += pricedStock
                        .Where(row => row.PriceOverride * 2 <= Math.Max(1, row.MarketPrice))
                        .Sum(row => row.Quantity * 20);
                }
            }
            else if (def.Kind.Equals("preorder", StringComparison.OrdinalIgnoreCase) && StardewValley.Game1.Date.TotalDays >= slot.PreorderUnlockDay)
            {
                // Preorders add the tag multiplier sum times 100 once unlocked: multipliers 1.5, 1
                // and 1 add 350.
                bonus += (int)MathF.Round(this.GetTagMultiplierSum(slot.ActiveItem!) * 100f);
            }
        }
        return Math.Max(0, bonus);
    }

    /// <summary>
    /// True only when a gift slot's active item has the same key as this batch and that key is in
    /// shelf stock.
    /// </summary>
    public bool IsGiftBatch(ShelfStockBatchState batch, CosItemDef item)
    {
        this.PrepareDay();
        return this.State.Slots.Any(slot =>
            slot.ActiveItem is not null &&
            this.IsKind(slot, "gift") &&
            this.SameItem(slot.ActiveItem, item, batch) &&
            this.HasStock(this.GetItemKey(item, batch)));
    }

    /// <summary>
    /// Blocks stocking a key held by a preorder slot before its unlock day, and a key held by a
    /// limited slot once three units were stocked today.
    /// </summary>
    public bool CanStockItem(CosItemDef item, GameItem? sourceItem = null)
    {
        this.PrepareDay();
        string key = this.GetItemKey(item, sourceItem);
        int stockedToday = this.State.DailyStockedCounts.GetValueOrDefault(key);
        if (this.State.Slots.Any(slot =>
                slot.ActiveItem is not null &&
                this.IsKind(slot, "preorder") &&
                this.GetSnapshotKey(slot.ActiveItem).Equals(key, StringComparison.OrdinalIgnoreCase) &&
                StardewValley.Game1.Date.TotalDays < slot.PreorderUnlockDay))
        {
            return false;
        }

        // Stocked counts are per key and reset by PrepareDay each day, so the limit allows three
        // units per day.
        if (this.State.Slots.Any(slot => slot.ActiveItem is not null && this.IsKind(slot, "limited") && this.GetSnapshotKey(slot.ActiveItem).Equals(key, StringComparison.OrdinalIgnoreCase)) && stockedToday >= 3)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Negative quantities count as 0, and the stock index is dirtied because shelf contents
    /// changed.
    /// </summary>
    public void RecordStockedItem(CosItemDef item, GameItem? sourceItem = null, int quantity = 1)
    {
        string key = this.GetItemKey(item, sourceItem);
        this.State.DailyStockedCounts[key] = this.State.DailyStockedCounts.GetValueOrDefault(key) + Math.Max(0, quantity);
        this.InvalidateStockIndex();
    }

    /// <summary>
    /// Chooses the limited or preorder slot with the lowest definition Priority whose item is
    /// unlocked and in stock, otherwise the first hot_sale slot in stock, and redirects the
    /// customer's need and intent to that item.
    /// </summary>
    public void ApplyCustomerPriority(MirrorCustomerState state)
    {
        state.Memory ??= new CustomerMemory();
        foreach (string flag in state.Memory.Flags.Where(flag => flag.StartsWith(ExactPriorityFlagPrefix, StringComparison.OrdinalIgnoreCase)).ToArray())
            state.Memory.Flags.Remove(flag);
        this.PrepareDay();
        PromotionWindowSlotState? slot = this.State.Slots
            .Where(slot => slot.ActiveItem is not null && (this.IsKind(slot, "limited") || this.IsKind(slot, "preorder")) && StardewValley.Game1.Date.TotalDays >= slot.PreorderUnlockDay)
            .Where(slot => this.TryResolveSnapshot(slot.ActiveItem!, out CosItemDef? item, out ShelfStockBatchState? batch) && item is not null && batch is not null && this.HasStock(this.GetItemKey(item, batch)))
            .OrderBy(slot => this.GetSlotDef(slot.SlotId)?.Priority ?? int.MaxValue)
            .FirstOrDefault()
            ?? this.State.Slots.FirstOrDefault(slot =>
                slot.ActiveItem is not null &&
                this.IsKind(slot, "hot_sale") &&
                this.TryResolveSnapshot(slot.ActiveItem!, out CosItemDef? item, out ShelfStockBatchState? batch) &&
                item is not null &&
                batch is not null &&
                this.HasStock(this.GetItemKey(item, batch)));
        if (slot is null || !this.TryResolveSnapshot(slot.ActiveItem!, out CosItemDef? targetItem, out ShelfStockBatchState? targetBatch) || targetItem is null || targetBatch is null)
            return;
        // Limited and preorder slots target the exact item id; hot_sale slots only set the
        // category and clear the item ids.
        bool exactItem = this.IsKind(slot, "limited") || this.IsKind(slot, "preorder");

        state.Need.TargetCategory = targetItem.Category;
        state.Need.TargetItemId = exactItem ? targetItem.Id : "";
        state.Need.AcceptedCategories = new[] { targetItem.Category };
        state.Need.AcceptedItemIds = exactItem ? new[] { targetItem.Id } : Array.Empty<string>();
        state.CurrentIntent ??= new CustomerIntent();
        state.CurrentIntent.TargetCategoryId = targetItem.Category.ToString();
        state.CurrentIntent.TargetItemId = exactItem ? targetItem.Id : "";
        // The flag carries the full item key, including preserve data, not just the item id.
        if (exactItem)
            state.Memory.Flags.Add(ExactPriorityFlagPrefix + this.GetItemKey(targetItem, targetBatch));
        // The decision reason names the slot id.
        state.LastDecisionReason = "promotion-priority:" + slot.SlotId;
    }

    /// <summary>
    /// Only the first gift slot is used; shelves and their batches are walked in order, and a
    /// zero-price gift purchase is tried on each matching batch until one succeeds.
    /// </summary>
    public bool TryAddGift(MirrorCustomerState customer)
    {
        this.PrepareDay();
        PromotionWindowSlotState? slot = this.State.Slots.FirstOrDefault(candidate => candidate.ActiveItem is not null && this.IsKind(candidate, "gift"));
        if (slot?.ActiveItem is null || !this.TryResolveSnapshot(slot.ActiveItem, out CosItemDef? item, out ShelfStockBatchState? batch) || item is null || batch is null)
            return false;

        string itemKey = this.GetItemKey(item, batch);
        foreach (ShelfState shelf in this.services.Save.Current.Shelves)
        {
            foreach ((ShelfStockBatchState shelfBatch, CosItemDef shelfItem) in this.services.Store.EnumerateShelfBatches(shelf))
            {
                if (shelfBatch.Quantity <= 0 || !SameItemKey(itemKey, this.GetItemKey(shelfItem, shelfBatch)))
                    continue;
                PurchaseResult result = this.services.Purchases.TryExecute(new PurchaseRequest
                {
                    Customer = customer,
                    Shelf = shelf,
                    BatchId = shelfBatch.BatchId,
                    UnitPriceOverride = 0,
                    IsPromotionalGift = true,
                    Source = new GameplayChangeSource("promotion-gift", GameplayChangeSourceType.Event, ItemId: shelfBatch.ItemId)
                });
                // A failed purchase does not stop the search; the next matching batch is tried.
                if (result.Succeeded && result.CartItem is not null)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A temporary batch built from the instance supplies its preserve data; without an instance
    /// both preserve parts are empty.
    /// </summary>
    public string GetItemKey(CosItemDef item, GameItem? itemInstance)
    {
        return this.GetItemKey(item, itemInstance is null ? null : CreateBatch(itemInstance));
    }

    public string GetItemKey(CosItemDef item, ShelfStockBatchState? batch)
    {
        // Keys join item.Id, preserve type and preserved item id with '|': item "A" as "Wine" from
        // "B" gives "A|Wine|B", and an item with no batch gives "A||".
        return $"{item.Id}|{batch?.PreserveType ?? ""}|{batch?.PreservedItemId ?? ""}";
    }

    /// <summary>
    /// The empty string stands for a missing or unresolvable snapshot.
    /// </summary>
    public string GetSnapshotKey(PromotionalItemSnapshot? snapshot)
    {
        if (snapshot is null || !this.TryResolveSnapshot(snapshot, out CosItemDef? item, out ShelfStockBatchState? batch) || item is null || batch is null)
            return "";
        return this.GetItemKey(item, batch);
    }

    /// <summary>
    /// Ensures the state exists, every saved snapshot has ModData, one slot exists for each
    /// definition, and the daily collections are non-null.
    /// </summary>
    private void NormalizeState()
    {
        ShopSimulationSaveData shop = this.services.Save.Current.ShopSimulation;
        PromotionWindowState state = shop.PromotionWindow ??= new PromotionWindowState();
        state.Slots ??= new List<PromotionWindowSlotState>();
        foreach (PromotionWindowSlotState slot in state.Slots)
        {
            NormalizeSnapshot(slot.PlacedItem);
            NormalizeSnapshot(slot.ActiveItem);
        }

        // Missing slots are appended in Priority order, then by id, so new definitions get a
        // stable position after existing slots.
        foreach (PromotionSlotDef def in this.services.Data.PromotionSlots.Values.OrderBy(def => def.Priority).ThenBy(def => def.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!state.Slots.Any(slot => slot.SlotId.Equals(def.Id, StringComparison.OrdinalIgnoreCase)))
                state.Slots.Add(new PromotionWindowSlotState { SlotId = def.Id });
        }

        // Slots whose definition no longer exists are dropped, along with their placed and active
        // snapshots.
        state.Slots = state.Slots.Where(slot => this.services.Data.PromotionSlots.ContainsKey(slot.SlotId)).ToList();
        state.DailyMarketStates ??= new List<PromotionalItemMarketState>();
        state.DailyStockedCounts ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    private static void NormalizeSnapshot(PromotionalItemSnapshot? snapshot)
    {
        if (snapshot is not null)
            snapshot.ModData ??= new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Called after every successful place or take: it registers the reason with the save service
    /// and then saves.
    /// </summary>
    private void MarkInventoryMutation()
    {
        this.services.Save.RequireVanillaSaveBeforeOrdinaryPersist("promotion-window-inventory");
        this.services.Save.Save(false);
    }

    private PromotionWindowSlotState? GetSlot(string slotId)
    {
        return this.State.Slots.FirstOrDefault(slot => slot.SlotId.Equals(slotId, StringComparison.OrdinalIgnoreCase));
    }

    private PromotionSlotDef? GetSlotDef(PromotionWindowSlotState slot)
    {
        return this.GetSlotDef(slot.SlotId);
    }

    private bool IsKind(PromotionWindowSlotState slot, string kind)
    {
        return this.GetSlotDef(slot)?.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Only the ace kind has an extra eligibility rule; every other kind accepts any item with a
    /// definition.
    /// </summary>
    private bool IsItemEligible(PromotionSlotDef def, CosItemDef item, PromotionalItemSnapshot? snapshot)
    {
        if (def.Kind.Equals("ace", StringComparison.OrdinalIgnoreCase) && !this.HasAceQualification(item, snapshot))
            return false;
        return true;
    }

    /// <summary>
    /// Qualifies with at least five value tags or a multiplier sum of at least 5: three tags at 2,
    /// 2 and 1 sum to 5 and qualify.
    /// </summary>
    private bool HasAceQualification(CosItemDef item, PromotionalItemSnapshot? snapshot)
    {
        GameItem? clone = this.CreateSnapshotItem(snapshot!);
        if (clone is null)
            return false;
        IReadOnlyList<string> tags = this.services.Store.GetItemValueTagIds(clone);
        IReadOnlyDictionary<string, string> tagData = this.services.Store.GetItemValueTagData(clone);
        float multipliers = tags.Sum(tagId => this.GetTagMultiplier(tagId, tagData));
        return tags.Count >= 5
            || multipliers >= 5f;
    }

    private float GetTagMultiplierSum(PromotionalItemSnapshot snapshot)
    {
        // An unrebuildable snapshot contributes 0.
        GameItem? clone = this.CreateSnapshotItem(snapshot);
        if (clone is null)
            return 0f;
        IReadOnlyDictionary<string, string> tagData = this.services.Store.GetItemValueTagData(clone);
        return this.services.Store.GetItemValueTagIds(clone).Sum(tagId => this.GetTagMultiplier(tagId, tagData));
    }

    /// <summary>
    /// The inherited_multiplier tag uses its parsed value from tag data when that value is
    /// positive, for example "1.5"; other tags use their definition's multiplier floored at 0, and
    /// unknown tags count as 1.
    /// </summary>
    private float GetTagMultiplier(string tagId, IReadOnlyDictionary<string, string> tagData)
    {
        if (tagId.Equals("inherited_multiplier", StringComparison.OrdinalIgnoreCase) &&
            tagData.TryGetValue("inherited_multiplier", out string? raw) &&
            float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float inherited) &&
            inherited > 0f)
        {
            return inherited;
        }

        return !this.services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef? tag) ? 1f : Math.Max(0f, tag.UnitPriceMultiplier);
    }

    /// <summary>
    /// Rebuilds the index first when dirty; a key with no positive shelf quantity has no stock.
    /// </summary>
    private bool HasStock(string key)
    {
        this.EnsureStockIndex();
        return this.stockByKey.GetValueOrDefault(key) > 0;
    }

    /// <summary>
    /// Both maps are rebuilt together from every shelf batch, skipping batches with zero or
    /// negative quantity, and the dirty flag is cleared only afterward.
    /// </summary>
    private void EnsureStockIndex()
    {
        if (!this.stockIndexDirty)
            return;

        this.stockByKey.Clear();
        this.pricedStockByKey.Clear();
        foreach (ShelfState shelf in this.services.Save.Current.Shelves)
        {
            foreach ((ShelfStockBatchState batch, CosItemDef item) in this.services.Store.EnumerateShelfBatches(shelf))
            {
                int quantity = Math.Max(0, batch.Quantity);
                if (quantity <= 0)
                    continue;
                string key = this.GetItemKey(item, batch);
                this.stockByKey[key] = this.stockByKey.GetValueOrDefault(key) + quantity;
                if (!this.pricedStockByKey.TryGetValue(key, out List<(int PriceOverride, int MarketPrice, int Quantity)>? rows))
                    this.pricedStockByKey[key] = rows = new List<(int PriceOverride, int MarketPrice, int Quantity)>();
                rows.Add((Math.Max(0, batch.Price.CustomPrice), Math.Max(1, this.services.Store.GetDailyMarketPrice(item, batch)), quantity));
            }
        }
        this.stockIndexDirty = false;
    }

    /// <summary>
    /// Returns today's state for the key, adding one stamped with today's date when missing.
    /// </summary>
    private PromotionalItemMarketState GetOrCreateMarketState(string key)
    {
        PromotionalItemMarketState? existing = this.State.DailyMarketStates.FirstOrDefault(candidate => candidate.ItemKey.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;
        existing = new PromotionalItemMarketState { Day = StardewValley.Game1.Date.TotalDays, ItemKey = key };
        this.State.DailyMarketStates.Add(existing);
        return existing;
    }

    /// <summary>
    /// An exact stat for the full key wins; otherwise the quantities of all alias stats are summed,
    /// negative counts taken as 0.
    /// </summary>
    private int GetProductSalesCount(string key)
    {
        ProductSalesStatState? stat = this.services.Save.Current.ProductSalesStats.FirstOrDefault(stat => stat.ItemId.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (stat is not null)
            return Math.Max(0, stat.QuantitySold);

        return GetLegacySalesAliases(key)
            .Select(alias => this.services.Save.Current.ProductSalesStats.FirstOrDefault(stat => stat.ItemId.Equals(alias, StringComparison.OrdinalIgnoreCase)))
            .Where(stat => stat is not null)
            .Sum(stat => Math.Max(0, stat!.QuantitySold));
    }

    /// <summary>
    /// Uses the exact stat's last sold day, else the latest alias day, with -1 meaning never: on
    /// day 30 a sale on day 26 is within five days (4), one on day 25 is not (5).
    /// </summary>
    private bool HasSoldWithinDays(string key, int days)
    {
        ProductSalesStatState? stat = this.services.Save.Current.ProductSalesStats.FirstOrDefault(stat => stat.ItemId.Equals(key, StringComparison.OrdinalIgnoreCase));
        int lastDay = stat?.LastSoldDay ?? GetLegacySalesAliases(key)
            .Select(alias => this.services.Save.Current.ProductSalesStats.FirstOrDefault(stat => stat.ItemId.Equals(alias, StringComparison.OrdinalIgnoreCase))?.LastSoldDay ?? -1)
            .DefaultIfEmpty(-1)
            .Max();
        return lastDay >= 0 && StardewValley.Game1.Date.TotalDays - lastDay < days;
    }

    /// <summary>
    /// Keys with fewer than three parts are returned unchanged as their own only alias.
    /// </summary>
    private static IReadOnlyList<string> GetLegacySalesAliases(string key)
    {
        string[] parts = key.Split('|');
        if (parts.Length < 3)
            return new[] { key };

        // The bare item id is always an alias; wine keys with a preserved item id also get a brew
        // alias.
        HashSet<string> aliases = new(StringComparer.OrdinalIgnoreCase) { parts[0] };
        if (parts[1].Equals("Wine", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parts[2]))
        {
            string brewedItemId = parts[2];
            // The "(O)" qualifier is removed so the alias uses the unqualified id.
            if (brewedItemId.StartsWith("(O)", StringComparison.OrdinalIgnoreCase))
                brewedItemId = brewedItemId[3..];
            aliases.Add("brew:wine:" + brewedItemId);
        }

        return aliases.ToArray();
    }

    private static bool IsWeekend()
    {
        DayOfWeek day = StardewValley.Game1.Date.DayOfWeek;
        return day == DayOfWeek.Saturday || day == DayOfWeek.Sunday;
    }

    /// <summary>
    /// Two nulls are equal and one null is not; RuntimeType is not compared, and ModData must match
    /// key for key with ordinal value comparison.
    /// </summary>
    private static bool SameSnapshot(PromotionalItemSnapshot? left, PromotionalItemSnapshot? right)
    {
        if (left is null || right is null)
            return left is null && right is null;
        return string.Equals(left.QualifiedItemId, right.QualifiedItemId, StringComparison.OrdinalIgnoreCase)
            && left.Quality == right.Quality
            && string.Equals(left.PreserveType, right.PreserveType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.PreservedItemId, right.PreservedItemId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.TintColor, right.TintColor, StringComparison.OrdinalIgnoreCase)
            && left.ColorSameIndexAsParentSheetIndex == right.ColorSameIndexAsParentSheetIndex
            && string.Equals(left.ClothingColor, right.ClothingColor, StringComparison.OrdinalIgnoreCase)
            && left.ClothingIsPrismatic == right.ClothingIsPrismatic
            && left.ModData.Count == right.ModData.Count
            && left.ModData.All(pair => right.ModData.TryGetValue(pair.Key, out string? value) && value.Equals(pair.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds a new object and a new ModData dictionary so the active snapshot is independent of
    /// the placed one; null ModData becomes empty.
    /// </summary>
    private static PromotionalItemSnapshot? CloneSnapshot(PromotionalItemSnapshot? source)
    {
        return source is null ? null : new PromotionalItemSnapshot
        {
            RuntimeType = source.RuntimeType,
            QualifiedItemId = source.QualifiedItemId,
            Quality = source.Quality,
            PreserveType = source.PreserveType,
            PreservedItemId = source.PreservedItemId,
            TintColor = source.TintColor,
            ColorSameIndexAsParentSheetIndex = source.ColorSameIndexAsParentSheetIndex,
            ClothingColor = source.ClothingColor,
            ClothingIsPrismatic = source.ClothingIsPrismatic,
            ModData = new Dictionary<string, string>(source.ModData ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Copies the store's exact item snapshot into the promotion snapshot shape, with its own
    /// ModData dictionary.
    /// </summary>
    private PromotionalItemSnapshot? CaptureSnapshot(GameItem item)
    {
        StorageBagVariantSnapshot source = this.services.Store.CaptureExactItemSnapshot(item);
        return new PromotionalItemSnapshot
        {
            RuntimeType = source.RuntimeType,
            QualifiedItemId = source.QualifiedItemId,
            Quality = source.Quality,
            PreserveType = source.PreserveType,
            PreservedItemId = source.PreservedItemId,
            TintColor = source.TintColor,
            ColorSameIndexAsParentSheetIndex = source.ColorSameIndexAsParentSheetIndex,
            ClothingColor = source.ClothingColor,
            ClothingIsPrismatic = source.ClothingIsPrismatic,
            ModData = new(source.ModData, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Converts back to the store's snapshot shape and asks the store to build a game item; callers
    /// treat a null result as unresolvable.
    /// </summary>
    private GameItem? CreateSnapshotItem(PromotionalItemSnapshot snapshot)
    {
        return this.services.Store.CreateExactItemSnapshotItem(new StorageBagVariantSnapshot
        {
            RuntimeType = snapshot.RuntimeType,
            QualifiedItemId = snapshot.QualifiedItemId,
            Quality = snapshot.Quality,
            PreserveType = snapshot.PreserveType,
            PreservedItemId = snapshot.PreservedItemId,
            TintColor = snapshot.TintColor,
            ColorSameIndexAsParentSheetIndex = snapshot.ColorSameIndexAsParentSheetIndex,
            ClothingColor = snapshot.ClothingColor,
            ClothingIsPrismatic = snapshot.ClothingIsPrismatic,
            ModData = new(snapshot.ModData, StringComparer.Ordinal)
        });
    }

    /// <summary>
    /// Both outputs are null on failure; on success the batch is built from the rebuilt item, so
    /// only its preserve fields matter for keys.
    /// </summary>
    private bool TryResolveSnapshot(PromotionalItemSnapshot snapshot, out CosItemDef? item, out ShelfStockBatchState? batch)
    {
        item = null;
        batch = null;
        GameItem? clone = this.CreateSnapshotItem(snapshot);
        if (clone is null || !this.services.Store.TryGetItemDefFromItem(clone, out item) || item is null)
            return false;
        batch = CreateBatch(clone);
        return true;
    }

    /// <summary>
    /// Batches have quantity 1; only game objects carry preserve data, taken as the preserve enum's
    /// name and the preserved item id, with empty strings when absent.
    /// </summary>
    private static ShelfStockBatchState CreateBatch(GameItem item)
    {
        ShelfStockBatchState batch = new() { ItemId = item.QualifiedItemId, Quantity = 1 };
        if (item is GameObject obj)
        {
            batch.ItemId = item.QualifiedItemId;
            batch.PreserveType = obj.preserve.Value?.ToString() ?? "";
            batch.PreservedItemId = obj.preservedParentSheetIndex.Value ?? "";
        }
        return batch;
    }

    /// <summary>
    /// Items match when their full keys match, so a preserved variant differs from the plain item
    /// with the same id.
    /// </summary>
    private bool SameItem(PromotionalItemSnapshot snapshot, CosItemDef item, ShelfStockBatchState batch)
    {
        return this.TryResolveSnapshot(snapshot, out CosItemDef? snapshotItem, out ShelfStockBatchState? snapshotBatch) &&
               snapshotItem is not null &&
               snapshotBatch is not null &&
               this.GetItemKey(snapshotItem, snapshotBatch).Equals(this.GetItemKey(item, batch), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameItemKey(string left, string right)
    {
        return left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }
}
