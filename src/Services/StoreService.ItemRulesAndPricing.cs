/*
 * Applies store rules for item values and pricing. It filters value tags by exclusive group, reads
 * and writes item mod data, and decides which goods use shelf-life and storage-temperature
 * mechanics. It records supplier purchases in progression state, manages the single gift-box
 * output batch on the queue counter, and computes daily market prices. It also adjusts market
 * demand, price and next-day traffic. Supplier purchase records match existing entries through
 * item aliases, so one good keeps one record. Market price lookups are cached only while the
 * refresh-scope depth is above zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.GameData.Objects;
using StardewValley.Menus;
using StardewValley.Triggers;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Keeps at most one tag per exclusive group and preserves input order. A later tag wins only
    /// with strictly higher priority, so ties keep the earlier one. Example: A (size, 1), B (size,
    /// 3), C (size, 3) gives [B]: B displaces A and C loses the tie. Tags with no definition or no
    /// group always pass through.
    /// </summary>
    private List<string> ApplyExclusiveValueTagRules(IReadOnlyList<string> valueTagIds)
    {
        var selectedByGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var selectedPriorityByGroup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tagId in valueTagIds)
        {
            if (!services.Data.ValueTags.TryGetValue(tagId, out var definition) || string.IsNullOrWhiteSpace(definition.ExclusiveGroup))
            {
                continue;
            }

            // Groups are trimmed and compared ignoring case, so " Size" and "size" compete as one
            // group.
            var group = definition.ExclusiveGroup.Trim();
            var priority = definition.ExclusivePriority;
            if (!selectedByGroup.TryGetValue(group, out var existing))
            {
                selectedByGroup[group] = tagId;
                selectedPriorityByGroup[group] = priority;
                continue;
            }

            if (priority > selectedPriorityByGroup[group])
            {
                removed.Add(existing);
                selectedByGroup[group] = tagId;
                selectedPriorityByGroup[group] = priority;
            }
            else
            {
                removed.Add(tagId);
            }
        }

        return valueTagIds.Where(tagId => !removed.Contains(tagId)).ToList();
    }

    /// <summary>
    /// Order-independent comparison: the counts must match and every left tag must appear in right,
    /// ignoring case.
    /// </summary>
    private static bool HaveSameValueTags(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
    {
        return left.Count == right.Count && left.All(tag => right.Contains(tag, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank values are skipped, and the value is trimmed before the case-insensitive duplicate
    /// check, so " Gold" is not added beside "gold".
    /// </summary>
    private void AddDistinct(List<string> values, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var normalized = value.Trim();
        if (!values.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(normalized);
        }
    }

    /// <summary>
    /// Keys are looked up with the right dictionary's own comparer, while values are compared
    /// ignoring case.
    /// </summary>
    private static bool HaveSameValueTagData(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        return left.Count == right.Count
            && left.All(pair => right.TryGetValue(pair.Key, out var value)
                && value.Equals(pair.Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes "R,G,B,A", a four-part form that TryParseColor reads back, e.g. "255,128,0,255".
    /// </summary>
    private static string FormatColor(Color color)
    {
        return $"{color.R},{color.G},{color.B},{color.A}";
    }

    /// <summary>
    /// Accepts three or four comma-separated byte values with spaces trimmed. Alpha defaults to
    /// 255, so "10, 20, 30" becomes (10,20,30,255). Any count outside 3–4 or a value such as "300"
    /// fails, and the out colour is left White.
    /// </summary>
    private static bool TryParseColor(string raw, out Color color)
    {
        color = Color.White;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var parts = raw.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length is < 3 or > 4
            || !byte.TryParse(parts[0], out var red)
            || !byte.TryParse(parts[1], out var green)
            || !byte.TryParse(parts[2], out var blue))
        {
            return false;
        }

        var alpha = (byte)255;
        if (parts.Length == 4 && !byte.TryParse(parts[3], out alpha))
        {
            return false;
        }

        color = new Color(red, green, blue, alpha);
        return true;
    }

    private static bool CategoryUsesShelfLifeMechanic(CosItemCategory category)
    {
        // Every category uses shelf life except the six listed here.
        return category is not (CosItemCategory.Mineral
            or CosItemCategory.Artifact
            or CosItemCategory.Weapon
            or CosItemCategory.Book
            or CosItemCategory.Dangerous
            or CosItemCategory.Entertainment);
    }

    private static bool CategoryUsesStorageTemperatureMechanic(CosItemCategory category)
    {
        // Excludes the same six categories as the shelf-life check.
        return category is not (CosItemCategory.Mineral
            or CosItemCategory.Artifact
            or CosItemCategory.Weapon
            or CosItemCategory.Book
            or CosItemCategory.Dangerous
            or CosItemCategory.Entertainment);
    }

    private bool ItemUsesShelfLifeMechanic(CosItemDef item)
    {
        // An item matching "417" as its object id, its qualified id, or the end of its own id is
        // kept out of shelf life whatever its category or override.
        if (item.StardewObjectId.Equals("417", StringComparison.OrdinalIgnoreCase)
            || item.QualifiedItemId.Equals("(O)417", StringComparison.OrdinalIgnoreCase)
            || item.Id.EndsWith("417", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The category must be licensed first. The item's own nullable setting then overrides the
        // category default only when it is set.
        return IsCategoryLicensed(item.Category) && (item.UsesShelfLife ?? CategoryUsesShelfLifeMechanic(item.Category));
    }

    private bool ItemUsesStorageTemperatureMechanic(CosItemDef item)
    {
        return IsCategoryLicensed(item.Category) && (item.UsesStorageTemperature ?? CategoryUsesStorageTemperatureMechanic(item.Category));
    }

    private static bool IsRegistryBackedDynamicItem(CosItemDef item)
    {
        return item.Id.StartsWith(VanillaRegistryItemIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Convenience overload that records against the current viewer's progression scope and the
    /// local player.
    /// </summary>
    private void RecordSupplierPurchase(string supplierId, string itemId, int quantity)
    {
        RecordSupplierPurchase(services.ProgressScopes.GetForViewer(), supplierId, itemId, quantity, Game1.player.UniqueMultiplayerID);
    }

    private void RecordSupplierPurchase(ProgressionState progression, string supplierId, string itemId, int quantity, long ownerPlayerId, string? eventId = null)
    {
        // Blank supplier or item ids and non-positive quantities are ignored, so nothing is
        // recorded.
        if (string.IsNullOrWhiteSpace(supplierId) || string.IsNullOrWhiteSpace(itemId) || quantity <= 0)
        {
            return;
        }

        var purchaseIdentity = GetSupplierPurchaseIdentity(itemId);
        var purchaseAliases = GetSupplierPurchaseAliases(itemId);
        // Matches an existing stat by any alias of the item, so an entry stored under another
        // alias keeps accumulating instead of a second entry being created. New entries use the
        // canonical identity.
        var purchase = progression.SupplierPurchaseStats
            .FirstOrDefault(stat => stat.SupplierId.Equals(supplierId, StringComparison.OrdinalIgnoreCase)
                && purchaseAliases.Contains(stat.ItemId));
        if (purchase == null)
        {
            purchase = new SupplierPurchaseStatState
            {
                SupplierId = supplierId,
                ItemId = purchaseIdentity
            };
            progression.SupplierPurchaseStats.Add(purchase);
        }

        purchase.QuantityPurchased += quantity;
        var today = Game1.Date.TotalDays;
        // The daily counter is keyed by game day as well, so each day starts a fresh entry.
        var daily = progression.SupplierDailyPurchases.FirstOrDefault(state =>
            state.Day == today
            && state.SupplierId.Equals(supplierId, StringComparison.OrdinalIgnoreCase)
            && purchaseAliases.Contains(state.ItemId));
        if (daily == null)
        {
            daily = new SupplierDailyPurchaseState
            {
                SupplierId = supplierId,
                ItemId = purchaseIdentity,
                Day = today
            };
            progression.SupplierDailyPurchases.Add(daily);
        }

        daily.QuantityPurchased += quantity;
        // The default event id ends with the running daily total after this purchase, so each
        // purchase gets a distinct id. Example: buying 5 then 3 on day 40 gives ids ending ":5"
        // and ":8".
        var normalizedEventId = string.IsNullOrWhiteSpace(eventId)
            ? $"supplier:{today}:{ownerPlayerId}:{supplierId}:{purchaseIdentity}:{daily.QuantityPurchased}"
            : eventId.Trim();
        services.Contracts.RecordSupplierPurchaseForPlayer(ownerPlayerId, supplierId, purchaseIdentity, quantity, normalizedEventId);
    }

    internal HashSet<string> GetSupplierPurchaseAliases(string itemId)
    {
        // An id that does not resolve to a stock item matches only itself, ignoring case.
        return TryResolveStockItemDef(itemId, out var item) && item != null
            ? GetMarketStateItemAliases(item)
            : new HashSet<string>([itemId], StringComparer.OrdinalIgnoreCase);
    }

    private string GetSupplierPurchaseIdentity(string itemId)
    {
        // Prefers the qualified item id, then the definition id, and finally the raw id when
        // nothing resolves.
        return TryResolveStockItemDef(itemId, out var item) && item != null
            ? !string.IsNullOrWhiteSpace(item.QualifiedItemId) ? item.QualifiedItemId : item.Id
            : itemId;
    }

    /// <summary>
    /// Returns false for zero or negative numbers. Note that value still holds the parsed number,
    /// e.g. "-3" returns false with value -3.
    /// </summary>
    private bool TryReadPositiveModDataInt(Item? item, string key, out int value)
    {
        value = 0;
        return item != null
            && item.modData.TryGetValue(key, out var raw)
            && int.TryParse(raw, out value)
            && value > 0;
    }

    private bool TryReadModDataInt(Item? item, string key, out int value)
    {
        value = 0;
        return item != null
            && item.modData.TryGetValue(key, out var raw)
            && int.TryParse(raw, out value);
    }

    /// <summary>
    /// A present but blank entry counts as missing and yields the fallback.
    /// </summary>
    private string ReadModDataString(Item? item, string key, string fallback)
    {
        return item != null
            && item.modData.TryGetValue(key, out var raw)
            && !string.IsNullOrWhiteSpace(raw)
                ? raw
                : fallback;
    }

    /// <summary>
    /// Today's shelf-life state of a stocked batch; goods outside the shelf-life mechanic have none. As for the fruit-shop
    /// tip, a batch with no stocked day counts as stocked today and a shelf life is at least one day.
    /// </summary>
    public string GetShelfLifeState(ShelfStockBatchState batch, CosItemDef item)
    {
        if (!ItemUsesShelfLifeMechanic(item))
            return "";
        int today = Game1.Date.TotalDays;
        return GetShelfLifeState(ShelfLifeAlgorithms.CalculateAge(today, batch.StockedDay < 0 ? today : batch.StockedDay, Math.Max(1, batch.ShelfLifeDays)));
    }

    private static string GetShelfLifeState(ShelfLifeAge age)
    {
        // Age zero is reported as same-day before expiry is checked, and expiry is checked before
        // the one-day "fresh" case.
        if (age.AgeDays == 0)
        {
            return "same-day";
        }

        if (age.IsExpired)
        {
            return "expired";
        }

        if (age.AgeDays == 1)
        {
            return "fresh";
        }

        // From day two on, a batch with two or fewer remaining days is near-expiry; otherwise it
        // has no label.
        return age.RemainingDays <= 2 ? "near-expiry" : "";
    }

    public static bool TryGetSupplierGiftBoxRuleId(string itemId, out string ruleId)
    {
        ruleId = "";
        if (string.IsNullOrWhiteSpace(itemId)
            || !itemId.StartsWith(SupplierGiftBoxRuleItemIdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The rule id is the trimmed text after the prefix, so an id that is only the prefix, or
        // the prefix plus spaces, fails.
        ruleId = itemId[SupplierGiftBoxRuleItemIdPrefix.Length..].Trim();
        return !string.IsNullOrWhiteSpace(ruleId);
    }

    public void ApplyGiftBoxItemState(Item item, GiftBoxStateV2 state, string serializedState)
    {
        // Stores the serialized state and removes both legacy keys, so the item carries only the
        // current state key before its value tags are rewritten.
        item.modData[GiftBoxStateModDataKey] = serializedState;
        item.modData.Remove(LegacyGiftBoxValueModDataKey);
        item.modData.Remove(LegacyGroundGiftBoxModDataKey);
        ApplyValueTagsModData(item, state.ValueTagIds, state.ValueTagData);
        ApplyValueTagDataModData(item, state.ValueTagData);
    }

    public int GetGiftBoxIngredientCost(Item item)
    {
        // A positive recorded stock unit cost wins. Otherwise the item's sell-to-store price is
        // used, floored at zero.
        return TryReadPositiveModDataInt(item, StockUnitCostModDataKey, out var stockUnitCost)
            ? stockUnitCost
            : Math.Max(0, item.sellToStorePrice());
    }

    public bool TryPlaceGeneratedGiftBoxOutput(ShelfState shelf, Item giftBox)
    {
        // Only the queue-counter-1 shelf holds generated gift boxes, and only when its slot is
        // empty, so at most one box waits there.
        if (!shelf.ShelfDefId.Equals("queue-counter-1", StringComparison.OrdinalIgnoreCase)
            || !TryGetItemDefFromItem(giftBox, out var item)
            || item == null)
        {
            return false;
        }

        var slot = GetShelfSlot(shelf);
        if (slot.Quantity > 0)
        {
            return false;
        }

        var price = CreateDefaultPriceState(item, giftBox);
        var snapshot = CaptureExactItemSnapshot(giftBox);
        // A single-unit batch. Stocked day -1 makes shelf-life checks treat it as stocked today,
        // and the cloned snapshot keeps the exact item for later re-creation.
        slot.Batches.Add(new ShelfStockBatchState
        {
            ItemId = item.Id,
            Quantity = 1,
            Price = price,
            ReceivedDay = Game1.Date.TotalDays,
            StockedDay = -1,
            ShelfLifeDays = 0,
            Quality = giftBox.Quality,
            RecommendedTemperature = "",
            StoredTemperature = "",
            SourceTag = ReadModDataString(giftBox, SourceTagModDataKey, "gift-box-packaging"),
            ItemSnapshot = StorageBagAlgorithms.Clone(snapshot),
            ValueTagIds = ReadStoredValueTagsFromItem(giftBox),
            ValueTagData = ReadValueTagDataFromItem(giftBox)
        });

        // The slot summary is synced first, then copied onto the shelf before saving, so the shelf
        // fields match the batch just added.
        SyncSlotSummary(slot);
        shelf.ItemId = slot.ItemId;
        shelf.Quantity = slot.Quantity;
        shelf.Price = slot.Price;
        PersistShelfState(shelf);
        return true;
    }

    public Item? CreateGeneratedGiftBoxOutputItem(ShelfState shelf)
    {
        if (!shelf.ShelfDefId.Equals("queue-counter-1", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Rebuilds the output from the first non-empty batch, preferring its exact snapshot.
        // Without a snapshot it falls back to a one-unit item built from the resolved definition,
        // or null if the id does not resolve.
        var batch = GetShelfSlot(shelf).Batches.FirstOrDefault(candidate => candidate.Quantity > 0);
        if (batch?.ItemSnapshot != null)
        {
            return CreateExactItemSnapshotItem(batch.ItemSnapshot);
        }

        return batch != null && TryResolveStockItemDef(batch.ItemId, out var item) && item != null
            ? CreateShelfBatchItem(batch, item, 1)
            : null;
    }

    /// <summary>
    /// Clears every batch in the slot and mirrors the empty summary onto the shelf. Callers can
    /// skip the save by passing persist false.
    /// </summary>
    public void DiscardGeneratedGiftBoxOutput(ShelfState shelf, bool persist = true)
    {
        if (!shelf.ShelfDefId.Equals("queue-counter-1", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var slot = GetShelfSlot(shelf);
        slot.Batches.Clear();
        SyncSlotSummary(slot);
        shelf.ItemId = slot.ItemId;
        shelf.Quantity = slot.Quantity;
        shelf.Price = slot.Price;
        if (persist)
        {
            PersistShelfState(shelf);
        }
    }

    public IReadOnlyList<CosItemCategory> GetEffectiveProductCategories(ShelfStockBatchState batch, CosItemDef item)
    {
        return GetEffectiveProductCategories(item.Category, batch.ValueTagData);
    }

    /// <summary>
    /// Only batches whose product form is GiftBox carry their own category list. Anything else
    /// keeps the item's category.
    /// </summary>
    public IReadOnlyList<CosItemCategory> GetEffectiveProductCategories(CosItemCategory fallback, IReadOnlyDictionary<string, string> valueTagData)
    {
        if (valueTagData == null
            || !valueTagData.TryGetValue(ProductFormValueTagDataKey, out var productForm)
            || !productForm.Equals("GiftBox", StringComparison.OrdinalIgnoreCase))
        {
            return [fallback];
        }

        // The legacy "gift_box_category" key is read only when the main key is absent; a present
        // but empty main key falls back to the item category.
        var raw = valueTagData.TryGetValue(GiftBoxCategoriesValueTagDataKey, out var categories)
            ? categories
            : valueTagData.GetValueOrDefault("gift_box_category") ?? "";
        // Entries are parsed ignoring case, unknown names are dropped, and duplicates are removed.
        // Example: "artisan, Mineral, Artisan, x" gives [Artisan, Mineral].
        var resolved = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => Enum.TryParse<CosItemCategory>(value, true, out var category) ? (CosItemCategory?)category : null)
            .Where(category => category.HasValue)
            .Select(category => category!.Value)
            .Distinct()
            .ToList();
        return resolved.Count == 0 ? [fallback] : resolved;
    }

    public bool IsIntrinsicValueTag(string tagId, IReadOnlyDictionary<string, string> valueTagData)
    {
        // A tag is intrinsic when the item's product form appears in the tag's always-active
        // forms, compared ignoring case.
        return valueTagData != null
            && valueTagData.TryGetValue(ProductFormValueTagDataKey, out var productForm)
            && !string.IsNullOrWhiteSpace(productForm)
            && services.Data.ValueTags.TryGetValue(tagId, out var tag)
            && tag != null
            && tag.AlwaysActiveProductForms.Contains(productForm, StringComparer.OrdinalIgnoreCase);
    }

    public bool TryGetDynamicValueTagAddPrice(ValueTagDef tag, IReadOnlyDictionary<string, string> valueTagData, out int value)
    {
        value = 0;
        // The extra unit price is read from the value-tag data key the tag names, parsed as an
        // invariant-culture integer.
        return !string.IsNullOrWhiteSpace(tag.DynamicAddUnitPriceDataKey)
            && valueTagData != null
            && valueTagData.TryGetValue(tag.DynamicAddUnitPriceDataKey, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public int GetDailyMarketPrice(CosItemDef item)
    {
        var cacheKey = CreateMarketPriceCacheKey(item);
        // The cache is consulted and filled only inside a refresh scope; outside one, the daily
        // state is read every time.
        if (marketPriceRefreshScopeDepth > 0
            && marketPriceRefreshCache.TryGetValue(cacheKey, out var cachedPrice))
        {
            return cachedPrice;
        }

        var price = GetOrCreateDailyMarketState(item).MarketPrice;
        if (marketPriceRefreshScopeDepth > 0)
        {
            marketPriceRefreshCache[cacheKey] = price;
        }

        return price;
    }

    public int GetDailyMarketPrice(CosItemDef item, ShelfStockBatchState? batch)
    {
        // The cache key includes the batch, so batch-specific prices do not collide with the plain
        // item price cached by the other overload.
        var cacheKey = CreateMarketPriceCacheKey(item, batch);
        if (marketPriceRefreshScopeDepth > 0
            && marketPriceRefreshCache.TryGetValue(cacheKey, out var cachedPrice))
        {
            return cachedPrice;
        }

        // Variant batches are priced from their own base price scaled by the family index and
        // quality. Artisan goods are never priced below the plain quality-adjusted base.
        if (batch != null && TryGetShelfBatchVariantBasePrice(item, batch, out var variantBasePrice))
        {
            var family = GetOrCreateDailyMarketFamilyState(item, batch);
            var indexedPrice = ShelfStockAlgorithms.CalculateFamilyIndexedVariantPrice(
                variantBasePrice,
                family.PriceIndexPercent,
                batch.Quality);
            if (item.Category == CosItemCategory.Artisan)
            {
                var appraisedVariantPrice = ShelfStockAlgorithms.ApplyVanillaQualityMultiplier(
                    variantBasePrice,
                    batch.Quality);
                indexedPrice = Math.Max(indexedPrice, appraisedVariantPrice);
            }

            if (marketPriceRefreshScopeDepth > 0)
            {
                marketPriceRefreshCache[cacheKey] = indexedPrice;
            }

            return indexedPrice;
        }

        var basePrice = GetDailyMarketPrice(item);
        var valuation = GetCachedItemValuation(item, batch);
        // With no batch, or when appraisal does not exceed the item's reference value, the daily
        // price is only floored by the minimum market price before quality is applied. Batch-less
        // lookups use quality 0.
        if (batch == null || valuation.MinimumAppraisedValue <= GetEconomicReferenceValue(item))
        {
            basePrice = Math.Max(basePrice, valuation.MinimumMarketPrice);
            basePrice = ShelfStockAlgorithms.ApplyVanillaQualityMultiplier(basePrice, batch?.Quality ?? 0);
            if (marketPriceRefreshScopeDepth > 0)
            {
                marketPriceRefreshCache[cacheKey] = basePrice;
            }

            return basePrice;
        }

        // Otherwise the price is floored by the larger of appraised value and minimum market
        // price, then quality is applied.
        var price = Math.Max(
            basePrice,
            Math.Max(valuation.MinimumAppraisedValue, valuation.MinimumMarketPrice));
        price = ShelfStockAlgorithms.ApplyVanillaQualityMultiplier(price, batch.Quality);
        if (marketPriceRefreshScopeDepth > 0)
        {
            marketPriceRefreshCache[cacheKey] = price;
        }

        return price;
    }

    public void AdjustMarketDemandByCategory(CosItemCategory category, float multiplier, int additive, string source)
    {
        // Families are deduplicated by id ignoring case, so a family shared by many items in the
        // category is adjusted only once.
        var families = GetMarketCatalogItems()
            .Where(item => item.Category == category)
            .Select(item => ResolveMarketDemandFamily(item))
            .GroupBy(family => family.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        foreach (var family in families)
        {
            AdjustMarketDemand(family, multiplier, additive, source);
        }
    }

    public void AdjustMarketDemandForItem(string itemId, float multiplier, int additive, string source)
    {
        if (!TryResolveStockItemDef(itemId, out var item) || item == null)
        {
            return;
        }

        AdjustMarketDemand(item, multiplier, additive, source);
    }

    public void AdjustMarketDemandForPhotoItem(PhotoItemFact item, int additive, string source)
    {
        // A qualified id resolves through the registry prefix, and a bare item id through
        // "vanilla-". With neither, nothing changes.
        var itemId = !string.IsNullOrWhiteSpace(item.QualifiedItemId)
            ? VanillaRegistryItemIdPrefix + item.QualifiedItemId
            : !string.IsNullOrWhiteSpace(item.ItemId)
                ? "vanilla-" + item.ItemId
                : "";
        if (string.IsNullOrWhiteSpace(itemId)
            || !TryResolveStockItemDef(itemId, out var catalogItem)
            || catalogItem == null)
        {
            return;
        }

        // A temporary batch is built only when preserve details exist, so family resolution can
        // tell preserved goods apart.
        ShelfStockBatchState? demandBatch = string.IsNullOrWhiteSpace(item.PreserveType)
                && string.IsNullOrWhiteSpace(item.PreservedItemId)
            ? null
            : new ShelfStockBatchState
            {
                ItemId = catalogItem.Id,
                PreserveType = item.PreserveType,
                PreservedItemId = item.PreservedItemId
            };
        // A multiplier of 1 means only the additive amount changes demand.
        AdjustMarketDemand(catalogItem, 1f, additive, source, demandBatch);
    }

    public void AddMarketPriceForItem(string itemId, int additive, string source)
    {
        // Only positive increases are applied, and unresolved items are ignored.
        if (additive <= 0
            || !TryResolveStockItemDef(itemId, out var item)
            || item == null)
        {
            return;
        }

        var state = GetOrCreateDailyMarketState(item);
        // The sum is widened to long before clamping, so a price near int.MaxValue saturates
        // instead of overflowing, and it never drops below 1.
        state.MarketPrice = (int)Math.Clamp((long)state.MarketPrice + additive, 1, int.MaxValue);
        state.GenerationSource += "; price-effect=" + source;
    }

    public void ScheduleFutureTrafficBonus(int amount, string source)
    {
        if (amount <= 0)
        {
            return;
        }

        var progression = services.ProgressScopes.GetForViewer();
        var targetDay = Game1.Date.TotalDays + 1;
        // A bonus still scheduled for another day is discarded before the new amount is added for
        // tomorrow.
        if (progression.ScheduledTrafficBonusDay != targetDay)
        {
            progression.ScheduledTrafficBonusDay = targetDay;
            progression.ScheduledTrafficBonusAmount = 0;
        }

        // Bonuses added for the same target day accumulate but are capped at 1000, e.g. two calls
        // of 600 give 1000.
        progression.ScheduledTrafficBonusAmount = Math.Clamp(
            progression.ScheduledTrafficBonusAmount + amount,
            0,
            1000);
        services.Monitor.Log(
            $"COS traffic bonus scheduled: source={source}, day={targetDay}, amount={progression.ScheduledTrafficBonusAmount}",
            StardewModdingAPI.LogLevel.Trace);
    }

    private void AdjustMarketDemand(
        CosItemDef item,
        float multiplier,
        int additive,
        string source,
        ShelfStockBatchState? batch = null)
    {
        AdjustMarketDemand(ResolveMarketDemandFamily(item, batch), multiplier, additive, source);
    }

    private void AdjustMarketDemand(MarketDemandFamilyDef family, float multiplier, int additive, string source)
    {
        var state = GetOrCreateDailyMarketFamilyState(family);
        // A negative multiplier counts as zero. MathF.Round rounds halves to even, so demand 5
        // with multiplier 0.5 gives 2. Example: demand 40, multiplier 1.5, additive -10 gives 50,
        // a change of +10.
        var scaled = (int)MathF.Round(state.MarketDemand * Math.Max(0f, multiplier)) + additive;
        // The change is sent as a delta through the mutation service, with the result floored at
        // zero demand.
        services.GameplayMutations.ChangeMarketFamilyDemand(
            state,
            Math.Max(0, scaled) - state.MarketDemand,
            new GameplayChangeSource(source, GameplayChangeSourceType.Poster, FamilyId: family.Id),
            "effect-market-demand",
            forceControlledDemand: true);
        // Nothing is appended to the generation source when the source text is blank.
        state.GenerationSource = string.IsNullOrWhiteSpace(source)
            ? state.GenerationSource
            : state.GenerationSource + "; effect=" + source;
        RefreshMarketFamilyAfterGovernedMutation(state);
    }

}
