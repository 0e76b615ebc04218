/*
 * Handles where employees eat and rest inside a store. Tables that overlap a staff food area and
 * hold an edible stack count as meal sources, one meal per stack item. The free tiles bordering a
 * table become seat candidates, checked against the shared mealAssignments for the same period and
 * store. Rest placement keeps one rest reservation per employee per day in restAreaAssignments. It
 * prunes stale entries, reuses the employee's own reservation, then tries tiles beside rest-area
 * furniture, then any rest-area tile. Chatting in the rest area shares one bubble throttle
 * (nextStaffChatBubbleTick, lastStaffChatSpeakerId) across all employees.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using CommercializationOfStardewValley.Models;
using GenericModConfigMenu;
using HarmonyLib;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Extensions;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.TerrainFeatures;
using StardewValley.TokenizableStrings;
using StardewValley.Tools;
using System.Linq;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Lists every free seat tile for one meal period, table by table in furniture order.
        /// Within a table, tiles are sorted nearest to the NPC first, then by Y, then X. The list
        /// is not sorted by distance across tables, so the first table enumerated comes first. A
        /// table with one meal left still offers all its free tiles; capacity is checked again
        /// later by IsMealSeatCandidateStillAvailable.
        /// </summary>
        private List<MealSeatCandidate> BuildMealSeatCandidates(GameLocation store, string period, EmployeeState employee, NPC npc)
        {
            // Tiles already targeted by any meal assignment of this period in this store; period
            // and location match case-insensitively.
            var reservedTiles = mealAssignments.Values
                .Where(assignment => assignment.Period.Equals(period, StringComparison.OrdinalIgnoreCase)
                    && assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                .Select(assignment => assignment.TargetTile)
                .ToHashSet();
            var seatCandidates = new List<MealSeatCandidate>();
            foreach (var source in EnumerateStaffTableMealSources(store))
            {
                // The table's top-left tile identifies it here, the same key that
                // TryConsumeAssignedTableMeal later uses to find it.
                source.AssignedCount = mealAssignments.Values.Count(assignment =>
                    assignment.Period.Equals(period, StringComparison.OrdinalIgnoreCase)
                    && assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    && assignment.TableTile == source.TableTile);
                // Example: a table holding a stack of 3 with 3 assignments is skipped; with 2
                // assignments its unreserved border tiles are offered.
                if (source.AssignedCount >= source.AvailableMeals)
                {
                    continue;
                }

                foreach (var seatCandidate in GetFurnitureAdjacentSeatCandidates(source.Furniture)
                    .OrderBy(candidate => Distance(candidate.Tile, npc.TilePoint))
                    .ThenBy(candidate => candidate.Tile.Y)
                    .ThenBy(candidate => candidate.Tile.X))
                {
                    var seatTile = seatCandidate.Tile;
                    if (!reservedTiles.Contains(seatTile))
                    {
                        seatCandidates.Add(new MealSeatCandidate(source.Furniture, source.TableTile, seatTile, seatCandidate.Facing));
                    }
                }
            }

            return seatCandidates;
        }

        /// <summary>
        /// Revalidates a candidate just before use and reports the first failing check. The checks
        /// run in order: the table still exists, is still a table and still touches the food area;
        /// meal capacity; tile reservation; then tile availability for the eating phase. Success
        /// requires that last check to return "ok" (any case).
        /// </summary>
        private bool IsMealSeatCandidateStillAvailable(GameLocation store, string period, EmployeeState employee, NPC npc, MealSeatCandidate candidate, out string reason)
        {
            if (!store.furniture.Contains(candidate.Furniture)
                || !candidate.Furniture.IsTable()
                || !FurnitureIntersectsStaffFoodArea(store, candidate.Furniture))
            {
                reason = "table-missing-or-outside-food-area";
                return false;
            }

            var assignedCount = mealAssignments.Values.Count(assignment =>
                assignment.Period.Equals(period, StringComparison.OrdinalIgnoreCase)
                && assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && assignment.TableTile == candidate.TableTile);
            // Capacity comes from the current stack, so food eaten since the candidate was built
            // lowers it.
            if (assignedCount >= GetTableMealCount(candidate.Furniture))
            {
                reason = "table-meal-capacity";
                return false;
            }

            // Matches any assignment of this period and store targeting the tile, whichever
            // employee holds it.
            var reservedByMeal = mealAssignments.Values.Any(assignment =>
                assignment.Period.Equals(period, StringComparison.OrdinalIgnoreCase)
                && assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && assignment.TargetTile == candidate.TargetTile);
            if (reservedByMeal)
            {
                reason = "reserved-by-meal-assignment";
                return false;
            }

            reason = DescribeIndoorEmployeeTileAvailabilityForPhase(employee, npc, store, candidate.TargetTile, "eating");
            return reason.Equals("ok", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any period other than "lunch" (any case) is treated as dinner; a meal eaten or missed
        /// today both count.
        /// </summary>
        private bool HasCompletedOrMissedMeal(EmployeeState employee, string period)
        {
            var today = Game1.Date.TotalDays;
            return period.Equals("lunch", StringComparison.OrdinalIgnoreCase)
                ? employee.LastLunchDay == today || employee.LastLunchMissedDay == today
                : employee.LastDinnerDay == today || employee.LastDinnerMissedDay == today;
        }

        /// <summary>
        /// Example: day 30, period "lunch", id "e1" gives "30:lunch:e1", so keys change each day.
        /// </summary>
        private string GetMealAssignmentKey(EmployeeState employee, string period)
        {
            return $"{Game1.Date.TotalDays}:{period}:{employee.Id}";
        }

        /// <summary>
        /// Lazy: store furniture is rescanned each time the result is enumerated. A table is
        /// yielded only if it overlaps a staff food area and GetTableMealCount is positive.
        /// </summary>
        private IEnumerable<TableMealSource> EnumerateStaffTableMealSources(GameLocation store)
        {
            foreach (var furniture in store.furniture)
            {
                if (!furniture.IsTable() || !FurnitureIntersectsStaffFoodArea(store, furniture))
                {
                    continue;
                }

                var mealCount = GetTableMealCount(furniture);
                if (mealCount <= 0)
                {
                    continue;
                }

                yield return new TableMealSource(furniture, furniture.TileLocation.ToPoint(), mealCount);
            }
        }

        /// <summary>
        /// Sums raw stack sizes without subtracting assignments; tables holding 2 and 3 food give
        /// 5.
        /// </summary>
        private int CountAssignableTableMeals(GameLocation store)
        {
            return EnumerateStaffTableMealSources(store).Sum(source => source.AvailableMeals);
        }

        /// <summary>
        /// Meal count equals the held object's stack, e.g. a stack of 4 gives 4. Nothing held, an
        /// edibility at or below Object.inedible, or a non-positive stack gives 0.
        /// </summary>
        private int GetTableMealCount(Furniture furniture)
        {
            StardewValley.Object? heldObject = furniture.heldObject.Value;
            if (heldObject == null || heldObject.Edibility <= StardewValley.Object.inedible || heldObject.Stack <= 0)
            {
                return 0;
            }

            return heldObject.Stack;
        }

        /// <summary>
        /// Picks a seat around one table, nearest first, with ties shuffled through random.Next.
        /// The deferred flag is reset first so that it reflects only route attempts made in this
        /// call.
        /// </summary>
        private bool TryFindTableMealSeat(GameLocation store, Furniture table, EmployeeState employee, NPC npc, HashSet<Point> reservedTargets, out Point target, out int facing)
        {
            lastEmployeeRoutePathBuildDeferred = false;
            target = Point.Zero;
            facing = Game1.down;
            foreach (var candidate in GetFurnitureAdjacentSeatCandidates(table)
                .OrderBy(candidate => Distance(candidate.Tile, npc.TilePoint))
                .ThenBy(candidate => random.Next()))
            {
                var tile = candidate.Tile;
                var candidateFacing = candidate.Facing;
                if (reservedTargets.Contains(tile))
                {
                    LogEmployeeRouteTrace("meal-seat-candidate-blocked", employee, npc, store, tile, $"table={table.TileLocation.ToPoint()}, reason=reserved-by-meal-assignment");
                    continue;
                }

                var availability = DescribeIndoorEmployeeTileAvailabilityForPhase(employee, npc, store, tile, "eating");
                // Standing on the tile already counts as reachable. The check below still requires
                // availability to be "ok", so a non-ok tile is rejected even when occupied by this
                // NPC.
                var canReachSeat = IsAtTile(npc, tile)
                    || (availability.Equals("ok", StringComparison.OrdinalIgnoreCase)
                        && TryPrepareRandomWalkRoute(employee, npc, store, tile));
                if (!availability.Equals("ok", StringComparison.OrdinalIgnoreCase) || !canReachSeat)
                {
                    // The label depends only on the deferred flag, so it reads
                    // route-prepare-failed whenever building was not deferred, including when
                    // availability failed and no route was tried.
                    var pathStatus = lastEmployeeRoutePathBuildDeferred ? "route-budget-deferred" : "route-prepare-failed";
                    LogEmployeeRouteTrace("meal-seat-candidate-blocked", employee, npc, store, tile, $"table={table.TileLocation.ToPoint()}, facing={candidateFacing}, phase=Eating, reason={availability}, path={pathStatus}");
                    // A deferred route build ends the whole search instead of falling back to a
                    // farther seat, so the caller can retry the same choice later.
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        return false;
                    }

                    continue;
                }

                target = tile;
                facing = candidateFacing;
                LogEmployeeRouteTrace("meal-seat-selected", employee, npc, store, tile, $"table={table.TileLocation.ToPoint()}, facing={candidateFacing}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Yields the tiles edge-adjacent to the footprint, not the corners, each facing the
        /// furniture: above faces down, below faces up, left faces right, right faces left. Right
        /// and Bottom are exclusive. Example: a 2x1 table at (5,5) yields (5,4), (5,6), (6,4),
        /// (6,6), (4,5) and (7,5).
        /// </summary>
        private IEnumerable<(Point Tile, int Facing)> GetFurnitureAdjacentSeatCandidates(Furniture furniture)
        {
            var footprint = GetFurnitureTileFootprint(furniture);
            // Ensures each tile is yielded at most once even if the loops would produce it twice.
            var yielded = new HashSet<Point>();
            for (var x = footprint.Left; x < footprint.Right; x++)
            {
                var above = new Point(x, footprint.Top - 1);
                var below = new Point(x, footprint.Bottom);
                if (yielded.Add(above))
                {
                    yield return (above, Game1.down);
                }

                if (yielded.Add(below))
                {
                    yield return (below, Game1.up);
                }
            }

            for (var y = footprint.Top; y < footprint.Bottom; y++)
            {
                var left = new Point(footprint.Left - 1, y);
                var right = new Point(footprint.Right, y);
                if (yielded.Add(left))
                {
                    yield return (left, Game1.right);
                }

                if (yielded.Add(right))
                {
                    yield return (right, Game1.left);
                }
            }
        }

        /// <summary>
        /// Finds the assigned table by its top-left tile, still a table and still inside a food
        /// area, and takes its food through TryConsumeFoodStack. Reason stays empty on success.
        /// </summary>
        private bool TryConsumeAssignedTableMeal(GameLocation store, EmployeeMealAssignment assignment, out string reason)
        {
            reason = "";
            var table = store.furniture.FirstOrDefault(furniture =>
                furniture.IsTable()
                && furniture.TileLocation.ToPoint() == assignment.TableTile
                && FurnitureIntersectsStaffFoodArea(store, furniture));
            if (table == null)
            {
                reason = "table-missing";
                return false;
            }

            if (!TryConsumeFoodStack(table.heldObject.Value))
            {
                reason = "no-table-food";
                return false;
            }

            // An emptied stack is removed from the table so that GetTableMealCount no longer sees
            // it.
            if (table.heldObject.Value != null && table.heldObject.Value.Stack <= 0)
            {
                table.heldObject.Value = null;
            }

            return true;
        }

        /// <summary>
        /// With no staff food areas defined this is false, so no table can serve meals.
        /// </summary>
        private bool FurnitureIntersectsStaffFoodArea(GameLocation store, Furniture furniture)
        {
            foreach (var area in services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffFoodAreaGroupId))
            {
                if (FurnitureIntersectsTileArea(furniture, StoreService.GetAreaBounds(area)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inside the lunch break window (start inclusive, end exclusive), rest is handled entirely
        /// by TryRunBreakRestRoutine. Otherwise runs at most once per day through LastSleepDay.
        /// </summary>
        private bool TryRunSleepRoutine(EmployeeState employee, NPC npc, bool force = false)
        {
            if (Game1.timeOfDay >= LunchBreakStartTime && Game1.timeOfDay < LunchBreakEndTime)
            {
                return TryRunBreakRestRoutine(employee, npc);
            }

            var today = Game1.Date.TotalDays;
            if (employee.LastSleepDay == today)
            {
                return false;
            }

            var store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store == null
                || !TryFindRestAreaStandTile(store, employee, npc, out var restTile, out var restFacing))
            {
                // Finding a rest tile makes the method return true even if the move below fails.
                // LastSleepDay is only set after a successful move, so a failed move can be
                // retried.
                return false;
            }

            if (MoveEmployeeTo(employee, npc, store, restTile, restFacing, "sleeping"))
            {
                employee.Phase = "sleeping";
                employee.StatusTextKey = Game1.timeOfDay >= LunchBreakStartTime && Game1.timeOfDay < LunchBreakEndTime
                    ? "employee.dialogue.break_resting"
                    : "employee.dialogue.sleeping";
                employee.LastSleepDay = today;
                // Keeps the employee idle for 600 simulation-clock ticks from now.
                employee.IdleUntilTick = services.WorldSimulationClock.Tick + 600;
                if (Game1.timeOfDay >= LunchBreakStartTime && Game1.timeOfDay < LunchBreakEndTime)
                {
                    ShowEmployeeBubble(npc, "employee.bubble.leisure", employee);
                }
                else
                {
                    npc.doEmote(SleepEmoteId, true);
                    ShowEmployeeBubble(npc, "employee.bubble.sleeping", employee);
                }
            }

            return true;
        }

        /// <summary>
        /// Before searching, clears stale reservations and keeps the employee's own still-valid
        /// one. Each rest area is then scanned over all store furniture by descending rest
        /// priority. Each piece's border tiles are tried nearest first with a Y, X tie-break. The
        /// first unreserved, routable tile is reserved. A deferred route build aborts with false.
        /// </summary>
        private bool TryFindRestAreaStandTile(GameLocation store, EmployeeState employee, NPC npc, out Point tile, out int facing)
        {
            tile = Point.Zero;
            facing = Game1.down;
            CleanupRestAreaAssignments(store);
            if (TryGetRestAreaAssignment(store, employee, npc, out tile, out facing))
            {
                return true;
            }

            var areas = services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId);
            foreach (var area in areas)
            {
                var bounds = StoreService.GetAreaBounds(area);
                // OrderByDescending is stable, so furniture of equal priority keeps store order.
                foreach (var furniture in store.furniture.OrderByDescending(GetFurnitureRestPriority))
                {
                    if (!FurnitureIntersectsTileArea(furniture, bounds))
                    {
                        continue;
                    }

                    foreach (var candidate in GetFurnitureAdjacentSeatCandidates(furniture)
                        .OrderBy(candidate => Distance(candidate.Tile, npc.TilePoint))
                        .ThenBy(candidate => candidate.Tile.Y)
                        .ThenBy(candidate => candidate.Tile.X))
                    {
                        var standTile = candidate.Tile;
                        var candidateFacing = candidate.Facing;
                        if (IsRestAreaStandTileReserved(store, employee, standTile) || !CanRouteEmployeeTo(employee, npc, store, standTile, candidateFacing))
                        {
                            if (lastEmployeeRoutePathBuildDeferred)
                            {
                                return false;
                            }

                            continue;
                        }

                        tile = standTile;
                        facing = candidateFacing;
                        ReserveRestAreaStandTile(employee, store, tile, facing, "rest-furniture-footprint");
                        return true;
                    }
                }
            }

            // If no furniture tile is found, the fallback takes any free rest-area tile. Facing
            // here is the Game1.down default, because TryGetRestAreaAssignment sets down when it
            // fails.
            if (TryFindAreaStandTile(store, StaffRestAreaGroupId, employee, npc, out tile, candidate => !IsRestAreaStandTileReserved(store, employee, candidate)))
            {
                ReserveRestAreaStandTile(employee, store, tile, facing, "rest-area");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The tile counts as taken in three cases, ignoring the employee's own entries. Another
        /// employee may hold today's reservation for it in this store. Another active employee of
        /// this store may target it while wandering, sleeping, idle or chatting. Or another runtime
        /// NPC may stand on it inside a rest area.
        /// </summary>
        private bool IsRestAreaStandTileReserved(GameLocation store, EmployeeState employee, Point candidate)
        {
            var today = Game1.Date.TotalDays;
            foreach (var assignment in restAreaAssignments)
            {
                if (assignment.Key.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                    || assignment.Value.Day != today
                    || !assignment.Value.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || assignment.Value.TargetTile != candidate)
                {
                    continue;
                }

                return true;
            }

            foreach (var other in GetRuntimeActiveEmployees())
            {
                if (other.Id.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                    || !other.WorkLocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (other.TargetTile == candidate
                    && (other.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                        || other.Phase.Equals("sleeping", StringComparison.OrdinalIgnoreCase)
                        || other.Phase.Equals("idle", StringComparison.OrdinalIgnoreCase)
                        || other.Phase.Equals("chatting", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                // ReferenceEquals requires that NPC to be in this exact store instance, not merely
                // a location with the same name.
                if (runtimeEmployees.TryGetValue(other.Id, out var otherNpc)
                    && ReferenceEquals(otherNpc.currentLocation, store)
                    && otherNpc.TilePoint == candidate
                    && IsTileInAnyArea(candidate, services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the employee's own reservation if it still holds. A reservation from another day
        /// or store, or whose tile has left the rest areas, is deleted. One already being walked to
        /// on an active route is kept without a route check.
        /// </summary>
        private bool TryGetRestAreaAssignment(GameLocation store, EmployeeState employee, NPC npc, out Point tile, out int facing)
        {
            tile = Point.Zero;
            facing = Game1.down;
            if (!restAreaAssignments.TryGetValue(employee.Id, out var assignment))
            {
                return false;
            }

            if (assignment.Day != Game1.Date.TotalDays
                || !assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                || !IsTileInAnyArea(assignment.TargetTile, services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId)))
            {
                restAreaAssignments.Remove(employee.Id);
                return false;
            }

            if (employee.TargetTile == assignment.TargetTile && IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                tile = assignment.TargetTile;
                facing = assignment.Facing;
                return true;
            }

            // An unreachable tile is kept while path building is deferred, because reachability is
            // not yet known. It is released only when routing really failed.
            if (!IsAtTile(npc, assignment.TargetTile) && !CanRouteEmployeeTo(employee, npc, store, assignment.TargetTile, assignment.Facing))
            {
                if (lastEmployeeRoutePathBuildDeferred)
                {
                    tile = assignment.TargetTile;
                    facing = assignment.Facing;
                    return true;
                }

                LogEmployeeRouteTrace("rest-assignment-released", employee, npc, store, assignment.TargetTile, "reason=unreachable");
                restAreaAssignments.Remove(employee.Id);
                return false;
            }

            tile = assignment.TargetTile;
            facing = assignment.Facing;
            return true;
        }

        /// <summary>
        /// Overwrites any earlier entry, keeping one reservation per employee. The log call passes
        /// a null NPC.
        /// </summary>
        private void ReserveRestAreaStandTile(EmployeeState employee, GameLocation store, Point tile, int facing, string reason)
        {
            restAreaAssignments[employee.Id] = new EmployeeRestAssignment(Game1.Date.TotalDays, store.NameOrUniqueName, tile, facing);
            LogEmployeeRouteTrace("rest-assigned", employee, null, store, tile, $"facing={facing}, reason={reason}");
        }

        /// <summary>
        /// Also clears the employee's next break activity tick, so leaving rest resets both.
        /// </summary>
        private void ReleaseRestAreaAssignment(EmployeeState employee)
        {
            restAreaAssignments.Remove(employee.Id);
            nextBreakActivityTicks.Remove(employee.Id);
        }

        /// <summary>
        /// Removes entries from other days and entries of employees not currently runtime-active.
        /// Also removes every entry for a different location, plus this store's entries whose tile
        /// no longer lies in a rest area.
        /// </summary>
        private void CleanupRestAreaAssignments(GameLocation store)
        {
            var today = Game1.Date.TotalDays;
            var liveSavedEmployeeIds = GetRuntimeActiveEmployees()
                .Select(employee => employee.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var restAreas = services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId);
            // Iterates a snapshot, because removing from the dictionary while enumerating it
            // directly would throw.
            foreach (var assignment in restAreaAssignments.ToArray())
            {
                if (assignment.Value.Day != today
                    || !liveSavedEmployeeIds.Contains(assignment.Key)
                    || !assignment.Value.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || !IsTileInAnyArea(assignment.Value.TargetTile, restAreas))
                {
                    restAreaAssignments.Remove(assignment.Key);
                }
            }
        }

        /// <summary>
        /// Seating furniture scores 3. A display name containing chair, couch, sofa or bench scores
        /// 2. Anything else scores 1. A bench with seat capacity therefore scores 3.
        /// </summary>
        private int GetFurnitureRestPriority(Furniture furniture)
        {
            if (furniture.GetSeatCapacity() > 0)
            {
                return 3;
            }

            var name = furniture.DisplayName?.ToLowerInvariant() ?? "";
            if (name.Contains("chair", StringComparison.OrdinalIgnoreCase)
                || name.Contains("couch", StringComparison.OrdinalIgnoreCase)
                || name.Contains("sofa", StringComparison.OrdinalIgnoreCase)
                || name.Contains("bench", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Requires this NPC to be idle (no sprite animation, no end-of-route animation) and
        /// standing in a rest area. The partner must be another runtime-prefixed character that is
        /// idle, in a rest area and within distance 4.
        /// </summary>
        private bool TryRunRestAreaStaffChatRoutine(EmployeeState employee, NPC npc)
        {
            var store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store == null
                || npc.Sprite?.CurrentAnimation != null
                || npc.doingEndOfRouteAnimation.Value)
            {
                return false;
            }

            var restAreas = services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId);
            if (restAreas.Count == 0 || !IsTileInAnyArea(npc.TilePoint, restAreas))
            {
                return false;
            }

            var partner = store.characters
                .FirstOrDefault(character => character != npc
                    && character.Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase)
                    && character.Sprite?.CurrentAnimation == null
                    && !character.doingEndOfRouteAnimation.Value
                    && IsTileInAnyArea(character.TilePoint, restAreas)
                    && Distance(character.TilePoint, npc.TilePoint) <= 4);
            if (partner == null)
            {
                return false;
            }

            // The status text and mutual facing are applied even when the bubble is throttled, and
            // the method still returns true.
            employee.StatusTextKey = "employee.dialogue.chatting";
            ForceEmployeeFacing(npc, GetFacingTowardTile(npc.TilePoint, partner.TilePoint, npc.FacingDirection));
            ForceEmployeeFacing(partner, GetFacingTowardTile(partner.TilePoint, npc.TilePoint, partner.FacingDirection));
            if (TryReserveStaffChatBubble(employee, store, restAreas))
            {
                ShowEmployeeBubble(npc, "employee.bubble.leisure", employee);
            }
            return true;
        }

        /// <summary>
        /// A single throttle shared by all employees allows one chat bubble per 240 ticks. Refused
        /// calls leave the tick and the last speaker unchanged.
        /// </summary>
        private bool TryReserveStaffChatBubble(EmployeeState employee, GameLocation store, IReadOnlyList<StoreAreaState> areas)
        {
            if (services.WorldSimulationClock.Tick < nextStaffChatBubbleTick)
            {
                return false;
            }

            // Checks only that some other known employee stands in the given areas, not whether a
            // bubble is showing.
            var partnerShowingBubble = store.characters.Any(character =>
            {
                if (!character.Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var otherEmployee = FindEmployeeByRuntimeName(character.Name);
                return otherEmployee != null
                    && !otherEmployee.Id.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                    && IsTileInAnyArea(character.TilePoint, areas);
            });
            // While another employee is present, the same speaker cannot take two turns in a row,
            // so speakers alternate.
            if (partnerShowingBubble && employee.Id.Equals(lastStaffChatSpeakerId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            lastStaffChatSpeakerId = employee.Id;
            nextStaffChatBubbleTick = services.WorldSimulationClock.Tick + 240;
            return true;
        }
    }
}
