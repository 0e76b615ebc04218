/*
 * Grants value tags and poster packages from supplier service items, answers whether a value tag
 * is unlocked, switched on or priced for the viewer or a branch location, and keeps contract
 * benefits per supplier group and per shop type. Tag state lives in ProgressionState lists taken
 * from ProgressScopes, and after each change the code re-normalizes these lists and filters the
 * enabled list down to unlocked tags. Contract benefits are counters clamped to fixed ranges. A
 * shop's contract group id comes from its explicit setting, or else from the demand family of its
 * stock or categories.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Handles the marketing course pack and the common poster pack and returns how many units were
    /// actually delivered. Any other id, or nothing left to grant, returns 0. The course branch
    /// edits the progression passed in, and the caller's unlockedValueTagIds list collects the
    /// newly granted tag ids.
    /// </summary>
    private int FulfillImmediateSupplierService(string serviceItemId, int requestedQuantity, ProgressionState progression, long ownerPlayerId, bool showHudMessage, List<string> unlockedValueTagIds)
    {
        // A zero or negative request still counts as one unit, so -3 becomes 1.
        var quantity = Math.Max(1, requestedQuantity);
        if (serviceItemId.Equals(MarketingCoursePackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            var pool = this.GetMarketingCoursePoolValueTagIds(progression);
            // Sorting by StableHash of this salt plus the tag id gives a shuffle that repeats for
            // identical inputs. The unlocked count in the salt changes the order once the player's
            // tag set grows.
            var seedSalt = $"{Game1.uniqueIDForThisGame}:{Game1.Date.TotalDays}:{Game1.ticks}:{ownerPlayerId}:{progression.UnlockedValueTagIds.Count}";
            // Only pool tags not already unlocked are candidates, so one unit yields one new
            // distinct tag. A request for 3 with only 2 candidates left grants 2, and ThenBy on
            // the id breaks hash ties.
            var selectedTags = this.services.Data.ValueTags.Values
                .Where(tag => pool.Contains(tag.Id))
                .Where(tag => !progression.UnlockedValueTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
                .OrderBy(tag => StableHash(seedSalt + ":" + tag.Id))
                .ThenBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
                .Take(quantity)
                .ToList();
            // When nothing is left, the mechanic is not enabled and no list is touched.
            if (selectedTags.Count == 0)
            {
                return 0;
            }

            // IsValueTagEnabled also requires this mechanic, so granting tags without it would
            // leave them inactive.
            AddDistinct(progression.EnabledMechanicIds, ValueTagsMechanicId);
            foreach (var tag in selectedTags)
            {
                AddDistinct(progression.UnlockedValueTagIds, tag.Id);
                AddDistinct(progression.EnabledValueTagIds, tag.Id);
                // This uses the same AllowSupplierGrant rule as UnlockSupplierValueTags, so
                // supplier-grantable tags also unlock on the supplier side.
                if (tag.AllowSupplierGrant)
                {
                    AddDistinct(progression.UnlockedSupplierValueTagIds, tag.Id);
                }

                // The HUD message below lists this whole list, so any ids the caller added earlier
                // are shown as well.
                unlockedValueTagIds.Add(tag.Id);
            }

            progression.UnlockedValueTagIds = NormalizeValueTagIds(progression.UnlockedValueTagIds, includeIntrinsic: false);
            var unlockedTagSet = progression.UnlockedValueTagIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Normalizing first and then filtering by the unlocked set keeps the enabled list a
            // subset of the unlocked list.
            progression.EnabledValueTagIds = NormalizeValueTagIds(progression.EnabledValueTagIds, includeIntrinsic: false)
                .Where(unlockedTagSet.Contains)
                .ToList();
            // Drops the poster effect cache so its next read sees the changed tag lists.
            this.services.Posters.InvalidateEffectStateCache();
            if (showHudMessage)
            {
                this.ShowMarketingCourseUnlockHud(unlockedValueTagIds);
            }

            // Can be lower than quantity when the pool ran short.
            return selectedTags.Count;
        }

        if (!serviceItemId.Equals(CommonPosterPackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // With no poster choices, nothing is dispatched and the method returns 0.
        var choices = this.GetCommonPosterPackChoices(progression);
        if (choices.Count == 0)
        {
            return 0;
        }

        var deliveredPosterPackages = 0;
        for (var index = 0; index < quantity; index++)
        {
            // Each unit draws on its own, and the index in the salt varies the pick within one
            // call. Picks are not excluded afterwards, so two units can still land on the same
            // poster.
            var seedSalt = $"{Game1.uniqueIDForThisGame}:{Game1.Date.TotalDays}:{Game1.ticks}:{ownerPlayerId}:{index}:{choices.Count}";
            var choice = choices
                .OrderBy(poster => StableHash(seedSalt + ":" + poster.Id))
                .ThenBy(poster => poster.Id, StringComparer.OrdinalIgnoreCase)
                .First();

            // A poster that cannot be created skips this unit without counting it.
            if (!this.services.Posters.TryCreatePosterItem(choice.Id, out var createdPoster) || createdPoster is null)
            {
                continue;
            }

            var itemKey = createdPoster.QualifiedItemId;
            // When the qualified id is blank for a plain Object, the key is built from the "(O)"
            // prefix plus its ItemId.
            if (string.IsNullOrWhiteSpace(itemKey) && createdPoster is StardewValley.Object obj)
            {
                itemKey = "(O)" + obj.ItemId;
            }

            if (string.IsNullOrWhiteSpace(itemKey))
            {
                continue;
            }

            // The package carries the poster's item key as recipientId and the poster copy shop id
            // as noteId. A unit counts only when the package is created or queued.
            if (this.TryCreateOrQueueDeliveryPackage(
                    senderType: "registry",
                    recipientId: itemKey,
                    deliveryTime: "",
                    age: 1,
                    animalLocationUniqueId: 0,
                    animalId: 0,
                    noteId: PosterCopyShopId,
                    attachedItemIds: Array.Empty<string>(),
                    productType: 0,
                    productQuality: null,
                    ownerPlayerId: ownerPlayerId))
            {
                deliveredPosterPackages++;
            }
        }

        // No message is shown when every unit failed.
        if (deliveredPosterPackages > 0 && showHudMessage)
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("poster.pack.dispatched", new { count = deliveredPosterPackages }), 2));
        }

        return deliveredPosterPackages;
    }

    private void ShowMarketingCourseUnlockHud(IEnumerable<string> valueTagIds)
    {
        // Ids missing from ValueTags are skipped, and the names are joined with the localized
        // separator. If no known tag is left, no message appears.
        var tagNames = string.Join(I18n.Get("ui.list_separator"), valueTagIds
            .Where(tagId => this.services.Data.ValueTags.ContainsKey(tagId))
            .Select(tagId => I18n.Get(this.services.Data.ValueTags[tagId].DisplayNameKey)));
        if (string.IsNullOrWhiteSpace(tagNames))
        {
            return;
        }

        Game1.addHUDMessage(new HUDMessage(I18n.Get("value_tag.course.unlocked", new { tags = tagNames }), 2));
    }

    public bool IsValueTagUnlocked(string tagId)
    {
        return this.IsValueTagUnlocked(tagId, null);
    }

    public bool IsValueTagUnlocked(string tagId, string? locationName)
    {
        // A blank location reads the viewer's scope, and any other location reads that branch's
        // scope.
        var progression = string.IsNullOrWhiteSpace(locationName)
            ? this.services.ProgressScopes.GetForViewer()
            : this.services.ProgressScopes.GetForBranch(locationName);
        // The tag must be non-blank, must exist in the ValueTags data, and must appear in the
        // scope's unlocked list, compared without case.
        return !string.IsNullOrWhiteSpace(tagId)
            && this.services.Data.ValueTags.ContainsKey(tagId)
            && progression.UnlockedValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsMarketingCoursePackItem(Item? item)
    {
        // Matches on either the unqualified ItemId or the qualified id, and null returns false.
        return item is not null
            && (item.ItemId.Equals("bratelio.COS.MarketingCoursePack", StringComparison.OrdinalIgnoreCase)
                || item.QualifiedItemId.Equals(MarketingCoursePackQualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsCommonPosterPackItem(Item? item)
    {
        return item is not null
            && (item.ItemId.Equals("bratelio.COS.PosterPack.Common", StringComparison.OrdinalIgnoreCase)
                || item.QualifiedItemId.Equals(CommonPosterPackQualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsValueTagEnabled(string tagId)
    {
        return this.IsValueTagEnabled(tagId, null);
    }

    public bool IsValueTagEnabled(string tagId, string? locationName)
    {
        // Both the value tag mechanic and the tag's own switch must be on. The switch check
        // already requires the tag to be unlocked.
        return this.IsMechanicEnabled(ValueTagsMechanicId, locationName) && this.IsValueTagSwitchEnabled(tagId, locationName);
    }

    /// <summary>
    /// Unlike IsValueTagEnabled, a tag switched off by the player still counts here as long as it
    /// is unlocked and the mechanic is on.
    /// </summary>
    public bool IsValueTagRecognizedByCurrentPlayer(string tagId)
    {
        return this.IsMechanicEnabled(ValueTagsMechanicId)
            && this.IsValueTagUnlocked(tagId);
    }

    public bool CanCurrentPlayerApplyValueTagPremium(string tagId)
    {
        return this.IsValueTagEnabled(tagId);
    }

    public IReadOnlyList<string> GetActiveValueTagIdsForBatch(ShelfStockBatchState batch)
    {
        return this.GetCurrentValueTagIds(batch.ValueTagIds, batch.ValueTagData);
    }

    public IReadOnlyList<string> GetActiveValueTagIdsForBatch(ShelfStockBatchState batch, string? locationName)
    {
        return this.GetCurrentValueTagIds(batch.ValueTagIds, batch.ValueTagData, locationName);
    }

    public IReadOnlyList<string> GetPricedValueTagIdsForItem(Item item)
    {
        var valueTagData = this.ReadValueTagDataFromItem(item);
        // Intrinsic tags on the item are priced whatever the switches say. Other tags count only
        // when they are enabled in the viewer's scope.
        return this.GetCurrentValueTagIds(this.ReadValueTagsFromItem(item), valueTagData)
            .Where(tagId => this.IsIntrinsicValueTag(tagId, valueTagData) || this.IsValueTagEnabled(tagId))
            .ToList();
    }

    public bool IsValueTagSwitchEnabled(string tagId)
    {
        return this.IsValueTagSwitchEnabled(tagId, null);
    }

    public bool IsValueTagSwitchEnabled(string tagId, string? locationName)
    {
        var progression = string.IsNullOrWhiteSpace(locationName)
            ? this.services.ProgressScopes.GetForViewer()
            : this.services.ProgressScopes.GetForBranch(locationName);
        // Both the unlocked check and the enabled-list check use the same scope choice, so a
        // branch location is checked against that branch's lists.
        return !string.IsNullOrWhiteSpace(tagId)
            && this.IsValueTagUnlocked(tagId, locationName)
            && progression.EnabledValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlocks and switches on each given tag in the viewer's scope and returns true if either list
    /// gained an entry. It does not call Save itself.
    /// </summary>
    private bool UnlockValueTags(IEnumerable<string> valueTagIds)
    {
        var normalized = this.NormalizeValueTagIds(valueTagIds, includeIntrinsic: false);
        // Empty input, or input that normalizes to nothing, changes nothing.
        if (normalized.Count == 0)
        {
            return false;
        }

        var changed = false;
        var progression = this.services.ProgressScopes.GetForViewer();
        foreach (var tagId in normalized)
        {
            if (!progression.UnlockedValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
            {
                progression.UnlockedValueTagIds.Add(tagId);
                changed = true;
            }

            if (!progression.EnabledValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
            {
                progression.EnabledValueTagIds.Add(tagId);
                changed = true;
            }
        }

        if (changed)
        {
            progression.UnlockedValueTagIds = this.NormalizeValueTagIds(progression.UnlockedValueTagIds, includeIntrinsic: false);
            // The enabled list is filtered through IsValueTagUnlocked, which reads the viewer
            // scope, the same progression this method edits.
            progression.EnabledValueTagIds = this.NormalizeValueTagIds(progression.EnabledValueTagIds, includeIntrinsic: false)
                .Where(tag => this.IsValueTagUnlocked(tag))
                .ToList();
        }

        return changed;
    }

    /// <summary>
    /// Returns false for a locked tag or when the switch is already in the requested state.
    /// Otherwise it edits the list, re-normalizes it, saves, and returns true.
    /// </summary>
    public bool SetValueTagEnabled(string tagId, bool enabled)
    {
        if (!this.IsValueTagUnlocked(tagId))
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForViewer();
        var enabledTags = progression.EnabledValueTagIds;
        var current = this.IsValueTagSwitchEnabled(tagId);
        if (enabled == current)
        {
            return false;
        }

        if (enabled)
        {
            enabledTags.Add(tagId);
        }
        else
        {
            // Removes every case variant of the id, so a tag stored twice with different casing is
            // fully switched off.
            enabledTags.RemoveAll(id => id.Equals(tagId, StringComparison.OrdinalIgnoreCase));
        }

        progression.EnabledValueTagIds = this.NormalizeValueTagIds(enabledTags, includeIntrinsic: false)
            .Where(tag => this.IsValueTagUnlocked(tag))
            .ToList();
        this.services.Save.Save();
        return true;
    }

    public bool UnlockSupplierValueTags(IEnumerable<string> valueTagIds)
    {
        // Tags that are unknown or not marked AllowSupplierGrant are dropped before any change.
        var normalized = this.NormalizeValueTagIds(valueTagIds, includeIntrinsic: false)
            .Where(tagId => this.services.Data.ValueTags.TryGetValue(tagId, out var tag) && tag.AllowSupplierGrant)
            .ToList();
        if (normalized.Count == 0)
        {
            return false;
        }

        var changed = false;
        var progression = this.services.ProgressScopes.GetForViewer();
        foreach (var tagId in normalized)
        {
            if (!progression.UnlockedSupplierValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
            {
                progression.UnlockedSupplierValueTagIds.Add(tagId);
                changed = true;
            }
        }

        if (changed)
        {
            progression.UnlockedSupplierValueTagIds = this.NormalizeValueTagIds(progression.UnlockedSupplierValueTagIds, includeIntrinsic: false);
        }

        return changed;
    }

    public bool IsSupplierValueTagUnlocked(string tagId)
    {
        // The id is trimmed before the lookup, so " tag " matches "tag". Unknown tags and tags
        // that are not supplier-grantable return false.
        if (string.IsNullOrWhiteSpace(tagId) || !this.services.Data.ValueTags.TryGetValue(tagId.Trim(), out var tag) || !tag.AllowSupplierGrant)
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForViewer();
        return progression.UnlockedSupplierValueTagIds.Contains(tagId.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public bool IsContractSupplierShopEligible(SupplierShopDef shop)
    {
        // The poster copy, marketing course and shelf specialist shops never take contracts, and a
        // shop also needs a resolvable group id.
        return shop.ContractEligible
            && !shop.Id.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase)
            && !shop.Id.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase)
            && !shop.Id.Equals(ShelfSpecialistShopId, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(this.GetSupplierContractGroupId(shop));
    }

    public string GetSupplierContractGroupId(string supplierShopId)
    {
        // An unknown shop id returns an empty string, which IsContractSupplierShopEligible treats
        // as not eligible.
        return this.services.Data.SupplierShops.TryGetValue(supplierShopId, out var shop)
            ? this.GetSupplierContractGroupId(shop)
            : "";
    }

    /// <summary>
    /// The order is: the trimmed ContractGroupId, then the first resolvable stock item (specialty
    /// item first, then slots) mapped to its demand family, then the first category name that
    /// parses to a CosItemCategory inside a demand family, and finally an empty string.
    /// </summary>
    public string GetSupplierContractGroupId(SupplierShopDef shop)
    {
        if (!string.IsNullOrWhiteSpace(shop.ContractGroupId))
        {
            return shop.ContractGroupId.Trim();
        }

        var stockIds = (string.IsNullOrWhiteSpace(shop.SpecialtyItemId)
                ? shop.Slots.Select(slot => slot.ItemId)
                : new[] { shop.SpecialtyItemId }.Concat(shop.Slots.Select(slot => slot.ItemId)))
            .Where(stockId => !string.IsNullOrWhiteSpace(stockId));
        foreach (var stockId in stockIds)
        {
            if (this.TryResolveStockItemDef(stockId, out var item) && item is not null)
            {
                return this.ResolveMarketDemandFamily(item).Id;
            }
        }

        foreach (var categoryName in shop.PoolCategories.Concat(shop.Categories))
        {
            // Parsing ignores case, so "Fish" and "fish" both match. Names that do not parse are
            // skipped.
            if (Enum.TryParse<CosItemCategory>(categoryName, true, out var category))
            {
                var family = this.GetMarketConfig().DemandFamilies.FirstOrDefault(candidate => candidate.Categories.Contains(category));
                if (family is not null)
                {
                    return family.Id;
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Returns the stored state, or a fresh state for a blank or unseen id. The fresh state is not
    /// added to the viewer's list.
    /// </summary>
    public ContractGroupBenefitState GetContractGroupBenefits(string? groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return new ContractGroupBenefitState();
        }

        return this.services.ProgressScopes.GetForViewer().ContractGroupBenefits
            .FirstOrDefault(state => state.GroupId.Equals(groupId, StringComparison.OrdinalIgnoreCase))
            ?? new ContractGroupBenefitState { GroupId = groupId.Trim() };
    }

    public int GetContractGroupDemandBonusPercent(string? groupId)
    {
        var benefit = this.GetContractGroupBenefits(groupId);
        // A negative stored bonus reads as 0.
        return Math.Max(0, benefit.DemandBonusPercent);
    }

    /// <summary>
    /// Uses the same scope choice as the tag checks: the viewer for a blank location and the branch
    /// otherwise. A blank shop type gives an empty state.
    /// </summary>
    public ContractCustomerBenefitState GetContractCustomerBenefits(string? shopTypeId, string? locationName = null)
    {
        if (string.IsNullOrWhiteSpace(shopTypeId))
        {
            return new ContractCustomerBenefitState();
        }

        var progression = string.IsNullOrWhiteSpace(locationName)
            ? this.services.ProgressScopes.GetForViewer()
            : this.services.ProgressScopes.GetForBranch(locationName);
        return progression.ContractCustomerBenefits
            .FirstOrDefault(state => state.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase))
            ?? new ContractCustomerBenefitState { ShopTypeId = shopTypeId.Trim() };
    }

    /// <summary>
    /// Always works on the viewer scope and creates the shop type's state if it is missing. That
    /// state stays added even when the reward type is unknown and the method returns false.
    /// </summary>
    public bool ApplyContractCustomerBenefit(string shopTypeId, string rewardType, int value)
    {
        if (string.IsNullOrWhiteSpace(shopTypeId) || string.IsNullOrWhiteSpace(rewardType))
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForViewer();
        var state = progression.ContractCustomerBenefits
            .FirstOrDefault(candidate => candidate.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase));
        if (state is null)
        {
            state = new ContractCustomerBenefitState { ShopTypeId = shopTypeId.Trim() };
            progression.ContractCustomerBenefits.Add(state);
        }

        // Rewards always move by at least 1, so a value of 0 still counts as 1.
        var normalizedValue = Math.Max(1, value);
        if (rewardType.Equals("customer_weight_bonus", StringComparison.OrdinalIgnoreCase))
        {
            var previous = state.CustomerWeightBonusPercent;
            // Weight bonuses add up to a cap of 75. For example, 70 + 10 becomes 75 and returns
            // true, and a state already at 75 returns false.
            state.CustomerWeightBonusPercent = Math.Clamp(previous + normalizedValue, 0, 75);
            return state.CustomerWeightBonusPercent != previous;
        }

        if (rewardType.Equals("combination_probability_transfer", StringComparison.OrdinalIgnoreCase))
        {
            var previous = state.CombinationTransferPercent;
            // Transfer takes the larger value instead of a sum. At 10, a value of 5 leaves 10 and
            // returns false, and a value of 15 sets 15, up to a cap of 20.
            state.CombinationTransferPercent = Math.Clamp(Math.Max(previous, normalizedValue), 0, 20);
            return state.CombinationTransferPercent != previous;
        }

        return false;
    }

    public int GetContractGroupExtraSlotCap(string? groupId)
    {
        // For each contract-eligible shop in the group, the cap is 10 minus its base slot count,
        // with the base treated as at least 1 and the result floored at 0. The largest cap wins.
        // Base 4 gives 6, base 0 gives 9, and base 12 gives 0. With no matching shop the cap is 5.
        var maxBaseSlots = this.services.Data.SupplierShops.Values
            .Where(shop => shop.ContractEligible)
            .Where(shop => this.GetSupplierContractGroupId(shop).Equals(groupId, StringComparison.OrdinalIgnoreCase))
            .Select(shop => Math.Max(0, 10 - Math.Max(1, shop.BaseVisibleSlotCount)))
            .DefaultIfEmpty(5)
            .Max();
        return Math.Clamp(maxBaseSlots, 0, 9);
    }

    public static bool IsExpandedDemandContractGroup(string? groupId)
    {
        // Expects a non-null id. These four groups get a demand cap of 300 in
        // ApplyContractGroupBenefit instead of 100.
        return groupId!.Equals("clothing", StringComparison.OrdinalIgnoreCase)
            || groupId.Equals("weapon", StringComparison.OrdinalIgnoreCase)
            || groupId.Equals("artifact", StringComparison.OrdinalIgnoreCase)
            || groupId.Equals("special_goods", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raises one clamped benefit counter for the group and returns true only when that counter
    /// moved. Reward type names are matched with exact case here.
    /// </summary>
    public bool ApplyContractGroupBenefit(string? groupId, string rewardType, string rewardId, int value)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(rewardType))
        {
            return false;
        }

        var state = this.GetOrCreateContractGroupBenefits(groupId);
        // Unknown reward types map to -1 and return false before any counter changes. The
        // tagged_offer type reads TagsPerOffer when rewardId is tags_per_offer and
        // TaggedOfferCount otherwise.
        var before = rewardType switch
        {
            "add_slot" => state.ExtraSlots,
            "discount" => state.DiscountPercent,
            "bogo" => state.BogoChancePercent,
            "tagged_offer" => rewardId.Equals("tags_per_offer", StringComparison.OrdinalIgnoreCase) ? state.TagsPerOffer : state.TaggedOfferCount,
            "capacity" => state.DailyCapacityBonus,
            "demand" => state.DemandBonusPercent,
            _ => -1
        };
        if (before < 0)
        {
            return false;
        }

        var rewardValue = Math.Max(1, value);
        switch (rewardType)
        {
            case "add_slot":
                state.ExtraSlots = Math.Clamp(state.ExtraSlots + rewardValue, 0, 9);
                break;
            case "discount":
                state.DiscountPercent = Math.Clamp(state.DiscountPercent + rewardValue, 0, 40);
                break;
            case "bogo":
                state.BogoChancePercent = Math.Clamp(state.BogoChancePercent + rewardValue, 0, 100);
                break;
            case "tagged_offer":
                // Raising tags per offer also guarantees at least one tagged offer. Raising the
                // offer count guarantees at least one tag per offer, so neither counter is left
                // useless.
                if (rewardId.Equals("tags_per_offer", StringComparison.OrdinalIgnoreCase))
                {
                    state.TaggedOfferCount = Math.Max(1, state.TaggedOfferCount);
                    state.TagsPerOffer = Math.Clamp(Math.Max(1, state.TagsPerOffer) + rewardValue, 1, 5);
                }
                else
                {
                    state.TaggedOfferCount = Math.Clamp(state.TaggedOfferCount + rewardValue, 0, 6);
                    state.TagsPerOffer = Math.Max(1, state.TagsPerOffer);
                }
                break;
            case "capacity":
                state.DailyCapacityBonus = Math.Clamp(state.DailyCapacityBonus + rewardValue, 0, 20);
                break;
            case "demand":
                // A weapon group at 290 given 20 stops at 300. A non-expanded group at 95 given 20
                // stops at 100.
                var cap = IsExpandedDemandContractGroup(groupId) ? 300 : 100;
                state.DemandBonusPercent = Math.Clamp(state.DemandBonusPercent + rewardValue, 0, cap);
                break;
        }

        var after = rewardType switch
        {
            "add_slot" => state.ExtraSlots,
            "discount" => state.DiscountPercent,
            "bogo" => state.BogoChancePercent,
            "tagged_offer" => rewardId.Equals("tags_per_offer", StringComparison.OrdinalIgnoreCase) ? state.TagsPerOffer : state.TaggedOfferCount,
            "capacity" => state.DailyCapacityBonus,
            "demand" => state.DemandBonusPercent,
            _ => before
        };
        // Only the counter read in the before check is compared. At 5 tags per offer the call
        // returns false even if it just raised TaggedOfferCount from 0 to 1.
        return after != before;
    }
}
