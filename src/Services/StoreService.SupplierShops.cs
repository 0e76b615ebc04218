/*
 * Manages supplier shops for the viewing player's progression. It folds older per-shop perks and
 * slot unlocks into per-contract-group benefits, reads and raises perk values, and picks the value
 * tags a supplier slot grants. It also prices supplier purchases and chooses and unlocks the daily
 * find-shop offers. Every method works on the ProgressionState from
 * services.ProgressScopes.GetForViewer(), so they share one mutable object, and several call
 * services.Save.Save() after changing it. Daily picks are ordered by StableHash of strings
 * containing Game1.Date.TotalDays, so they stay fixed within a day and change on the next.
 */
using CommercializationOfStardewValley.Models;
using StardewValley;
using StardewObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Copies legacy per-shop slot unlocks and perks into the contract group of each shop, never
    /// lowering a group value. After the first run it returns false at once. The first run sets the
    /// flag and saves even when nothing rose, so the result only says whether some group benefit
    /// went up.
    /// </summary>
    public bool MigrateLegacyContractBenefits()
    {
        ProgressionState progress = services.ProgressScopes.GetForViewer();
        if (progress.ContractGroupBenefitsMigrated)
        {
            return false;
        }

        bool changed = false;
        foreach (SupplierShopSlotUnlockState unlock in progress.SupplierShopSlotUnlocks)
        {
            // Shops that belong to no contract group are skipped, and their legacy entries are
            // left as they are.
            string groupId = GetSupplierContractGroupId(unlock.ShopId);
            if (string.IsNullOrWhiteSpace(groupId))
            {
                continue;
            }

            ContractGroupBenefitState benefits = GetOrCreateContractGroupBenefits(groupId);
            // Legacy extra slots are clamped to 0..9, so a stored 12 becomes 9, and the result
            // only replaces a smaller group value.
            int extraSlots = Math.Clamp(unlock.ExtraSlots, 0, 9);
            if (extraSlots > benefits.ExtraSlots)
            {
                benefits.ExtraSlots = extraSlots;
                changed = true;
            }
        }

        foreach (SupplierPerkState perk in progress.SupplierPerks)
        {
            string groupId = GetSupplierContractGroupId(perk.SupplierShopId);
            if (string.IsNullOrWhiteSpace(groupId))
            {
                continue;
            }

            ContractGroupBenefitState benefits = GetOrCreateContractGroupBenefits(groupId);
            // Perk ids match case-insensitively, and ids other than these three are ignored.
            switch (perk.PerkId.ToLowerInvariant())
            {
                case "discount":
                    // The raw perk value is compared and the clamped value (0..40) is stored; for
                    // example, a legacy 25 over a group 10 stores 25.
                    if (perk.Value > benefits.DiscountPercent)
                    {
                        benefits.DiscountPercent = Math.Clamp(perk.Value, 0, 40);
                        changed = true;
                    }
                    break;
                case "capacity":
                    if (perk.Value > benefits.DailyCapacityBonus)
                    {
                        benefits.DailyCapacityBonus = Math.Clamp(perk.Value, 0, 20);
                        changed = true;
                    }
                    break;
                // Any bogo perk sets the chance to 100 whatever its stored value.
                case "bogo":
                    if (benefits.BogoChancePercent < 100)
                    {
                        benefits.BogoChancePercent = 100;
                        changed = true;
                    }
                    break;
            }
        }

        // The flag is set only after both loops, so the copy runs in one pass and the save
        // persists the flag together with the new benefits.
        progress.ContractGroupBenefitsMigrated = true;
        services.Save.Save();
        return changed;
    }

    /// <summary>
    /// Finds a group's benefit entry by case-insensitive id, or appends a new one with a trimmed
    /// id. Callers then change the instance held in the progression list directly.
    /// </summary>
    private ContractGroupBenefitState GetOrCreateContractGroupBenefits(string groupId)
    {
        ProgressionState progress = services.ProgressScopes.GetForViewer();
        ContractGroupBenefitState? state = progress.ContractGroupBenefits.FirstOrDefault(candidate =>
            candidate.GroupId.Equals(groupId, StringComparison.OrdinalIgnoreCase));
        if (state is not null)
        {
            return state;
        }

        state = new ContractGroupBenefitState { GroupId = groupId.Trim() };
        progress.ContractGroupBenefits.Add(state);
        return state;
    }

    /// <summary>
    /// Effective perk value: the larger of the legacy per-shop entry and the shop group's benefit.
    /// For example, a legacy discount of 15 and a group discount of 20 give 20. Perk ids other than
    /// discount, capacity and bogo get a group value of 0, so only a legacy entry can make them
    /// nonzero. A blank shop or perk id gives 0.
    /// </summary>
    public int GetSupplierPerkValue(string supplierShopId, string perkId)
    {
        if (string.IsNullOrWhiteSpace(supplierShopId) || string.IsNullOrWhiteSpace(perkId))
        {
            return 0;
        }

        SupplierPerkState? legacyState = services.ProgressScopes.GetForViewer().SupplierPerks
            .FirstOrDefault(state => state.SupplierShopId.Equals(supplierShopId, StringComparison.OrdinalIgnoreCase) &&
                state.PerkId.Equals(perkId, StringComparison.OrdinalIgnoreCase));
        string groupId = GetSupplierContractGroupId(supplierShopId);
        ContractGroupBenefitState benefits = GetContractGroupBenefits(groupId);
        int groupValue = perkId.ToLowerInvariant() switch
        {
            "discount" => benefits.DiscountPercent,
            "capacity" => benefits.DailyCapacityBonus,
            "bogo" => benefits.BogoChancePercent,
            _ => 0
        };
        return Math.Max(legacyState?.Value ?? 0, groupValue);
    }

    /// <summary>
    /// Raises a legacy per-shop perk but never lowers it. It adds a new entry, or it replaces a
    /// smaller value, and returns true in both cases. Blank ids, values of zero or less, and values
    /// not above the current one return false. It does not save.
    /// </summary>
    public bool SetSupplierPerk(string supplierShopId, string perkId, int value)
    {
        if (string.IsNullOrWhiteSpace(supplierShopId) || string.IsNullOrWhiteSpace(perkId) || value <= 0)
        {
            return false;
        }

        ProgressionState progress = services.ProgressScopes.GetForViewer();
        SupplierPerkState? state = progress.SupplierPerks.FirstOrDefault(state =>
            state.SupplierShopId.Equals(supplierShopId, StringComparison.OrdinalIgnoreCase) &&
            state.PerkId.Equals(perkId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            progress.SupplierPerks.Add(new SupplierPerkState
            {
                SupplierShopId = supplierShopId.Trim(),
                PerkId = perkId.Trim(),
                Value = value
            });
            return true;
        }

        if (state.Value >= value)
        {
            return false;
        }

        state.Value = value;
        return true;
    }
    /// <summary>
    /// Same filter as the two-argument overload with no item, so it skips the category check.
    /// </summary>
    public IReadOnlyList<string> GetSupplierSlotValueTagIds(SupplierShopSlotDef slot)
    {
        return GetSupplierSlotValueTagIds(slot, null);
    }

    /// <summary>
    /// Keeps the slot's normalized unlockable tags that the player has unlocked for suppliers, that
    /// pass IsValueTagUnlocked, and that exist in data with AllowSupplierGrant. When an item is
    /// given, a tag is also dropped if its category list is non-empty and lacks the item's
    /// category. A tag with no categories fits any item.
    /// </summary>
    public IReadOnlyList<string> GetSupplierSlotValueTagIds(SupplierShopSlotDef slot, CosItemDef? item)
    {
        HashSet<string> unlocked = services.ProgressScopes.GetForViewer().UnlockedSupplierValueTagIds
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return NormalizeValueTagIds(slot.UnlockableValueTagIds)
            .Where(tagId => unlocked.Contains(tagId) &&
                IsValueTagUnlocked(tagId) &&
                services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef tag) &&
                tag.AllowSupplierGrant)
            .Where(tagId => item is null ||
                !services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef candidate) ||
                candidate.Categories.Length == 0 ||
                candidate.Categories.Contains(item.Category))
            .ToList();
    }

    /// <summary>
    /// Tags for a shop's daily tagged offer. It returns an empty list unless the group has
    /// TaggedOfferCount above zero and this slot is one of today's tagged offers. Candidates come
    /// from all value tags in data, not just the slot's. The slot's own tags sort first, because
    /// OrderByDescending puts true first, and the rest follow the daily hash order.
    /// </summary>
    public IReadOnlyList<string> GetSupplierSlotValueTagIds(SupplierShopDef shop, SupplierShopSlotDef slot, CosItemDef item)
    {
        string groupId = GetSupplierContractGroupId(shop);
        ContractGroupBenefitState benefits = GetContractGroupBenefits(groupId);
        if (benefits.TaggedOfferCount <= 0 || !IsDailyTaggedSupplierOffer(shop, slot))
        {
            return Array.Empty<string>();
        }

        HashSet<string> unlocked = services.ProgressScopes.GetForViewer().UnlockedSupplierValueTagIds
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> slotTagIds = slot.UnlockableValueTagIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> candidateTags = services.Data.ValueTags.Keys
            .Where(unlocked.Contains)
            .Where(IsValueTagUnlocked)
            .Where(tagId => services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef tag) && tag.AllowSupplierGrant)
            .Where(tagId => !services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef tag) ||
                tag.Categories.Length == 0 ||
                tag.Categories.Contains(item.Category));
        // TagsPerOffer is forced into 1..5, so 0 gives 1 tag and 8 gives 5.
        int count = Math.Clamp(Math.Max(1, benefits.TagsPerOffer), 1, 5);
        return NormalizeValueTagIds(candidateTags)
            .OrderByDescending(slotTagIds.Contains)
            .ThenBy(tagId => (uint)StableHash($"supplier-tag|{Game1.Date.TotalDays}|{groupId}|{shop.Id}|{item.Id}|{tagId}"))
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Today's tagged offers are up to TaggedOfferCount stockable slots, clamped to 0..6. A slot is
    /// stockable when its ItemId resolves through TryResolveStockItemDef. The slot is first found
    /// by reference among the stockable slots.
    /// </summary>
    private bool IsDailyTaggedSupplierOffer(SupplierShopDef shop, SupplierShopSlotDef slot)
    {
        ContractGroupBenefitState benefits = GetContractGroupBenefits(GetSupplierContractGroupId(shop));
        int count = Math.Clamp(benefits.TaggedOfferCount, 0, 6);
        if (count <= 0)
        {
            return false;
        }

        IReadOnlyList<SupplierShopSlotDef> slots = GetSupplierShopSlots(shop);
        List<int> stockableIndexes = new List<int>();
        int currentIndex = -1;
        for (int index = 0; index < slots.Count; index++)
        {
            if (TryResolveStockItemDef(slots[index].ItemId, out CosItemDef _))
            {
                stockableIndexes.Add(index);
                if (slots[index] == slot)
                {
                    currentIndex = index;
                }
            }
        }

        // Fallback for a slot object that is not one of the returned instances: the first slot, of
        // any kind, whose item id matches case-insensitively. If that index is not stockable it
        // can never be among the chosen offers.
        if (currentIndex < 0)
        {
            currentIndex = slots.ToList().FindIndex(candidate =>
                candidate.ItemId.Equals(slot.ItemId, StringComparison.OrdinalIgnoreCase));
        }

        if (currentIndex < 0)
        {
            return false;
        }

        string groupId = GetSupplierContractGroupId(shop);
        // With 5 stockable slots and a count of 2, the two indexes with the lowest unsigned hash
        // for today are tagged. The slot's item id is part of the key, so the pick changes if the
        // slot list changes.
        return stockableIndexes
            .OrderBy(index => (uint)StableHash($"supplier-tagged-offer|{Game1.Date.TotalDays}|{groupId}|{shop.Id}|{index}|{slots[index].ItemId}"))
            .Take(count)
            .Contains(currentIndex);
    }

    /// <summary>
    /// Builds a purchase quote from the market data. The market position starts at the slot's
    /// value, then the shop's, then a default, where a negative value means unset. Season and
    /// demand then shift that position. The computed cost is scaled by effects, clamped,
    /// discounted, raised to the valuation floor, and then kept below the market price.
    /// </summary>
    public SupplierPriceQuote GetSupplierPriceQuote(SupplierShopDef shop, SupplierShopSlotDef slot, CosItemDef item)
    {
        int originalPrice = GetBaseItemPrice(item);
        int shippingBinPrice = GetShippingBinPrice(item);
        int appraisedValue = GetEconomicReferenceValue(item);
        int displayedMarketPrice = GetDailyMarketPrice(item);
        // Math.Max keeps a zero base price from causing division by zero. The ratio uses the
        // market price from before EnsureMarketAboveSupplier can change it.
        float dailyMultiplier = (float)displayedMarketPrice / Math.Max(1, originalPrice);
        float seasonMultiplier = GetSeasonalMarketMultiplier(item);
        float demandMultiplier = GetSupplierDemandMarketMultiplier(item.Id);
        float marketPosition = slot.QuotePosition >= 0f
            ? slot.QuotePosition
            : shop.QuotePosition >= 0f
                ? shop.QuotePosition
                : GetDefaultSupplierQuotePosition(shop);
        // A season multiplier of 1.2 adds 0.1 to the position; a demand multiplier of 1.2 adds
        // 0.07.
        marketPosition += (seasonMultiplier - 1f) * 0.5f;
        marketPosition += (demandMultiplier - 1f) * 0.35f;

        int unitCost = SupplierEconomyAlgorithms.CalculateSupplierQuote(appraisedValue, displayedMarketPrice, marketPosition);
        float supplyCostMultiplier = services.Effects.GetSupplierPurchaseCostMultiplier();
        // The effects multiplier is skipped when it is within 0.001 of 1, so neutral effects do
        // not cause rounding changes.
        if (Math.Abs(supplyCostMultiplier - 1f) > 0.001f)
        {
            unitCost = Math.Max(1, (int)MathF.Round(unitCost * supplyCostMultiplier));
        }

        unitCost = SupplierEconomyAlgorithms.ClampSupplierQuote(unitCost, appraisedValue, displayedMarketPrice);
        int discountPercent = GetSupplierPerkValue(shop.Id, "discount");
        if (discountPercent > 0)
        {
            // The kept share is clamped to 10..100, so a discount above 90 still leaves 10%. A
            // cost of 200 with a 25 discount keeps 75% and gives 150.
            int keepPercent = Math.Clamp(100 - discountPercent, 10, 100);
            unitCost = Math.Max(1, (int)MathF.Round(unitCost * keepPercent / 100f));
        }
        // 最终保护：不管合同折扣/供给位置怎么叠，进货成本都不能低于物品估值给出的最低进货成本。
        ItemValuationSnapshot quoteValuation = GetItemValuationSnapshot(item);
        unitCost = Math.Max(unitCost, quoteValuation.MinimumSupplierCost);
        (unitCost, displayedMarketPrice) = SupplierEconomyAlgorithms.EnsureMarketAboveSupplier(unitCost, displayedMarketPrice);

        // The daily limit is the slot's base limit plus the capacity perk, counted as 0 when
        // negative. RemainingToday never drops below 0.
        int dailyLimit = GetSupplierSlotDailyLimit(slot) + Math.Max(0, GetSupplierPerkValue(shop.Id, "capacity"));
        int purchasedToday = GetSupplierDailyPurchasedCount(shop.Id, item.Id);
        return new SupplierPriceQuote
        {
            OriginalPrice = originalPrice,
            UnitCost = unitCost,
            MarketPrice = displayedMarketPrice,
            DailyLimit = dailyLimit,
            PurchasedToday = purchasedToday,
            RemainingToday = Math.Max(0, dailyLimit - purchasedToday),
            DailyMarketMultiplier = dailyMultiplier,
            DemandMarketMultiplier = demandMultiplier,
            ShippingBinPrice = shippingBinPrice,
            AppraisedValue = appraisedValue
        };
    }

    /// <summary>
    /// A category filter keeps only tags that list that category, so tags with no categories are
    /// left out in that case. Results sort by first category (General when there is none) and then
    /// by localized display name in the current culture.
    /// </summary>
    public IReadOnlyList<ValueTagDef> GetValueTagCatalog(CosItemCategory? category = null, bool unlockedOnly = false)
    {
        IEnumerable<ValueTagDef> tags = services.Data.ValueTags.Values;
        if (category.HasValue)
        {
            tags = tags.Where(tag => tag.Categories.Contains(category.Value));
        }

        if (unlockedOnly)
        {
            tags = tags.Where(tag => IsValueTagUnlocked(tag.Id));
        }

        return tags
            .OrderBy(tag => tag.Categories.FirstOrDefault(CosItemCategory.General))
            .ThenBy(tag => I18n.Get(tag.DisplayNameKey), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Refreshes today's offers if needed, then resolves the stored ids. It drops ids missing from
    /// data and shops that are no longer eligible, such as one unlocked earlier today, so the list
    /// can drop below three during the day.
    /// </summary>
    public IReadOnlyList<SupplierShopDef> GetFindShopOffers()
    {
        EnsureFindShopOffersForToday();
        return services.ProgressScopes.GetForViewer().FindShopOfferIds
            .Select(id => services.Data.SupplierShops.TryGetValue(id, out SupplierShopDef shop) ? shop : null)
            .Where(shop => shop is not null)
            .Cast<SupplierShopDef>()
            .Where(IsFindShopOfferEligible)
            .ToList();
    }

    /// <summary>
    /// The checks run in order: the shop is known, not yet unlocked, and allowed by license, and
    /// the player has at least 9 positive reviews. Each failure sets its own message key. If
    /// UnlockSupplierShop refuses, the generic failure key stays. It saves only on success, and the
    /// code shown here does not deduct any reviews.
    /// </summary>
    public bool TryUnlockSupplierShopWithPositiveReviews(string shopId, out string messageKey)
    {
        messageKey = "find_shops.unlock.failed";
        if (string.IsNullOrWhiteSpace(shopId) || !services.Data.SupplierShops.TryGetValue(shopId, out SupplierShopDef? shop))
        {
            return false;
        }

        if (IsSupplierShopUnlocked(shop))
        {
            messageKey = "find_shops.unlock.already";
            return false;
        }

        if (!IsSupplierShopAllowedByBusinessLicense(shop))
        {
            messageKey = "find_shops.unlock.locked_license";
            return false;
        }

        ProgressionState progress = services.ProgressScopes.GetForViewer();
        if (progress.PositiveReviewCount < 9)
        {
            messageKey = "find_shops.unlock.not_enough_positive_reviews";
            return false;
        }

        if (!UnlockSupplierShop(shop.Id))
        {
            return false;
        }
        services.Save.Save();
        messageKey = "find_shops.unlock.success";
        return true;
    }

    /// <summary>
    /// Fixed at 9 for every shop, the same threshold the unlock check above uses. The shop argument
    /// is not read.
    /// </summary>
    public int GetSupplierShopPositiveReviewRequirement(SupplierShopDef shop)
    {
        return 9;
    }

    /// <summary>
    /// Uses the shop's specialty item id, or else the first slot's item, or else an empty id. It
    /// returns null when the id does not resolve to a stock item.
    /// </summary>
    public CosItemDef? GetSupplierShopSpecialtyItem(SupplierShopDef shop)
    {
        string itemId = string.IsNullOrWhiteSpace(shop.SpecialtyItemId)
            ? shop.Slots.FirstOrDefault()?.ItemId ?? ""
            : shop.SpecialtyItemId;
        return TryResolveStockItemDef(itemId, out CosItemDef item) ? item : null;
    }

    /// <summary>
    /// Display items are made in this order: supplier gift-box rules; weapons and registry-backed
    /// dynamic items through their registry id; qualified ids without the "(O)" prefix through
    /// ItemRegistry; and otherwise a plain object from StardewObjectId. Any exception yields false
    /// and null.
    /// </summary>
    public bool TryCreateDisplayItem(CosItemDef item, out Item? displayItem)
    {
        displayItem = null;
        try
        {
            if (TryGetSupplierGiftBoxRuleId(item.Id, out string supplierGiftRuleId))
            {
                return services.GiftBoxes.TryCreateSupplierGiftBox(supplierGiftRuleId, out displayItem);
            }

            if (item.Category == CosItemCategory.Weapon ||
                IsRegistryBackedDynamicItem(item))
            {
                displayItem = ItemRegistry.Create(GetItemRegistryId(item), 1);
                return displayItem is not null;
            }

            if (!string.IsNullOrWhiteSpace(item.QualifiedItemId) &&
                !item.QualifiedItemId.StartsWith("(O)", StringComparison.OrdinalIgnoreCase))
            {
                displayItem = ItemRegistry.Create(item.QualifiedItemId, 1);
                return displayItem is not null;
            }

            displayItem = new StardewObject(item.StardewObjectId, 1);
            return true;
        }
        catch
        {
            displayItem = null;
            return false;
        }
    }

    /// <summary>
    /// Regenerates the offer list at most once per in-game day and saves it. It takes up to 3
    /// eligible shops ordered by a hash of the game's unique id, the day and the shop id, with ties
    /// broken by id. Different save files therefore get different offers on the same day.
    /// </summary>
    private void EnsureFindShopOffersForToday()
    {
        ProgressionState progress = services.ProgressScopes.GetForViewer();
        int today = Game1.Date.TotalDays;
        if (progress.FindShopOfferDay == today)
        {
            return;
        }

        progress.FindShopOfferDay = today;
        progress.FindShopOfferIds = services.Data.SupplierShops.Values
            .Where(IsFindShopOfferEligible)
            .OrderBy(shop => StableHash($"{Game1.uniqueIDForThisGame}:{today}:{shop.Id}"))
            .ThenBy(shop => shop.Id, StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .Select(shop => shop.Id)
            .ToList();
        services.Save.Save();
    }

    /// <summary>
    /// A shop can be offered only if it is not already unlocked, is not a progress-granted shop id,
    /// and is allowed by the current business licenses.
    /// </summary>
    private bool IsFindShopOfferEligible(SupplierShopDef shop)
    {
        return !IsSupplierShopUnlocked(shop) && !IsProgressSupplierShopId(shop.Id) && IsSupplierShopAllowedByBusinessLicense(shop);
    }

    /// <summary>
    /// An explicit RequiredLicenseId decides alone. Otherwise one licensed category is enough, and
    /// a shop with no categories that can be found is allowed.
    /// </summary>
    private bool IsSupplierShopAllowedByBusinessLicense(SupplierShopDef shop)
    {
        if (!string.IsNullOrWhiteSpace(shop.RequiredLicenseId))
        {
            return IsBusinessLicenseUnlocked(shop.RequiredLicenseId);
        }

        HashSet<CosItemCategory> categories = GetSupplierShopLicenseCategories(shop);
        return categories.Count == 0 || categories.Any(IsCategoryLicensed);
    }

    /// <summary>
    /// Categories come from the shop's Categories strings, parsed case-insensitively, with names
    /// that do not parse ignored. Only when none parse are they taken from the resolvable slot
    /// items instead. A null list counts as empty.
    /// </summary>
    private HashSet<CosItemCategory> GetSupplierShopLicenseCategories(SupplierShopDef shop)
    {
        HashSet<CosItemCategory> categories = new();
        foreach (string categoryId in shop.Categories ?? Array.Empty<string>())
        {
            if (Enum.TryParse(categoryId, true, out CosItemCategory category))
            {
                categories.Add(category);
            }
        }
        if (categories.Count > 0)
        {
            return categories;
        }

        foreach (SupplierShopSlotDef slot in shop.Slots ?? Array.Empty<SupplierShopSlotDef>())
        {
            if (TryResolveStockItemDef(slot.ItemId, out CosItemDef item) && item is not null)
            {
                categories.Add(item.Category);
            }
        }

        return categories;
    }

    /// <summary>
    /// Lists unlocked shops except the marketing course shop. The shelf specialist comes first,
    /// then the poster copy shop, then the rest by localized name.
    /// </summary>
    public IReadOnlyList<SupplierShopDef> GetUnlockedSupplierShops()
    {
        return services.Data.SupplierShops.Values
            .Where(shop => !shop.Id.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase))
            .Where(IsSupplierShopUnlocked)
            .OrderBy(shop => shop.Id.Equals(ShelfSpecialistShopId, StringComparison.OrdinalIgnoreCase) ? 0
                : shop.Id.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(shop => I18n.Get(shop.DisplayNameKey), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// The three special shops get generated slot lists; every other shop's slots are built from
    /// its definition.
    /// </summary>
    public IReadOnlyList<SupplierShopSlotDef> GetSupplierShopSlots(SupplierShopDef shop)
    {
        if (shop.Id.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase))
        {
            return GetPosterCopyShopSlots();
        }

        if (shop.Id.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase))
        {
            return GetMarketingCourseShopSlots();
        }

        if (shop.Id.Equals(ShelfSpecialistShopId, StringComparison.OrdinalIgnoreCase))
        {
            return GetShelfSpecialistShopSlots();
        }

        return BuildSupplierShopSlots(shop);
    }

    /// <summary>
    /// The poster copy shop counts as unlocked through its own flag or the id list, and only while
    /// it has slots. The marketing course needs its id listed and at least one slot. Every other
    /// shop only needs its id in the unlocked list, matched case-insensitively.
    /// </summary>
    public bool IsSupplierShopUnlocked(SupplierShopDef shop)
    {
        ProgressionState progress = services.ProgressScopes.GetForViewer();
        if (shop.Id.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase))
        {
            return (progress.PosterCopyShopUnlocked ||
                progress.UnlockedSupplierShopIds.Contains(shop.Id, StringComparer.OrdinalIgnoreCase)) &&
                GetPosterCopyShopSlots().Count > 0;
        }

        if (shop.Id.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase))
        {
            return progress.UnlockedSupplierShopIds.Contains(shop.Id, StringComparer.OrdinalIgnoreCase) &&
                GetMarketingCourseShopSlots().Count > 0;
        }

        if (shop.Id.Equals(ShelfSpecialistShopId, StringComparison.OrdinalIgnoreCase))
        {
            return progress.UnlockedSupplierShopIds.Contains(shop.Id, StringComparer.OrdinalIgnoreCase);
        }

        return progress.UnlockedSupplierShopIds.Contains(shop.Id, StringComparer.OrdinalIgnoreCase);
    }
}
