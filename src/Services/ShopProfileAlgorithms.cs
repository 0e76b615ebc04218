/*
 * Numeric rules for shop profiles: level from experience, combination rank from its weakest
 * component, normalized customer weights reshaped by contract rules and a daily hot archetype,
 * whether a shop type counts as active, and a weight multiplier for gift box customers.
 * ApplyContractCustomerBenefits reuses NormalizeWeights before and after its adjustments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class ShopProfileAlgorithms
{
    public static int CalculateShopLevel(
        int experience,
        bool licensed,
        int experiencePerLevel,
        int maxLevel)
    {
        // Unlicensed shops and shops with no positive experience stay at level 0.
        if (!licensed)
            return 0;
        var normalizedExperience = Math.Max(0, experience);
        if (normalizedExperience <= 0)
            return 0;
        // With 100 experience per level, 1 to 100 gives level 1 and 101 gives level 2; the result
        // is then clamped to the maximum level, which is at least 1.
        var level = ((normalizedExperience - 1) / Math.Max(1, experiencePerLevel)) + 1;
        return Math.Clamp(level, 1, Math.Max(1, maxLevel));
    }

    public static int CalculateCombinationRank(
        IEnumerable<int> componentLevels,
        int levelsPerRank,
        int maxRank)
    {
        // An empty list counts as level 0. The weakest level is divided with integer division, so
        // levels [7, 12] with 5 levels per rank give rank 1.
        var minimumLevel = componentLevels.DefaultIfEmpty(0).Min();
        return Math.Clamp(minimumLevel / Math.Max(1, levelsPerRank), 0, Math.Max(1, maxRank));
    }

    public static float[] NormalizeWeights(IEnumerable<float> weights)
    {
        // Negative weights count as 0; if all weights are zero, a zero array of the same length
        // comes back instead of dividing by zero.
        var normalized = weights.Select(weight => Math.Max(0f, weight)).ToArray();
        var total = normalized.Sum();
        return total <= 0f
            ? new float[normalized.Length]
            : normalized.Select(weight => weight / total).ToArray();
    }

    /// <summary>
    /// Steps run in a fixed order: bonus, normalize, transfer, hot doubling, normalize. Example
    /// with A and B weighted 1 and 1, and a rule on A with a 50% bonus and 20% transfer to B: the
    /// bonus gives 1.5 and 1, normalizing gives 0.6 and 0.4, and the transfer gives 0.4 and 0.6. If
    /// B is hot, it becomes 1.2, which normalizes to 0.25 and 0.75.
    /// </summary>
    public static float[] ApplyContractCustomerBenefits(
        IReadOnlyList<string> archetypeIds,
        IEnumerable<float> baseWeights,
        IEnumerable<ContractCustomerWeightRule> rules,
        string dailyHotArchetypeId)
    {
        var weights = baseWeights.Select(weight => Math.Max(0f, weight)).ToArray();
        if (weights.Length != archetypeIds.Count)
            throw new ArgumentException("Customer archetype and weight counts must match.", nameof(baseWeights));
        var activeRules = (rules ?? Array.Empty<ContractCustomerWeightRule>())
            .Where(rule => rule != null && !string.IsNullOrWhiteSpace(rule.BaseArchetypeId))
            .ToList();

        foreach (var rule in activeRules)
        {
            var baseIndex = FindArchetypeIndex(archetypeIds, rule.BaseArchetypeId);
            if (baseIndex >= 0)
                weights[baseIndex] *= 1f + Math.Clamp(rule.WeightBonusPercent, 0, 75) / 100f;
        }

        var normalized = NormalizeWeights(weights);

        // Rules run one after another, so a later rule transfers from shares already changed by
        // earlier ones.
        foreach (var rule in activeRules)
        {
            var baseIndex = FindArchetypeIndex(archetypeIds, rule.BaseArchetypeId);
            if (baseIndex < 0 || normalized[baseIndex] <= 0f)
                continue;
            var targetIndices = (rule.ActiveTargetArchetypeIds ?? new List<string>())
                .Select(target => FindArchetypeIndex(archetypeIds, target))
                .Where(index => index >= 0 && index != baseIndex)
                .Distinct()
                .ToArray();
            if (targetIndices.Length == 0)
                continue;
            // At most 20% of the total moves, and never more than the base archetype's share. It
            // is split evenly among the distinct known targets, excluding the base itself.
            var transfer = Math.Min(normalized[baseIndex], Math.Clamp(rule.TransferPercent, 0, 20) / 100f);
            if (transfer <= 0f)
                continue;
            normalized[baseIndex] -= transfer;
            var each = transfer / targetIndices.Length;
            foreach (var index in targetIndices)
                normalized[index] += each;
        }

        var hotIndex = FindArchetypeIndex(archetypeIds, dailyHotArchetypeId);
        if (hotIndex >= 0)
            normalized[hotIndex] *= 2f;

        return NormalizeWeights(normalized);
    }

    private static int FindArchetypeIndex(IReadOnlyList<string> archetypeIds, string archetypeId)
    {
        // Blank ids never match. Otherwise it returns the first case-insensitive match, or -1.
        if (string.IsNullOrWhiteSpace(archetypeId))
            return -1;
        for (var index = 0; index < archetypeIds.Count; index++)
        {
            if (archetypeIds[index].Equals(archetypeId, StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return -1;
    }

    public static bool IsShopTypeActive(int storedLevel, bool hasMatchingStock, bool hasLicensedShelf)
    {
        // A positive stored level is required, plus either matching stock or a licensed shelf.
        return storedLevel > 0 && (hasMatchingStock || hasLicensedShelf);
    }

    public static float CalculateGiftCustomerWeightMultiplier(
        int giftShopLevel,
        bool isGiftBoxCustomer,
        bool withinThreeDaysBeforeFestival,
        bool weekend
    )
    {
        // Customers who are not gift box customers, or any shop at level 0 or below, get 1.
        if (!isGiftBoxCustomer || giftShopLevel <= 0)
            return 1f;
        var multiplier = 1f;
        if (withinThreeDaysBeforeFestival)
            multiplier *= 2f;
        if (giftShopLevel >= 5 && weekend)
            multiplier *= 2f;
        // The three doublings stack, so a level 10 shop within three days of a festival on a
        // weekend gives 8.
        if (giftShopLevel >= 10)
            multiplier *= 2f;
        return multiplier;
    }
}
