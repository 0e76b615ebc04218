/*
 * Pure helpers for shelf stock: they price a variant from a base price, a percent index and item
 * quality, decide whether a same-day restore applies, and merge stock batches that agree on every
 * tracked attribute. CoalesceMergeCompatibleBatches relies on AreMergeCompatible, which compares
 * fields first and item snapshots last through StorageBagAlgorithms.ExactEquals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class ShelfStockAlgorithms
{
    /// <summary>
    /// Base prices below 1 count as 1, and index percents below 1 count as 1%. For base 100, index
    /// 150 and quality 2, the indexed price is 150 and the quality step gives 225.
    /// </summary>
    public static int CalculateFamilyIndexedVariantPrice(int basePrice, int priceIndexPercent, int quality)
    {
        var indexMultiplier = Math.Max(1, priceIndexPercent) / 100f;
        var indexedPrice = Math.Max(1, (int)MathF.Round(Math.Max(1, basePrice) * indexMultiplier));
        return ApplyVanillaQualityMultiplier(indexedPrice, quality);
    }

    /// <summary>
    /// Prices of zero or less are returned unchanged. Qualities 1, 2 and 4 scale the price by 1.25,
    /// 1.5 and 2; any other value, such as 0 or 3, leaves it as is. The rounded result is floored
    /// at 1.
    /// </summary>
    public static int ApplyVanillaQualityMultiplier(int price, int quality)
    {
        if (price <= 0)
            return price;
        var multiplier = quality switch
        {
            1 => 1.25f,
            2 => 1.50f,
            4 => 2.00f,
            _ => 1.00f
        };
        return Math.Max(1, (int)MathF.Round(price * multiplier));
    }

    public static bool ShouldRestoreOriginalSameDay(int currentDay, int receivedDay, bool hasExactSnapshot)
    {
        // True only when an exact snapshot exists and the current day is not later than the day
        // the stock was received.
        return hasExactSnapshot && currentDay <= receivedDay;
    }

    public static bool AreMergeCompatible(ShelfStockBatchState left, ShelfStockBatchState right)
    {
        // Text attributes are compared case-insensitively, and ValueTagData values
        // case-sensitively; quantity and received day are not compared, because merging sums or
        // replaces them.
        if (!left.ItemId.Equals(right.ItemId, StringComparison.OrdinalIgnoreCase) ||
            left.StockedDay != right.StockedDay ||
            left.ShelfLifeDays != right.ShelfLifeDays ||
            left.Quality != right.Quality ||
            left.Price.Cost != right.Price.Cost ||
            left.Price.CustomPrice != right.Price.CustomPrice ||
            !left.RecommendedTemperature.Equals(right.RecommendedTemperature, StringComparison.OrdinalIgnoreCase) ||
            !left.StoredTemperature.Equals(right.StoredTemperature, StringComparison.OrdinalIgnoreCase) ||
            !left.SourceTag.Equals(right.SourceTag, StringComparison.OrdinalIgnoreCase) ||
            !left.PreserveType.Equals(right.PreserveType, StringComparison.OrdinalIgnoreCase) ||
            !left.PreservedItemId.Equals(right.PreservedItemId, StringComparison.OrdinalIgnoreCase) ||
            !left.TintColor.Equals(right.TintColor, StringComparison.OrdinalIgnoreCase) ||
            left.ColorSameIndexAsParentSheetIndex != right.ColorSameIndexAsParentSheetIndex ||
            !left.ClothingColor.Equals(right.ClothingColor, StringComparison.OrdinalIgnoreCase) ||
            left.ClothingIsPrismatic != right.ClothingIsPrismatic ||
            left.RefrigerationShelfLifeBonusApplied != right.RefrigerationShelfLifeBonusApplied ||
            !SetEquals(left.ValueTagIds, right.ValueTagIds) ||
            !DictionaryEquals(left.ValueTagData, right.ValueTagData))
            return false;
        // Two batches without snapshots can merge; a batch with a snapshot never merges with one
        // without.
        if (left.ItemSnapshot == null || right.ItemSnapshot == null)
            return left.ItemSnapshot == null && right.ItemSnapshot == null;
        return StorageBagAlgorithms.ExactEquals(left.ItemSnapshot, right.ItemSnapshot);
    }

    /// <summary>
    /// Each batch with positive quantity absorbs every later compatible one, scanning from the end
    /// so RemoveAt does not shift indices still to be checked. The kept batch gets the summed
    /// quantity and the earlier received day. For example, [A 3, B 2, A' 4] becomes [A 7, B 2] and
    /// returns 1. Batches with zero or negative quantity are skipped but stay in the list.
    /// </summary>
    public static int CoalesceMergeCompatibleBatches(List<ShelfStockBatchState> batches)
    {
        var merged = 0;
        for (var index = 0; index < batches.Count; index++)
        {
            var keep = batches[index];
            if (keep.Quantity <= 0)
                continue;
            for (var otherIndex = batches.Count - 1; otherIndex > index; otherIndex--)
            {
                var other = batches[otherIndex];
                if (other.Quantity <= 0 || !AreMergeCompatible(keep, other))
                    continue;
                keep.Quantity += other.Quantity;
                keep.ReceivedDay = Math.Min(keep.ReceivedDay, other.ReceivedDay);
                batches.RemoveAt(otherIndex);
                merged++;
            }
        }
        return merged;
    }

    /// <summary>
    /// Order-insensitive, and the entries are matched ignoring case.
    /// </summary>
    private static bool SetEquals(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
    {
        return left.Count == right.Count &&
               left.All(value => right.Contains(value, StringComparer.OrdinalIgnoreCase));
    }

    private static bool DictionaryEquals(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if (left.Count != right.Count)
            return false;
        foreach (var (key, value) in left)
        {
            // Keys are looked up with the right dictionary's own comparer, while values must match
            // exactly.
            if (!right.TryGetValue(key, out var otherValue) || !string.Equals(value, otherValue, StringComparison.Ordinal))
                return false;
        }
        return true;
    }
}
