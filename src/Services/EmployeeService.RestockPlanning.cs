/*
 * Plans a restock trip for an employee. The trip takes an item from a warehouse chest to a shelf
 * that has space, and the code proves walkable stand tiles beside both ends. Candidates come from
 * the unlocked chests in the store's warehouse areas. Each one pairs an item with a shelf that
 * accepts it, is ranked by shop priority and tie-breakers, and is reduced to one entry per
 * chest-and-shelf route. A cursor kept for each employee, keyed by a signature of the store, the
 * NPC tile and the candidate list, lets later calls resume probing where the last call stopped.
 * Each call returns Found once ApplyRestockPlan runs, PendingProbe or PendingBudget while work
 * remains, or Unavailable with a reason, and records a diagnostic string for that employee.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Does at most one ProbeRestockPath call per invocation: every branch after a path probe
        /// either returns or applies a plan. Callers must keep calling while the result is
        /// PendingProbe or PendingBudget. failureReason is empty only on Found; otherwise it names
        /// a reason or an in-progress state such as "route-probe-in-progress".
        /// </summary>
        private RestockPlanProbeResult TryPrepareRestockPlan(
            EmployeeState employee,
            NPC npc,
            GameLocation store,
            out string failureReason)
        {
            // An employee still holding an item gets no new plan until that item is stocked or
            // returned, so two trips never overlap.
            if (employee.CarriedItemSnapshot != null)
            {
                failureReason = "carried-item-pending-return-or-stocking";
                lastRestockPlanDiagnostics[employee.Id] = "failed:" + failureReason;
                return RestockPlanProbeResult.Unavailable;
            }

            // Registers, queue-facing objects, claw machines and full shelves are dropped. The
            // row, column and instance-id ordering fixes the shelf order, which keeps the
            // candidate order and the signature stable from call to call.
            var shelves = services.Store.GetPlacedShelves(store.NameOrUniqueName)
                .Where(shelf =>
                    !StoreService.IsRegister(shelf)
                    && !StoreService.IsQueueFacingObject(shelf)
                    && !StoreService.IsClawMachine(shelf)
                    && !services.Store.IsShelfFull(shelf))
                .OrderBy(shelf => shelf.TileY)
                .ThenBy(shelf => shelf.TileX)
                .ThenBy(shelf => shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Checked before scanning any chests, so a store with every shelf full does no chest
            // or path work.
            if (shelves.Count == 0)
            {
                failureReason = "no-shelf-with-space";
                lastRestockPlanDiagnostics[employee.Id] = "failed:" + failureReason + ";shelves=0";
                return RestockPlanProbeResult.Unavailable;
            }

            var warehouseAreas = services.Store.GetAreasByGroup(store.NameOrUniqueName, WarehouseAreaGroupId);
            // Holds one entry per accepted item-and-shelf pair, so an item accepted by three
            // shelves adds three entries.
            var compatibleCandidates = new List<(
                ShelfState Shelf,
                StoreAreaState Area,
                Point Position,
                Item Item,
                CosItemDef ItemDef,
                int Priority
            )>();
            // These flags and counters feed only the final failure reason and the diagnostic
            // string; they do not steer planning.
            var warehouseChestExists = false;
            var stockableWarehouseItemExists = false;
            var matchesActiveShopType = false;
            var shelfAcceptsStockableWarehouseItem = false;
            var warehouseChestCount = 0;
            var lockedWarehouseChestCount = 0;
            var stockableWarehouseItemCount = 0;
            // A chest found through more than one warehouse area is processed once, under the
            // first area that lists it. Without this, its items would be counted and paired twice.
            var seenWarehouseChests = new HashSet<Chest>();
            foreach (var area in warehouseAreas)
            {
                foreach (var chestEntry in services.Store.GetChestEntriesInArea(area))
                {
                    var position = chestEntry.TilePoint;
                    var chest = chestEntry.Chest;
                    if (!seenWarehouseChests.Add(chest))
                    {
                        continue;
                    }
                    warehouseChestExists = true;
                    warehouseChestCount++;
                    // A chest whose mutex is locked is counted but not read. If every chest is
                    // locked, the reason becomes "all-warehouse-chests-locked".
                    if (chest.GetMutex().IsLocked())
                    {
                        lockedWarehouseChestCount++;
                        continue;
                    }
                    foreach (var item in chest.GetItemsForPlayer())
                    {
                        // Only items with a positive stack and a resolvable item definition count
                        // as stockable. Other entries in the chest are ignored entirely.
                        if (item == null || item.Stack <= 0 || !services.Store.TryGetItemDefFromItem(item, out var itemDef) || itemDef == null)
                        {
                            continue;
                        }
                        stockableWarehouseItemExists = true;
                        stockableWarehouseItemCount++;
                        // A priority of zero or less skips the item. Only a positive priority sets
                        // matchesActiveShopType.
                        var priority = GetRestockShopPriority(store.NameOrUniqueName, itemDef);
                        if (priority <= 0)
                        {
                            continue;
                        }
                        matchesActiveShopType = true;
                        foreach (var shelf in shelves)
                        {
                            if (!services.Store.TryCanShelfAcceptItem(shelf, itemDef))
                            {
                                continue;
                            }
                            shelfAcceptsStockableWarehouseItem = true;
                            compatibleCandidates.Add((shelf, area, position, item, itemDef, priority));
                        }
                    }
                }
            }

            // Higher shop priority comes first. After that, a lower category priority, then item
            // id, shelf position, chest position, qualified id and quality break ties. This makes
            // the order fully deterministic, which the signature comparison below depends on.
            var orderedCandidates = compatibleCandidates
                .OrderByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => GetRestockCategoryPriority(candidate.ItemDef.Category))
                .ThenBy(candidate => candidate.ItemDef.Id, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Shelf.TileY)
                .ThenBy(candidate => candidate.Shelf.TileX)
                .ThenBy(candidate => candidate.Shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Position.Y)
                .ThenBy(candidate => candidate.Position.X)
                .ThenBy(candidate => candidate.Item.QualifiedItemId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Item.Quality)
                .ToList();
            // Keeps only the best-ranked entry for each area, chest tile and shelf. If two items
            // in the same chest fit the same shelf, the walk is identical, so only the
            // higher-ranked item is probed.
            var seenRoutePairs = new HashSet<RestockRouteProbeKey>();
            var routeCandidates = orderedCandidates
                .Where(candidate => seenRoutePairs.Add(new RestockRouteProbeKey(
                    candidate.Area.Id,
                    candidate.Position,
                    candidate.Shelf.InstanceId)))
                .ToList();
            // The signature covers the NPC tile and every candidate's stack. If the employee
            // moves, or an item count, shelf or chest changes between calls, the stored cursor no
            // longer matches and probing starts over.
            var restockSignature = store.NameOrUniqueName
                + "@"
                + npc.TilePoint
                + ":"
                + string.Join('|', routeCandidates.Select(candidate =>
                    $"{candidate.ItemDef.Id}/{candidate.Priority}/{candidate.Shelf.InstanceId}/{candidate.Area.Id}/{candidate.Position.X},{candidate.Position.Y}/{candidate.Item.QualifiedItemId}/{candidate.Item.Quality}/{candidate.Item.Stack}"));
            // A missing or mismatched cursor is replaced with a fresh one at candidate zero with
            // empty caches. A matching cursor resumes at its saved indices.
            if (!restockPlanProbeCursors.TryGetValue(employee.Id, out var cursor)
                || !cursor.Signature.Equals(restockSignature, StringComparison.Ordinal))
            {
                cursor = new RestockPlanProbeCursor { Signature = restockSignature };
            }

            while (cursor.NextCandidateIndex < routeCandidates.Count)
            {
                var candidate = routeCandidates[cursor.NextCandidateIndex];
                var warehouseKey = new RestockWarehouseProbeKey(candidate.Area.Id, candidate.Position);
                Point standTile;
                // A stand proved on an earlier call or for an earlier candidate with the same
                // chest is reused without another path probe.
                if (cursor.ReachableWarehouseStands.TryGetValue(warehouseKey, out var cachedWarehouseStand))
                {
                    standTile = cachedWarehouseStand;
                    cursor.ChosenWarehouseStand = standTile;
                }
                else
                {
                    // This chest already failed on every stand tile during this cursor's life, so
                    // any candidate drawn from it is skipped.
                    if (cursor.UnreachableWarehouses.Contains(warehouseKey))
                    {
                        AdvanceRestockProbeCandidate(cursor);
                        continue;
                    }

                    var areaBounds = StoreService.GetAreaBounds(candidate.Area);
                    var warehouseStandCandidates = GetWarehousePickupTileCandidates(areaBounds, candidate.Position);
                    // Point.Zero means no stand has been proved yet, and the check after the loop
                    // reads it that way.
                    standTile = Point.Zero;
                    while (cursor.NextWarehouseStandIndex < warehouseStandCandidates.Count)
                    {
                        var candidateStandTile = warehouseStandCandidates[cursor.NextWarehouseStandIndex];
                        var warehouseTileStatus = DescribeIndoorEmployeeTileAvailabilityForPhase(
                            employee,
                            npc,
                            store,
                            candidateStandTile,
                            "walking_warehouse");
                        // Written before the tile check so the diagnostic always names the latest
                        // tile tried, even when the loop ends without a path probe.
                        cursor.LastWarehouseFailure = $"chest={candidate.Position};stand={candidateStandTile};tile={warehouseTileStatus}";
                        if (!warehouseTileStatus.Equals("ok", StringComparison.OrdinalIgnoreCase))
                        {
                            cursor.NextWarehouseStandIndex++;
                            continue;
                        }
                        // The NPC is already standing on an available tile, so it counts as
                        // reachable without spending any path budget.
                        if (npc.TilePoint == candidateStandTile)
                        {
                            standTile = candidateStandTile;
                            cursor.ReachableWarehouseStands[warehouseKey] = candidateStandTile;
                            cursor.ChosenWarehouseStand = candidateStandTile;
                            cursor.SawReachableWarehouseStand = true;
                            break;
                        }

                        // Probes from the NPC's current tile. BudgetDeferred means no route work
                        // was done, and the probe is retried on a later call.
                        var warehousePathResult = ProbeRestockPath(
                            employee,
                            npc,
                            store,
                            npc.TilePoint,
                            candidateStandTile,
                            WarehouseAreaGroupId,
                            out var warehousePathFailure);
                        // The stand index is saved unchanged, so the next call retries this same
                        // stand once route budget is free.
                        if (warehousePathResult == RestockPathProbeResult.BudgetDeferred)
                        {
                            restockPlanProbeCursors[employee.Id] = cursor;
                            failureReason = "route-budget-deferred";
                            lastRestockPlanDiagnostics[employee.Id] = $"deferred:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=warehouse;stand={cursor.NextWarehouseStandIndex + 1}/{warehouseStandCandidates.Count};routeWork={employeeRouteWorkPathBuildsThisTick}/{3};routeWorkMs={GetEmployeeRoutePathBuildElapsedMilliseconds()}";
                            return RestockPlanProbeResult.PendingBudget;
                        }

                        // The probe completed whether it succeeded or not, so this stand is not
                        // tried again for this candidate.
                        cursor.NextWarehouseStandIndex++;
                        cursor.LastWarehouseFailure = $"chest={candidate.Position};stand={candidateStandTile};path={warehousePathFailure}";
                        // Success returns PendingProbe rather than moving on. The next call finds
                        // the stand in ReachableWarehouseStands and starts the shelf stage, which
                        // keeps each call to one path probe.
                        if (warehousePathResult == RestockPathProbeResult.Reachable)
                        {
                            standTile = candidateStandTile;
                            cursor.ReachableWarehouseStands[warehouseKey] = candidateStandTile;
                            cursor.ChosenWarehouseStand = candidateStandTile;
                            cursor.SawReachableWarehouseStand = true;
                            restockPlanProbeCursors[employee.Id] = cursor;
                            failureReason = "route-probe-in-progress";
                            lastRestockPlanDiagnostics[employee.Id] = $"pending:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=warehouse-proved;chest={candidate.Position};warehouseStand={candidateStandTile};next=shelf";
                            return RestockPlanProbeResult.PendingProbe;
                        }

                        // A failed probe with more stands left yields, and the next call resumes
                        // at the next stand index.
                        if (cursor.NextWarehouseStandIndex < warehouseStandCandidates.Count)
                        {
                            restockPlanProbeCursors[employee.Id] = cursor;
                            failureReason = "route-probe-in-progress";
                            lastRestockPlanDiagnostics[employee.Id] = $"pending:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=warehouse;nextStand={cursor.NextWarehouseStandIndex + 1}/{warehouseStandCandidates.Count};last={cursor.LastWarehouseFailure}";
                            return RestockPlanProbeResult.PendingProbe;
                        }

                        // The last stand failed, so the chest is marked unreachable for the rest
                        // of this cursor's life. Other candidates from the same chest then skip
                        // straight past it.
                        cursor.UnreachableWarehouses.Add(warehouseKey);
                        AdvanceRestockProbeCandidate(cursor);
                        restockPlanProbeCursors[employee.Id] = cursor;
                        failureReason = "route-probe-in-progress";
                        lastRestockPlanDiagnostics[employee.Id] = $"pending:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=warehouse-candidate-complete;last={cursor.LastWarehouseFailure}";
                        return RestockPlanProbeResult.PendingProbe;
                    }

                    // Reached when no stand passed the tile check, or when the saved index was
                    // already past the list. Neither case spends a path probe, so the loop moves
                    // straight on.
                    if (standTile == Point.Zero)
                    {
                        cursor.UnreachableWarehouses.Add(warehouseKey);
                        AdvanceRestockProbeCandidate(cursor);
                        continue;
                    }
                }

                // The stand is checked again even when cached, because the tile may have become
                // unavailable since it was proved.
                var warehouseTileAvailability = DescribeIndoorEmployeeTileAvailabilityForPhase(
                    employee,
                    npc,
                    store,
                    standTile,
                    "walking_warehouse");
                if (!warehouseTileAvailability.Equals("ok", StringComparison.OrdinalIgnoreCase))
                {
                    // The cache entry is dropped, so the next call searches stands for this chest
                    // again from the cursor's saved stand index.
                    cursor.ReachableWarehouseStands.Remove(warehouseKey);
                    cursor.ChosenWarehouseStand = Point.Zero;
                    cursor.LastWarehouseFailure = $"chest={candidate.Position};stand={standTile};recheck={warehouseTileAvailability}";
                    restockPlanProbeCursors[employee.Id] = cursor;
                    failureReason = "route-probe-in-progress";
                    lastRestockPlanDiagnostics[employee.Id] = "pending:" + failureReason + ";stage=warehouse-recheck;last=" + cursor.LastWarehouseFailure;
                    return RestockPlanProbeResult.PendingProbe;
                }

                // The shelf stand tiles are computed relative to the chosen warehouse stand, since
                // the shelf leg of the walk starts there.
                var standCandidates = GetShelfRestockStandTileCandidates(
                    store,
                    candidate.Shelf,
                    npc,
                    standTile);
                while (cursor.NextShelfStandIndex < standCandidates.Count)
                {
                    var shelfStandTile = standCandidates[cursor.NextShelfStandIndex];
                    var shelfTileStatus = DescribeIndoorEmployeeTileAvailabilityForPhase(
                        employee,
                        npc,
                        store,
                        shelfStandTile,
                        "walking_shelf");
                    cursor.LastShelfFailure = $"shelf={candidate.Shelf.ShelfDefId}@{candidate.Shelf.TileX},{candidate.Shelf.TileY};stand={shelfStandTile};tile={shelfTileStatus}";
                    if (!shelfTileStatus.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    {
                        cursor.NextShelfStandIndex++;
                        continue;
                    }
                    // The warehouse stand also serves the shelf, so no second path is needed and
                    // the plan is applied at once.
                    if (standTile == shelfStandTile)
                    {
                        ApplyRestockPlan(
                            employee,
                            candidate.Shelf,
                            candidate.Position,
                            standTile,
                            shelfStandTile,
                            candidate.Item,
                            candidate.ItemDef,
                            candidate.Priority,
                            compatibleCandidates.Count,
                            routeCandidates.Count,
                            cursor);
                        failureReason = "";
                        return RestockPlanProbeResult.Found;
                    }
                    // Probes from the warehouse stand, not the NPC's tile, because the shelf leg
                    // starts after the pickup.
                    var shelfPathResult = ProbeRestockPath(
                        employee,
                        npc,
                        store,
                        standTile,
                        shelfStandTile,
                        "shelf",
                        out var shelfPathFailure);
                    // As with the warehouse stage, the index is left unchanged so the same shelf
                    // stand is retried when budget allows.
                    if (shelfPathResult == RestockPathProbeResult.BudgetDeferred)
                    {
                        restockPlanProbeCursors[employee.Id] = cursor;
                        failureReason = "route-budget-deferred";
                        lastRestockPlanDiagnostics[employee.Id] = $"deferred:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=shelf;stand={cursor.NextShelfStandIndex + 1}/{standCandidates.Count};from={standTile};routeWork={employeeRouteWorkPathBuildsThisTick}/{3};routeWorkMs={GetEmployeeRoutePathBuildElapsedMilliseconds()}";
                        return RestockPlanProbeResult.PendingBudget;
                    }

                    cursor.NextShelfStandIndex++;
                    cursor.LastShelfFailure = $"shelf={candidate.Shelf.ShelfDefId}@{candidate.Shelf.TileX},{candidate.Shelf.TileY};from={standTile};stand={shelfStandTile};path={shelfPathFailure}";
                    // Both legs are now proved. The plan is applied with the current cursor and
                    // the pair counts, and the result is returned in this same call.
                    if (shelfPathResult == RestockPathProbeResult.Reachable)
                    {
                        cursor.SawReachableShelfStand = true;
                        ApplyRestockPlan(
                            employee,
                            candidate.Shelf,
                            candidate.Position,
                            standTile,
                            shelfStandTile,
                            candidate.Item,
                            candidate.ItemDef,
                            candidate.Priority,
                            compatibleCandidates.Count,
                            routeCandidates.Count,
                            cursor);
                        failureReason = "";
                        return RestockPlanProbeResult.Found;
                    }

                    // More shelf stands remain, so the call yields and resumes at the next shelf
                    // stand on the next call.
                    if (cursor.NextShelfStandIndex < standCandidates.Count)
                    {
                        restockPlanProbeCursors[employee.Id] = cursor;
                        failureReason = "route-probe-in-progress";
                        lastRestockPlanDiagnostics[employee.Id] = $"pending:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=shelf;nextStand={cursor.NextShelfStandIndex + 1}/{standCandidates.Count};last={cursor.LastShelfFailure}";
                        return RestockPlanProbeResult.PendingProbe;
                    }

                    // Every shelf stand failed for this candidate. The warehouse stand stays
                    // cached, so another shelf paired with the same chest can reuse it.
                    AdvanceRestockProbeCandidate(cursor);
                    restockPlanProbeCursors[employee.Id] = cursor;
                    failureReason = "route-probe-in-progress";
                    lastRestockPlanDiagnostics[employee.Id] = $"pending:{failureReason};candidate={cursor.NextCandidateIndex + 1}/{routeCandidates.Count};stage=shelf-candidate-complete;last={cursor.LastShelfFailure}";
                    return RestockPlanProbeResult.PendingProbe;
                }

                // Reached when no shelf stand passed the tile check or the saved index was already
                // exhausted. The loop moves to the next candidate without yielding.
                AdvanceRestockProbeCandidate(cursor);
            }

            // All candidates are exhausted, so the cursor is discarded and the next call rebuilds
            // the plan from scratch.
            restockPlanProbeCursors.Remove(employee.Id);
            var sawReachableWarehouseStand = cursor.SawReachableWarehouseStand;
            var sawReachableShelfStand = cursor.SawReachableShelfStand;
            // Picks the earliest stage that failed. For example, if chests exist but every one is
            // locked, the result is "all-warehouse-chests-locked", even though the later flags are
            // also false. "no-routeable-plan" is left only when both stand kinds were reached at
            // some point but never formed a complete pair.
            failureReason = warehouseAreas.Count == 0 ? "no-warehouse-area"
                : !warehouseChestExists ? "no-warehouse-chest"
                : warehouseChestCount > 0 && lockedWarehouseChestCount == warehouseChestCount ? "all-warehouse-chests-locked"
                : !stockableWarehouseItemExists ? "no-stockable-items-in-warehouse"
                : !matchesActiveShopType ? "no-active-shop-type-for-warehouse-items"
                : !shelfAcceptsStockableWarehouseItem ? "no-compatible-warehouse-item-for-shelf"
                : !sawReachableWarehouseStand ? "no-reachable-warehouse-tile"
                : !sawReachableShelfStand ? "no-reachable-shelf-stand"
                : "no-routeable-plan";
            // Records every count plus the last warehouse and shelf failures from the cursor, so
            // an Unavailable result can be traced to the exact stage and tile that failed.
            lastRestockPlanDiagnostics[employee.Id] =
                $"failed:{failureReason};shelves={shelves.Count};warehouseAreas={warehouseAreas.Count};chests={warehouseChestCount};lockedChests={lockedWarehouseChestCount};stockItems={stockableWarehouseItemCount};compatiblePairs={compatibleCandidates.Count};routePairs={routeCandidates.Count};reachableWarehouse={sawReachableWarehouseStand};reachableShelf={sawReachableShelfStand};lastWarehouse={cursor.LastWarehouseFailure};lastShelf={cursor.LastShelfFailure}";
            return RestockPlanProbeResult.Unavailable;
        }

        /// <summary>
        /// Moves to the next candidate and resets the stand indices and the chosen stand. The
        /// reachable-stand cache, the unreachable set and the Saw flags are kept, because they stay
        /// valid for later candidates under the same signature.
        /// </summary>
        private void AdvanceRestockProbeCandidate(RestockPlanProbeCursor cursor)
        {
            cursor.NextCandidateIndex++;
            cursor.NextWarehouseStandIndex = 0;
            cursor.NextShelfStandIndex = 0;
            cursor.ChosenWarehouseStand = Point.Zero;
        }
    }
}
