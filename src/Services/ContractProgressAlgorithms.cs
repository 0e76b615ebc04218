/*
 * Applies one progress event to the objectives of active contracts, changing each objective's
 * Progress in place and returning a list of the objectives whose progress moved. ApplyEvent walks
 * every objective of every contract whose Status is "Active" and hands it to ApplyObjective, which
 * uses the event type to pick one handler. Each handler keeps only the item lines that pass
 * LineMatchesScope, turns them into an amount, and passes that amount to AddProgress. Progress
 * always stays between 0 and Required, and the upper bound is never less than 1.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class ContractProgressAlgorithms
{
    /// <summary>
    /// Returns an empty result when the event is null or has a blank EventId. A null contract list
    /// is treated as empty. Null contracts, and contracts whose status is not "Active", are
    /// skipped.
    /// </summary>
    public static ContractProgressResult ApplyEvent(IEnumerable<ContractState> contracts, ContractProgressEvent progressEvent)
    {
        var result = new ContractProgressResult();
        if (progressEvent is null || string.IsNullOrWhiteSpace(progressEvent.EventId))
            return result;

        foreach (var contract in (contracts ?? Array.Empty<ContractState>()).Where(contract => contract is not null && contract.Status.Equals("Active", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var objective in contract.Objectives ?? new List<ContractObjectiveState>())
            {
                // The starting value is clamped to the same range as the final value. So an
                // objective stored at Progress 12 with Required 10 starts at 10, is written back
                // as 10, and is not reported as changed if the event adds nothing.
                int before = Math.Clamp(objective.Progress, 0, Math.Max(1, objective.Required));
                ApplyObjective(objective, progressEvent);
                int clamped = Math.Clamp(objective.Progress, 0, Math.Max(1, objective.Required));
                objective.Progress = clamped;

                // Only a real difference after clamping produces a change record. For example, an
                // objective already at its cap yields no entry.
                if (clamped == before)
                    continue;

                result.Changes.Add(new ContractProgressChange
                {
                    ContractId = contract.ContractId,
                    ObjectiveId = objective.ObjectiveId,
                    ObjectiveType = objective.Type,
                    PreviousProgress = before,
                    CurrentProgress = clamped
                });
            }
        }

        return result;
    }

    /// <summary>
    /// True only for "general", ignoring case. Null or any other value gives false.
    /// </summary>
    public static bool IsAnyItemGroup(string? groupId)
    {
        return groupId?.Equals("general", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static void ApplyObjective(ContractObjectiveState objective, ContractProgressEvent progressEvent)
    {
        // Each event type is routed to exactly one handler. An unrecognised type leaves the
        // objective untouched.
        var type = progressEvent.Type;

        if (type.Equals("SupplierPurchased", StringComparison.OrdinalIgnoreCase))
        {
            ApplySupplierObjective(objective, progressEvent);
            return;
        }

        if (type.Equals("ShelfStocked", StringComparison.OrdinalIgnoreCase))
        {
            ApplyStockObjective(objective, progressEvent.Items);
            return;
        }

        if (type.Equals("CheckoutSettled", StringComparison.OrdinalIgnoreCase))
        {
            ApplyCheckoutObjective(objective, progressEvent);
            return;
        }

        if (type.Equals("ExhibitVisitSettled", StringComparison.OrdinalIgnoreCase))
        {
            ApplyVisitObjective(objective, progressEvent, "exhibit_visits", "exhibit_revenue");
            return;
        }

        if (type.Equals("AquariumVisitSettled", StringComparison.OrdinalIgnoreCase))
        {
            ApplyVisitObjective(objective, progressEvent, "aquarium_visits", "aquarium_revenue");
            return;
        }

        // A poster objective gains exactly 1 per matching trigger event, whatever the item lines
        // hold.
        if (type.Equals("PosterEffectTriggered", StringComparison.OrdinalIgnoreCase)
            && objective.Type.Equals("poster_trigger", StringComparison.OrdinalIgnoreCase)
            && objective.PosterId.Equals(progressEvent.PosterId, StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, 1);
        }
    }

    private static void ApplySupplierObjective(ContractObjectiveState objective, ContractProgressEvent progressEvent)
    {
        // Supplier purchases count only toward "supplier_product_purchase" objectives whose
        // SupplierShopId matches the event's shop, ignoring case.
        if (!objective.Type.Equals("supplier_product_purchase", StringComparison.OrdinalIgnoreCase)
            || !objective.SupplierShopId.Equals(progressEvent.SupplierShopId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        int quantity = progressEvent.Items
            .Where(line => LineMatchesScope(objective, line))
            .Sum(line => Math.Max(0, line.Quantity));

        AddProgress(objective, quantity);
    }

    private static void ApplyStockObjective(ContractObjectiveState objective, IEnumerable<ContractProgressItemLine>? lines)
    {
        var matched = (lines ?? Array.Empty<ContractProgressItemLine>())
            .Where(line => LineMatchesScope(objective, line))
            .ToList();

        if (matched.Count == 0)
            return;

        // The "is" pattern compares these type names exactly, so case matters here, unlike the
        // Equals checks in the other branches.
        if (objective.Type is "product_stock" or "menu_stock" or "exhibit_stock" or "aquarium_stock")
        {
            AddProgress(objective, matched.Sum(line => Math.Max(0, line.Quantity)));
            return;
        }

        if (objective.Type.Equals("chilled_product_stock", StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Where(line => line.IsChilled).Sum(line => Math.Max(0, line.Quantity)));
            return;
        }

        // Any stock type not handled above gains no progress from a ShelfStocked event.
        if (objective.Type is not ("distinct_product_stock" or "distinct_menu_stock" or "distinct_exhibit_stock"))
            return;

        // Distinct objectives remember item ids across events instead of summing quantities. For
        // example, if "egg" is already observed and a new event stocks "Egg" and "milk", "Egg"
        // counts as a duplicate (case is ignored) and only "milk" is added, giving a count of 2.
        objective.ObservedItemIds ??= new List<string>();
        foreach (string itemId in matched
            .Where(line => line.Quantity > 0 && !string.IsNullOrWhiteSpace(line.ItemId))
            .Select(line => line.ItemId)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!objective.ObservedItemIds.Contains(itemId, StringComparer.OrdinalIgnoreCase))
                objective.ObservedItemIds.Add(itemId);
        }

        // Progress is set to the distinct count here rather than increased, and it is capped at
        // max(1, Required).
        objective.Progress = Math.Min(Math.Max(1, objective.Required), objective.ObservedItemIds.Count);
    }

    private static void ApplyCheckoutObjective(ContractObjectiveState objective, ContractProgressEvent progressEvent)
    {
        // "product_checkouts" and "restaurant_orders" gain 1 per event that has a qualifying line.
        // Revenue types sum the revenue of the matched lines, and the other types sum their
        // quantities. The restaurant variants look only at restaurant-order lines.
        var matched = progressEvent.Items.Where(line => LineMatchesScope(objective, line)).ToList();

        if (objective.Type.Equals("product_checkouts", StringComparison.OrdinalIgnoreCase))
        {
            if (matched.Count > 0)
                AddProgress(objective, 1);
            return;
        }

        if (objective.Type.Equals("product_revenue", StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Sum(line => Math.Max(0, line.Revenue)));
            return;
        }

        if (objective.Type.Equals("product_sales", StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Sum(line => Math.Max(0, line.Quantity)));
            return;
        }

        if (objective.Type.Equals("restaurant_dishes", StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Where(line => line.IsRestaurantOrderItem).Sum(line => Math.Max(0, line.Quantity)));
            return;
        }

        if (objective.Type.Equals("restaurant_orders", StringComparison.OrdinalIgnoreCase))
        {
            if (matched.Any(line => line.IsRestaurantOrderItem))
                AddProgress(objective, 1);
            return;
        }

        if (objective.Type.Equals("restaurant_revenue", StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Where(line => line.IsRestaurantOrderItem).Sum(line => Math.Max(0, line.Revenue)));
        }
    }

    private static void ApplyVisitObjective(ContractObjectiveState objective, ContractProgressEvent progressEvent, string visitObjectiveType, string revenueObjectiveType)
    {
        // When no line matches, neither the visit count nor the revenue changes, even if the event
        // carries revenue.
        var matched = progressEvent.Items.Where(line => LineMatchesScope(objective, line)).ToList();
        if (matched.Count == 0)
            return;

        if (objective.Type.Equals(visitObjectiveType, StringComparison.OrdinalIgnoreCase))
        {
            AddProgress(objective, matched.Sum(line => Math.Max(0, line.Quantity)));
        }
        else if (objective.Type.Equals(revenueObjectiveType, StringComparison.OrdinalIgnoreCase))
        {
            // Revenue objectives add the event's total Revenue, not a per-line sum, once at least
            // one line is in scope.
            AddProgress(objective, Math.Max(0, progressEvent.Revenue));
        }
    }

    /// <summary>
    /// A blank objective item id never matches. Otherwise the line matches if its ItemId or any of
    /// its Aliases equals the objective id, ignoring case.
    /// </summary>
    private static bool ItemMatches(string? objectiveItemId, ContractProgressItemLine line)
    {
        if (string.IsNullOrWhiteSpace(objectiveItemId))
            return false;

        return line.ItemId.Equals(objectiveItemId, StringComparison.OrdinalIgnoreCase)
            || (line.Aliases ?? new List<string>()).Contains(objectiveItemId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each filter applies only when the objective sets it. The shop type check is also skipped
    /// when the line has no shop type. An empty AcceptedCategoryIds list accepts every category;
    /// otherwise the line must share at least one category id with the list.
    /// </summary>
    private static bool LineMatchesScope(ContractObjectiveState objective, ContractProgressItemLine line)
    {
        if (!IsSellableProduct(line))
            return false;

        if (!string.IsNullOrWhiteSpace(objective.ItemId) && !ItemMatches(objective.ItemId, line))
            return false;

        if (!string.IsNullOrWhiteSpace(objective.ShopTypeId) && !string.IsNullOrWhiteSpace(line.ShopTypeId) && !objective.ShopTypeId.Equals(line.ShopTypeId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(objective.ProductForm) && !objective.ProductForm.Equals(line.ProductForm, StringComparison.OrdinalIgnoreCase))
            return false;

        var accepted = objective.AcceptedCategoryIds ?? new List<string>();
        if (accepted.Count == 0)
            return true;

        return (line.CategoryIds ?? new List<string>()).Any(category => accepted.Contains(category, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A line counts only if it is present, has a positive quantity, is a valid product, is not a
    /// service fee, and has an item id.
    /// </summary>
    private static bool IsSellableProduct(ContractProgressItemLine? line)
    {
        return line is not null
            && line.Quantity > 0
            && line.IsValidProduct
            && !line.IsServiceFee
            && !string.IsNullOrWhiteSpace(line.ItemId);
    }

    private static void AddProgress(ContractObjectiveState objective, int amount)
    {
        // Zero or negative amounts are ignored, so progress never decreases through this method.
        if (amount <= 0)
            return;

        // The sum is taken as a long before clamping, so a large amount cannot wrap around int.
        // For example, Progress 8 with Required 10 and an amount of 5 gives 13, which is clamped
        // to 10.
        objective.Progress = (int)Math.Clamp((long)objective.Progress + amount, 0, Math.Max(1, objective.Required));
    }
}
