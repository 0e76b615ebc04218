/*
 * Decides whether a shop mechanic applies to an item category, given the active shop types and
 * combinations. A direct match needs one active type that both uses the mechanic and accepts the
 * category. Otherwise, each active combination that shares the mechanic is expanded through
 * ResolveComponentShopTypeIds into its shop types, nested combinations included. The mechanic then
 * applies if some active component uses it and some active component accepts the category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class ShopInformationPropagationAlgorithms
{
    public static bool IsApplicable(
        string mechanicId,
        CosItemCategory category,
        IReadOnlyDictionary<string, ShopTypeDef> shopTypes,
        IReadOnlyDictionary<string, ShopCombinationDef> combinations,
        IEnumerable<string> activeShopTypeIds,
        IEnumerable<string> activeCombinationIds)
    {
        var activeTypes = activeShopTypeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Active ids missing from the shop type table are ignored.
        var activeSimpleMatch = activeTypes.Any(shopTypeId =>
            shopTypes.TryGetValue(shopTypeId, out var shopType) &&
            shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase) &&
            shopType.AcceptedCategories.Contains(category));
        if (activeSimpleMatch)
            return true;

        var activeCombinations = activeCombinationIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var combinationId in activeCombinations)
        {
            if (!combinations.TryGetValue(combinationId, out var combination) ||
                !combination.SharedMechanicIds.Contains(mechanicId, StringComparer.OrdinalIgnoreCase))
                continue;

            var componentIds = ResolveComponentShopTypeIds(combination, combinations);
            // The two checks are independent, so they can be met by different components. An
            // active type A with the mechanic plus an active type B that accepts the category is
            // enough, even if A itself does not accept it.
            var hasMatchingActiveComponent = componentIds.Any(componentId =>
                activeTypes.Contains(componentId) &&
                shopTypes.TryGetValue(componentId, out var shopType) &&
                shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase));
            var hasMatchingCategory = componentIds.Any(componentId =>
                activeTypes.Contains(componentId) &&
                shopTypes.TryGetValue(componentId, out var shopType) &&
                shopType.AcceptedCategories.Contains(category));

            if (hasMatchingActiveComponent && hasMatchingCategory)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks nested combinations depth-first with a stack. Seeding the seen set with the root id
    /// stops cycles and repeated references from being expanded twice, and ids without a definition
    /// are skipped. The result is a case-insensitive set holding the union of all reached
    /// ComponentShopTypeIds.
    /// </summary>
    public static HashSet<string> ResolveComponentShopTypeIds(
        ShopCombinationDef combination,
        IReadOnlyDictionary<string, ShopCombinationDef> combinations)
    {
        var result = combination.ComponentShopTypeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seenCombinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { combination.Id };
        // Pushing the ids reversed makes them pop in their declared order.
        var pending = new Stack<string>(combination.ComponentCombinationIds.Reverse());
        while (pending.Count > 0)
        {
            var componentCombinationId = pending.Pop();
            if (!seenCombinations.Add(componentCombinationId))
                continue;
            if (!combinations.TryGetValue(componentCombinationId, out var componentCombination))
                continue;
            result.UnionWith(componentCombination.ComponentShopTypeIds);
            foreach (var nestedId in componentCombination.ComponentCombinationIds.Reverse())
                pending.Push(nestedId);
        }
        return result;
    }
}
