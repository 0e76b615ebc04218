/*
 * Plans, runs and unwinds an employee's restock trip, and picks a store location for each
 * employee. ApplyRestockPlan records on the employee the chest, the stand tiles, the target shelf
 * and an exact snapshot of the planned item. TryPickupPlannedRestockItem then takes matching units
 * from that warehouse chest into a carried snapshot and count, and TryCompletePlannedRestock
 * places them on the shelf one unit at a time. An abandoned plan goes through
 * CancelEmployeeRestockPlan, which returns carried units to warehouse chests or the player's
 * inventory before ClearRestockPlan resets the plan fields. Per-employee dictionaries for probe
 * cursors, diagnostics and log cooldowns are shared with the rest of the class, and the remaining
 * methods pick a store by role balance or build diagnostic text.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Commits a chosen chest and shelf pairing as the employee's plan. Nothing is picked up yet:
    /// CarryCount stays 0 and CarriedItemSnapshot stays null, and pickup uses that null to decide
    /// it must still visit the chest.
    /// </summary>
    private void ApplyRestockPlan(
        EmployeeState employee,
        ShelfState shelf,
        Point chestTile,
        Point warehouseTile,
        Point shelfTile,
        Item stored,
        CosItemDef itemDef,
        int shopPriority,
        int compatiblePairCount,
        int routePairCount,
        RestockPlanProbeCursor cursor)
    {
        // A plan is now chosen, so this employee's probe cursor is dropped.
        restockPlanProbeCursors.Remove(employee.Id);
        employee.WarehouseTile = warehouseTile;
        employee.WarehouseChestTile = chestTile;
        employee.ShelfTile = shelfTile;
        employee.TargetShelfInstanceId = shelf.InstanceId;
        employee.CarryItemId = itemDef.Id;
        employee.CarryCount = 0;
        // For a storage bag the plan stores the snapshot of its first unit, so pickup can match
        // units one by one. If no unit snapshot comes back, it falls back to a snapshot of the
        // whole item.
        employee.PlannedRestockItemSnapshot = StoreService.IsStorageBag(stored)
            ? services.Store.CaptureExactItemUnitSnapshots(stored, 1).FirstOrDefault()
                ?? services.Store.CaptureExactItemSnapshot(stored)
            : services.Store.CaptureExactItemSnapshot(stored);
        employee.CarriedItemSnapshot = null;
        // The probe count is reported one-based: a cursor at NextCandidateIndex 4 shows probed=5.
        lastRestockPlanDiagnostics[employee.Id] =
            $"planned:item={itemDef.Id};category={itemDef.Category};shopPriority={shopPriority};"
            + $"chest={chestTile};warehouseStand={warehouseTile};shelf={shelf.ShelfDefId}@{shelf.TileX},{shelf.TileY};shelfStand={shelfTile};"
            + $"compatiblePairs={compatiblePairCount};routePairs={routePairCount};probed={cursor.NextCandidateIndex + 1}";
    }

    /// <summary>
    /// Returns the highest Level among today's shop types that have a level above 0, exist in the
    /// shop type data and accept the item. It returns 0 when none qualify. For example, accepting
    /// types at levels 2 and 3 give 3.
    /// </summary>
    private int GetRestockShopPriority(string locationName, CosItemDef item)
    {
        var snapshot = services.ShopProfiles.GetDailySnapshot(locationName);
        return snapshot.ShopTypes
            .Where(state => state.Level > 0 && services.Data.ShopTypes.TryGetValue(state.ShopTypeId, out var shopType)
                && DoesRestockShopTypeAcceptItem(state.ShopTypeId, shopType, item))
            .Select(state => state.Level)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// A shop type accepts the item if its AcceptedCategories contains the item's category. It also
    /// accepts it if any order template line names this shop type (case-insensitive) with product
    /// form "Loose" and AcceptAnyStockedItem set. That second test does not look at the item at
    /// all.
    /// </summary>
    private bool DoesRestockShopTypeAcceptItem(string shopTypeId, ShopTypeDef shopType, CosItemDef item)
    {
        return shopType.AcceptedCategories.Contains(item.Category)
            || services.Data.OrderTemplates.Values
                .SelectMany(template => template.Lines)
                .Any(line => line.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase)
                    && line.ProductForm.Equals("Loose", StringComparison.OrdinalIgnoreCase)
                    && line.AcceptAnyStockedItem);
    }

    /// <summary>
    /// Same as the four-argument overload, but it throws away the moved count and the failure
    /// reason.
    /// </summary>
    private bool TryCompletePlannedRestock(EmployeeState employee, GameLocation store)
    {
        return TryCompletePlannedRestock(employee, store, out _, out _);
    }

    private bool TryPickupPlannedRestockItem(EmployeeState employee, GameLocation store, out string failureReason)
    {
        // If units are already carried, pickup counts as done. The count is raised to at least 1
        // so the completion step, which needs a positive CarryCount, still runs.
        if (employee.CarriedItemSnapshot is not null)
        {
            employee.CarryCount = Math.Max(1, employee.CarryCount);
            failureReason = "";
            return true;
        }

        // Point.Zero and a blank id are the "no plan" markers that ClearRestockPlan writes.
        if (employee.WarehouseChestTile == Point.Zero
            || string.IsNullOrWhiteSpace(employee.CarryItemId)
            || employee.PlannedRestockItemSnapshot is null)
        {
            failureReason = "missing-pickup-intent";
            return false;
        }

        // The tile must hold a Chest that is not a delivery package. It must also be listed at
        // that same tile in a warehouse area, and its mutex must not be locked.
        if (store.objects.TryGetValue(employee.WarehouseChestTile.ToVector2(), out var placedObject)
            && placedObject is Chest sourceChest
            && !StoreService.IsCosDeliveryPackage(sourceChest))
        {
            bool inWarehouseArea = services.Store.GetAreasByGroup(store.NameOrUniqueName, WarehouseAreaGroupId)
                .SelectMany(services.Store.GetChestEntriesInArea)
                .Any(entry => ReferenceEquals(entry.Chest, sourceChest) && entry.TilePoint == employee.WarehouseChestTile);
            if (!inWarehouseArea)
            {
                failureReason = "planned-chest-outside-warehouse-area";
                return false;
            }
            if (sourceChest.GetMutex().IsLocked())
            {
                failureReason = "planned-warehouse-chest-locked";
                return false;
            }

            var sourceInventory = sourceChest.GetItemsForPlayer();
            // Iterates over a copy so that removing an emptied stack does not disturb the
            // enumeration.
            foreach (var stored in sourceInventory.ToArray())
            {
                if (stored is null || stored.Stack <= 0)
                    continue;
                // The meal bonus only counts when it was recorded for today's day number. A bonus
                // from an earlier day gives 0.
                int availableMealBonus = employee.RestockMealBonusDay == Game1.Date.TotalDays
                    ? employee.RestockMealBonusCount
                    : 0;
                // The carry size is capped by the stack: a stack of 3 with a carry capacity of 5
                // gives 3.
                int toCarry = Math.Min(
                    Math.Max(0, stored.Stack),
                    EmployeeContractAlgorithms.CalculateRestockCarryCount(employee.DailySalary, availableMealBonus));
                int moved;
                StorageBagVariantSnapshot snapshot;
                if (StoreService.IsStorageBag(stored))
                {
                    // Counts the leading units that exactly match the plan and stops at the first
                    // mismatch. Units A, A, B with plan A give moved=2. If the first unit already
                    // differs, this stack is skipped.
                    var units = services.Store.CaptureExactItemUnitSnapshots(stored, toCarry);
                    moved = units.TakeWhile(snapshot => StorageBagAlgorithms.ExactEquals(
                            snapshot,
                            employee.PlannedRestockItemSnapshot))
                        .Count();
                    if (moved <= 0)
                        continue;
                    // The first unit belongs to the matched prefix, so it stands for all moved
                    // units. When SplitPrefix returns null, the stack is skipped.
                    snapshot = units[0];
                    if (services.Store.SplitPrefix(stored, moved) is null)
                        continue;
                }
                else
                {
                    // A plain item must match the planned snapshot as a whole. Then the full carry
                    // size is taken straight off its stack.
                    snapshot = services.Store.CaptureExactItemSnapshot(stored);
                    if (!StorageBagAlgorithms.ExactEquals(snapshot, employee.PlannedRestockItemSnapshot))
                        continue;
                    moved = toCarry;
                    stored.Stack -= moved;
                }
                // An emptied stack is removed from the chest and the chest's nulls are cleared.
                if (stored.Stack <= 0)
                {
                    sourceInventory.Remove(stored);
                    sourceChest.clearNulls();
                }
                // Setting the carried snapshot makes later calls take the early-success branch at
                // the top of this method.
                employee.CarriedItemSnapshot = StorageBagAlgorithms.Clone(snapshot);
                employee.CarryCount = moved;
                failureReason = "";
                return true;
            }

            // The chest exists and is usable, but no stack in it matched the planned snapshot.
            failureReason = "planned-exact-item-missing-from-chest";
            return false;
        }

        // Reached when the tile holds no object, holds something that is not a Chest, or holds a
        // delivery package.
        failureReason = "planned-warehouse-chest-missing";
        return false;
    }

    /// <summary>
    /// Needs a target shelf id, an item id, a positive count and a carried snapshot. The shelf is
    /// found by case-insensitive instance id in the save. Each pass rebuilds one item from the
    /// snapshot, checks that its definition id matches CarryItemId, and stocks exactly one unit. It
    /// returns true whenever at least one unit moved, even if it stopped early.
    /// </summary>
    private bool TryCompletePlannedRestock(
        EmployeeState employee,
        GameLocation store,
        out int moved,
        out string failureReason)
    {
        moved = 0;
        if (string.IsNullOrWhiteSpace(employee.TargetShelfInstanceId)
            || string.IsNullOrWhiteSpace(employee.CarryItemId)
            || employee.CarryCount <= 0
            || employee.CarriedItemSnapshot is null)
        {
            failureReason = "missing-carried-item";
            return false;
        }

        var shelf = services.Save.Current.Shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(employee.TargetShelfInstanceId, StringComparison.OrdinalIgnoreCase));
        if (shelf is null)
        {
            failureReason = "missing-target-shelf";
            return false;
        }

        // On a partial stop, the snapshot and the remaining count stay on the employee so the
        // remainder can be returned. For example, carrying 4 into a shelf that takes 2 gives
        // moved=2, CarryCount=2, true, and "target-shelf-partially-filled".
        while (employee.CarryCount > 0)
        {
            var sample = services.Store.CreateExactItemSnapshotItem(employee.CarriedItemSnapshot);
            if (sample is null)
            {
                failureReason = "carried-item-create-failed qualified=" + employee.CarriedItemSnapshot.QualifiedItemId;
                return moved > 0;
            }
            if (!services.Store.TryGetItemDefFromItem(sample, out var carriedDef)
                || carriedDef is null
                || !carriedDef.Id.Equals(employee.CarryItemId, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "carried-item-def-mismatch planned="
                    + employee.CarryItemId
                    + ", actual="
                    + (carriedDef?.Id
                    ?? "missing");
                return moved > 0;
            }

            if (!services.Store.TryStockShelfFromStorageItem(
                    shelf,
                    carriedDef,
                    sample,
                    1,
                    out var stocked)
                || stocked != 1)
            {
                failureReason = moved > 0 ? "target-shelf-partially-filled" : "target-shelf-rejected-carried-item";
                return moved > 0;
            }
            employee.CarryCount -= 1;
            moved += 1;
        }

        // The snapshot is cleared only once every carried unit has been placed.
        employee.CarriedItemSnapshot = null;
        failureReason = "";
        return moved > 0;
    }

    private bool CancelEmployeeRestockPlan(EmployeeState employee, string reason)
    {
        // If carried units cannot be returned, an error is logged and false is returned with the
        // plan left intact, so the carried units are kept rather than cleared. The employee id is
        // cut to at most 8 characters in the log.
        if (employee.CarriedItemSnapshot is not null
            && !TryReturnCarriedRestockItem(employee, out var returnReason))
        {
            services.Monitor.Log(
                $"COS employee carried item return blocked: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, reason={reason}, returnReason={returnReason}, item={employee.CarriedItemSnapshot.QualifiedItemId}, quality={employee.CarriedItemSnapshot.Quality}, modData={employee.CarriedItemSnapshot.ModData.Count}",
                LogLevel.Error);
            return false;
        }

        ClearRestockPlan(employee);
        return true;
    }

    /// <summary>
    /// Builds a list of return chests. The planned warehouse chest comes first if it still exists
    /// and is not a delivery package. Then every chest in the store's warehouse areas is added,
    /// skipping any already in the list. Units go back one at a time, first into these chests and
    /// then into the player's inventory.
    /// </summary>
    private bool TryReturnCarriedRestockItem(EmployeeState employee, out string reason)
    {
        var carriedSnapshot = employee.CarriedItemSnapshot;
        if (carriedSnapshot is null)
        {
            employee.CarryCount = 0;
            reason = "nothing-carried";
            return true;
        }

        var store = Game1.getLocationFromName(employee.WorkLocationName);
        // The list keeps its order, so the planned chest is always tried before other warehouse
        // chests.
        var candidates = new List<Chest>();
        if (store is not null && employee.WarehouseChestTile != Point.Zero
            && store.objects.TryGetValue(employee.WarehouseChestTile.ToVector2(), out var placedObject)
            && placedObject is Chest warehouseChest
            && !StoreService.IsCosDeliveryPackage(warehouseChest))
        {
            candidates.Add(warehouseChest);
        }
        if (store is not null)
        {
            foreach (var area in services.Store.GetAreasByGroup(store.NameOrUniqueName, WarehouseAreaGroupId))
            {
                foreach (var chest in services.Store.GetChestsInArea(area))
                {
                    if (!candidates.Contains(chest))
                        candidates.Add(chest);
                }
            }
        }

        int lockedCandidates = 0;
        foreach (var candidate in candidates)
        {
            // Locked chests are skipped but counted, so the final reason can tell "all locked"
            // apart from "all full".
            if (candidate.GetMutex().IsLocked())
            {
                lockedCandidates += 1;
                continue;
            }
            while (employee.CarryCount > 0)
            {
                // If rebuilding fails partway, CarryCount already reflects the units placed so
                // far, and false is returned.
                var returnedItem = services.Store.CreateExactItemSnapshotItem(carriedSnapshot);
                if (returnedItem is null)
                {
                    reason = "snapshot-item-create-failed";
                    return false;
                }

                // A non-null remainder means the chest is full. The loop moves on to the next
                // candidate, and the rejected unit is not counted as returned.
                var remainder = candidate.addItem(returnedItem);
                if (remainder is not null)
                    break;
                employee.CarryCount -= 1;
            }
            if (employee.CarryCount <= 0)
            {
                employee.CarriedItemSnapshot = null;
                reason = "returned-to-warehouse";
                return true;
            }
        }

        while (employee.CarryCount > 0)
        {
            var inventoryItem = services.Store.CreateExactItemSnapshotItem(carriedSnapshot);
            if (inventoryItem is null)
            {
                reason = "snapshot-item-create-failed";
                return false;
            }

            // Whatever the chests could not take goes to the player's inventory, stopping when it
            // returns a remainder.
            var remainder = Game1.player.addItemToInventory(inventoryItem);
            if (remainder is not null)
                break;
            employee.CarryCount -= 1;
        }

        if (employee.CarryCount <= 0)
        {
            employee.CarriedItemSnapshot = null;
            reason = "returned-to-player-inventory";
            return true;
        }

        // With 3 candidates all locked and a full inventory, the reason is the "locked" one. If
        // only some were locked, it is "all-return-destinations-full".
        reason = store is null
            ? "work-location-missing"
            : candidates.Count == 0
                ? "warehouse-chest-missing"
                : lockedCandidates == candidates.Count
                    ? "all-warehouse-chests-locked-and-player-inventory-full"
                    : "all-return-destinations-full";
        return false;
    }

    /// <summary>
    /// Resets every plan field to its "no plan" marker and drops both per-employee cursors. Carried
    /// units are not returned here, so callers holding units use CancelEmployeeRestockPlan instead.
    /// </summary>
    private void ClearRestockPlan(EmployeeState employee)
    {
        restockPlanProbeCursors.Remove(employee.Id);
        restockerDoorwayDispersalCursors.Remove(employee.Id);
        employee.WarehouseTile = Point.Zero;
        employee.WarehouseChestTile = Point.Zero;
        employee.ShelfTile = Point.Zero;
        employee.TargetShelfInstanceId = "";
        employee.CarryItemId = "";
        employee.CarryCount = 0;
        employee.PlannedRestockItemSnapshot = null;
        employee.CarriedItemSnapshot = null;
    }

    private bool ClearCompletedRestockPlan(EmployeeState employee)
    {
        // Leftover carried units take the cancel path, which can refuse and return false.
        // Otherwise the plan is simply cleared.
        if (employee.CarriedItemSnapshot is not null && employee.CarryCount > 0)
            return CancelEmployeeRestockPlan(employee, "completed-with-carried-remainder");
        ClearRestockPlan(employee);
        return true;
    }

    /// <summary>
    /// Logs only when detailed logs are on and the role is restocker or pet_manager. Each employee
    /// logs this event at most once per 600 simulation ticks.
    /// </summary>
    private void LogRestockWorkGate(EmployeeState employee, NPC npc, string reason)
    {
        if (!services.Config.ShowDetailedLogs)
            return;
        if (!employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase)
            && !employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            return;

        LogEmployeeRestockDebug(
            employee,
            "work-gated",
            $"reason={reason}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, time={Game1.timeOfDay}, target={employee.TargetTile}",
            LogLevel.Trace,
            cooldownTicks: 600);
    }

    private string DescribeRestockPlan(EmployeeState employee, GameLocation store)
    {
        var targetShelf = string.IsNullOrWhiteSpace(employee.TargetShelfInstanceId)
            ? null
            : services.Save.Current.Shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(employee.TargetShelfInstanceId, StringComparison.OrdinalIgnoreCase));
        // The shelf shows as its def id at its coordinates. If it is not found in the save, the
        // raw instance id is shown instead.
        var shelfText = targetShelf is null
            ? employee.TargetShelfInstanceId
            : $"{targetShelf.ShelfDefId}@{{X:{targetShelf.TileX} Y:{targetShelf.TileY}}}";
        return
            $"loc={store.NameOrUniqueName}, " +
            $"item={employee.CarryItemId}, carry={employee.CarryCount}, " +
            $"warehouseChest={employee.WarehouseChestTile}, warehouseStand={employee.WarehouseTile}, " +
            $"shelfStand={employee.ShelfTile}, shelf={shelfText}, npcTarget={employee.TargetTile}";
    }

    /// <summary>
    /// Returns the facing from the planned shelf stand tile toward the shelf's interaction tile. It
    /// returns 2 when there is no target shelf or no direction can be worked out.
    /// </summary>
    private int GetPlannedShelfFacing(EmployeeState employee, GameLocation store)
    {
        var targetShelf = string.IsNullOrWhiteSpace(employee.TargetShelfInstanceId)
            ? null
            : services.Save.Current.Shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(employee.TargetShelfInstanceId, StringComparison.OrdinalIgnoreCase));
        if (targetShelf is null)
            return 2;
        var approachTile = services.Store.GetShelfInteractionTile(targetShelf, employee.ShelfTile);
        return GetFacingTowardTile(employee.ShelfTile, approachTile, fallback: 2);
    }

    /// <summary>
    /// Trace messages need detailed logs. Warn messages always pass. Other levels need debug mode
    /// or detailed logs.
    /// </summary>
    private void LogEmployeeRestockDebug(EmployeeState employee, string eventName, string detail, LogLevel level = LogLevel.Info, int cooldownTicks = 0)
    {
        if (level == LogLevel.Trace && !services.Config.ShowDetailedLogs)
            return;
        bool forceWarn = level == LogLevel.Warn;
        if (!forceWarn && !services.Config.DebugMode && !services.Config.ShowDetailedLogs)
            return;
        // The cooldown is kept per employee and event name. At tick 1000 with a cooldown of 600,
        // the same event is suppressed until tick 1600.
        var cooldownKey = $"{employee.Id}:{eventName}";
        if (cooldownTicks > 0 && nextRestockDebugLogTicks.TryGetValue(cooldownKey, out var nextTick) && services.WorldSimulationClock.Tick < nextTick)
            return;
        if (cooldownTicks > 0)
            nextRestockDebugLogTicks[cooldownKey] = services.WorldSimulationClock.Tick + cooldownTicks;

        var shortId = employee.Id[..Math.Min(8, employee.Id.Length)];
        services.Monitor.Log(
            $"COS employee restock debug: event={eventName}, id={shortId}, name={employee.DisplayName}, role={employee.Role}, phase={employee.Phase}, {detail}",
            level);
    }

    /// <summary>
    /// A pet_manager gets both the restock and cashier diagnostics, joined by "|". A role matching
    /// neither list reports only its phase.
    /// </summary>
    private string DescribeEmployeeRoleWorkStatus(EmployeeState employee)
    {
        var parts = new List<string>();
        if (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase) || employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            parts.Add(lastRestockPlanDiagnostics.TryGetValue(employee.Id, out var restockDiagnostic) ? "restock=" + restockDiagnostic : "restock=no-observation");
        if (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase) || employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            parts.Add(lastCashierStationDiagnostics.TryGetValue(employee.Id, out var cashierDiagnostic) ? "cashier=" + cashierDiagnostic : "cashier=no-observation");
        if (parts.Count == 0)
            parts.Add("phase=" + employee.Phase);
        return string.Join("|", parts);
    }

    /// <summary>
    /// Uses the first non-blank candidate store name, or null when there is none.
    /// </summary>
    private GameLocation? ResolveEmployeeStoreLocation()
    {
        var candidateName = GetEmployeeStoreCandidates(true)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "";
        return string.IsNullOrWhiteSpace(candidateName) ? null : Game1.getLocationFromName(candidateName);
    }

    /// <summary>
    /// The assigned location is kept if it loads and one of three things holds: a shelf there is
    /// bound to a placed object, the runtime NPC is on that map, or the commute started today and
    /// the phase is indoor or one of the listed walking and returning phases. Otherwise the
    /// role-based choice is used and written back, but only when one is found.
    /// </summary>
    private GameLocation? ResolveEmployeeStoreLocation(EmployeeState employee)
    {
        if (!string.IsNullOrWhiteSpace(employee.WorkLocationName))
        {
            var assignedLocation = Game1.getLocationFromName(employee.WorkLocationName);
            var activePlacement = services.Save.Current.Shelves.Any(shelf =>
                shelf.LocationName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase)
                && services.Store.IsShelfBoundToPlacedObject(shelf));
            bool onAssignedRuntimeMap = runtimeEmployees.TryGetValue(employee.Id, out var runtimeNpc)
                && runtimeNpc.currentLocation is not null
                && runtimeNpc.currentLocation.NameOrUniqueName.Equals(
                    employee.WorkLocationName,
                    StringComparison.OrdinalIgnoreCase);
            bool protectedStoreRoute = employee.CommuteStartDay == Game1.Date.TotalDays
                && (IsIndoorEmployeePhase(employee.Phase)
                    || employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase)
                    || employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                    || employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase));
            if (assignedLocation is not null && (activePlacement || onAssignedRuntimeMap || protectedStoreRoute))
                return assignedLocation;
        }

        var resolved = ResolveEmployeeStoreLocationForRole(employee.Role);
        if (resolved is not null)
            employee.WorkLocationName = resolved.NameOrUniqueName;
        return resolved;
    }

    /// <summary>
    /// Ranks stores by these keys in order: lowest duplicate score for this role, then the most
    /// core roles covered, then the fewest employees who have not quit, then the name ignoring
    /// case.
    /// </summary>
    private GameLocation? ResolveEmployeeStoreLocationForRole(string role)
    {
        var candidates = GetEmployeeStoreCandidates(true);
        if (candidates.Count == 0)
            return null;

        var activeEmployees = services.ProgressScopes.GetForViewer().Employees
            .Where(employee => !employee.HasQuit && !string.IsNullOrWhiteSpace(employee.WorkLocationName));

        var candidateName = candidates
            .OrderBy(locationName => GetEmployeeStoreRoleDuplicateScore(locationName, role, activeEmployees))
            .ThenByDescending(locationName => GetEmployeeStoreCoreRoleCoverage(locationName, activeEmployees))
            .ThenBy(locationName => services.ProgressScopes.GetForViewer().Employees.Count(employee =>
                !employee.HasQuit && employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(locationName => locationName, StringComparer.OrdinalIgnoreCase)
            .First();
        return Game1.getLocationFromName(candidateName);
    }

    /// <summary>
    /// Cashiers and pet managers may fill as many slots as there are registers, with at least one
    /// register assumed. With 2 registers, one such employee scores 0 and two score 1. Every other
    /// role scores its plain same-role count.
    /// </summary>
    private int GetEmployeeStoreRoleDuplicateScore(
        string locationName,
        string role,
        IEnumerable<EmployeeState> activeEmployees)
    {
        int sameRole = activeEmployees.Count(employee =>
            employee.Role.Equals(role, StringComparison.OrdinalIgnoreCase)
            && employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase));
        if (role.Equals("cashier", StringComparison.OrdinalIgnoreCase)
            || role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
        {
            int registers = Math.Max(1, services.Store.GetRegistersForLocation(locationName).Count);
            return Math.Max(0, sameRole - registers + 1);
        }
        return sameRole;
    }

    /// <summary>
    /// Counts the distinct core roles present at the location, from 0 to 4. The filter matches only
    /// the exact lowercase names manager, restocker, cashier and guide.
    /// </summary>
    private int GetEmployeeStoreCoreRoleCoverage(string locationName, IEnumerable<EmployeeState> activeEmployees)
    {
        var coveredRoles = activeEmployees
            .Where(employee => employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .Select(employee => employee.Role)
            .Where(role => role is "manager" or "restocker" or "cashier" or "guide")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return coveredRoles.Count;
    }
}
