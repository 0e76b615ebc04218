/*
 * Moves store employees between work spots and break routines. Restockers clearing a doorway try
 * tiles on square rings that grow outward from a door anchor. Cashiers take the first usable tile
 * beside a register, or are sent to another open store that has one. When no station is free, the
 * employee wanders or goes idle, and lunch, rest-area breaks and shift end take over at set times
 * of day. The methods share `lastEmployeeRoutePathBuildDeferred` and per-employee dictionaries of
 * retry ticks, prepared routes, cached work tiles and diagnostics, so the cashier search expects
 * that flag to be cleared first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Pathfinding;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Tries to start a walk to the cursor's current `RouteTarget`, which this method never
        /// picks itself. It ends in one of three ways: it sets `RetryTick` to try the same tile
        /// later, it drops the tile and moves the cursor to the next ring tile, or it gives the NPC
        /// a controller and puts the employee in the `walking_work` phase.
        /// </summary>
        private void TryStartRestockerDoorwayDispersalRoute(
            EmployeeState employee,
            NPC npc,
            GameLocation store,
            RestockerDoorwayDispersalCursor cursor)
        {
            Point target = cursor.RouteTarget;
            int tick = services.WorldSimulationClock.Tick;
            // `Point.Zero` means no target is set. An existing controller means the NPC is already
            // walking, and this method does not replace that route.
            if (target == Point.Zero || npc.controller is not null)
            {
                return;
            }

            string tileAvailability = DescribeIndoorEmployeeTileAvailability(
                employee,
                npc,
                store,
                target);
            // Any answer other than "ok" counts as a short-lived block. The tile is kept and
            // retried after the standard delay rather than skipped.
            if (!tileAvailability.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                cursor.RetryTick = tick + RestockerDoorwayDispersalRetryTicks;
                return;
            }

            StaticRouteReachability reachability = services.RuntimeRoutes.ProbeStaticReachability(
                npc,
                store,
                npc.TilePoint,
                target);
            // Deferred means the probe could not decide this tick. The shared flag is set and the
            // same tile is tried again on the next tick.
            if (reachability == StaticRouteReachability.Deferred)
            {
                lastEmployeeRoutePathBuildDeferred = true;
                cursor.RetryTick = tick + 1;
                return;
            }
            // An unreachable tile is dropped for good. The cursor then moves to the next tile on
            // the ring, or to the next ring.
            if (reachability == StaticRouteReachability.Unreachable)
            {
                cursor.RouteTarget = Point.Zero;
                AdvanceRestockerDoorwayDispersalCandidate(cursor);
                return;
            }

            // Character-bounds reachability is turned off here, unlike the cashier route, so the
            // end tile must pass the builder's normal path checks.
            if (!TryCreateBudgetedEmployeeController(
                    employee,
                    npc,
                    store,
                    target,
                    finalFacingDirection: 2,
                    out PathFindController? pathController,
                    out string reason,
                    tracePrefix: "restocker-doorway-dispersal",
                    stopOnBlocked: true,
                    allowCharacterBoundsReachability: false))
            {
                // A builder failure starting with "static-unreachable" is handled like an
                // Unreachable probe. Any other failure keeps the tile for a retry.
                if (reason.StartsWith("static-unreachable", StringComparison.OrdinalIgnoreCase))
                {
                    cursor.RouteTarget = Point.Zero;
                    AdvanceRestockerDoorwayDispersalCandidate(cursor);
                    return;
                }
                // A deferred path build retries on the next tick. Other failures wait the standard
                // dispersal delay.
                cursor.RetryTick = tick + (lastEmployeeRoutePathBuildDeferred ? 1 : RestockerDoorwayDispersalRetryTicks);
                return;
            }

            Stack<Point>? path = pathController?.pathToEndPoint;
            // A controller with no steps, or with a path that the indoor check rejects, is not
            // installed. The same tile is tried again later.
            if (path is null || path.Count <= 0 || !IsIndoorPathAvailable(npc, store, pathController!.pathToEndPoint, out _))
            {
                cursor.RetryTick = tick + RestockerDoorwayDispersalRetryTicks;
                return;
            }

            // Target, phase and controller are set together, and only then is the NPC configured
            // and the reservation cache dropped, so reservations are rebuilt against the new
            // route.
            employee.TargetTile = target;
            employee.Phase = "walking_work";
            npc.controller = pathController;
            services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
            services.RuntimeRoutes.InvalidateReservations();
            LogEmployeeRouteTrace(
                "restocker-doorway-dispersal-start",
                employee,
                npc,
                store,
                target,
                $"path={pathController!.pathToEndPoint.Count}");
        }

        /// <summary>
        /// Turns the cursor's `(Radius, PerimeterIndex)` into one tile on the square ring at that
        /// Chebyshev radius around `DoorAnchor`. The top edge runs left to right with both corners
        /// (2r+1 tiles). The right edge runs downward without its top corner (2r tiles). The bottom
        /// edge runs right to left without its right corner (2r), and the left edge runs upward for
        /// the last 2r-1 tiles, for 8r in all. Example with anchor (10,10) and r=2: index 0 gives
        /// (8,8), 4 gives (12,8), 8 gives (12,12), 9 gives (11,12), and 15 gives (8,9).
        /// </summary>
        private static bool TryGetRestockerDoorwayDispersalCandidate(
            GameLocation store,
            RestockerDoorwayDispersalCursor cursor,
            out Point candidate)
        {
            candidate = Point.Zero;
            // Without map layers the size of the map is unknown, so no candidate is produced.
            if (store.map?.Layers is null || store.map.Layers.Count == 0)
            {
                return false;
            }

            int width = store.map.Layers[0].LayerWidth;
            int height = store.map.Layers[0].LayerHeight;
            // `maxRadius` is the anchor's greatest distance to any map edge. Beyond it every tile
            // on the ring lies off the map, which ends the search. Example: on a 20×15 map with
            // anchor (3,4), maxRadius = max(3, 16, 4, 10) = 16.
            int maxRadius = Math.Max(
                Math.Max(
                    cursor.DoorAnchor.X,
                    Math.Max(0, width - 1 - cursor.DoorAnchor.X)),
                Math.Max(
                    cursor.DoorAnchor.Y,
                    Math.Max(0, height - 1 - cursor.DoorAnchor.Y)));
            if (cursor.Radius > maxRadius)
            {
                return false;
            }

            // Radius 0 and 1 both map to the radius-2 ring, so the search never offers tiles
            // directly next to the anchor. Candidates may still fall off the map near an edge;
            // they are not checked here.
            int radius = Math.Max(2, cursor.Radius);
            int index = cursor.PerimeterIndex;
            int sideLength = radius * 2;
            if (index < sideLength + 1)
            {
                candidate = new Point(
                    cursor.DoorAnchor.X - radius + index,
                    cursor.DoorAnchor.Y - radius);
                return true;
            }
            index -= sideLength + 1;
            if (index < sideLength)
            {
                candidate = new Point(
                    cursor.DoorAnchor.X + radius,
                    cursor.DoorAnchor.Y - radius + 1 + index);
                return true;
            }
            index -= sideLength;
            if (index < sideLength)
            {
                candidate = new Point(
                    cursor.DoorAnchor.X + radius - 1 - index,
                    cursor.DoorAnchor.Y + radius);
                return true;
            }
            index -= sideLength;
            // This last branch has no upper bound. It relies on `PerimeterIndex` staying below
            // 8×radius, which the advance method keeps once `Radius` is 2 or more.
            candidate = new Point(
                cursor.DoorAnchor.X - radius,
                cursor.DoorAnchor.Y + radius - 1 - index);
            return true;
        }

        /// <summary>
        /// Moves to the next tile on the ring. After the 8×Radius tiles of a ring, it starts the
        /// next larger ring at index 0 and clears the target. Example: at Radius 2, index 15 goes
        /// to 16, which wraps to Radius 3, index 0.
        /// </summary>
        private static void AdvanceRestockerDoorwayDispersalCandidate(RestockerDoorwayDispersalCursor cursor)
        {
            cursor.PerimeterIndex++;
            if (cursor.PerimeterIndex < cursor.Radius * 8)
            {
                return;
            }
            cursor.Radius++;
            cursor.PerimeterIndex = 0;
            cursor.RouteTarget = Point.Zero;
        }

        /// <summary>
        /// Returns true only when the employee is already standing on its cashier target, or when
        /// `MoveEmployeeTo` accepts a new route there. An active route, a deferred search, a
        /// missing store or no usable station all give false.
        /// </summary>
        private bool TryMoveToCashierStation(EmployeeState employee, NPC npc)
        {
            // A route already being followed is never interrupted by a new station search.
            if (IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                return false;
            }

            // The flag is cleared before the search because `FindCashierStationTile` stops
            // scanning registers once a path build is deferred.
            lastEmployeeRoutePathBuildDeferred = false;
            // Already standing on the stand tile it was sent to: the employee only turns to face
            // the register, and no route is built.
            if (npc.currentLocation is not null
                && employee.TargetTile == npc.TilePoint
                && IsCashierStandTile(npc.currentLocation, npc.TilePoint))
            {
                ForceEmployeeFacing(npc, GetCashierStationFacing(npc.currentLocation, npc.TilePoint));
                return true;
            }

            if (employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                && employee.TargetTile != Point.Zero
                && npc.currentLocation is { } currentLocation
                && IsCashierStandTile(currentLocation, employee.TargetTile)
                && IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                return false;
            }

            if (ShouldDeferEmployeeRouteSearch(employee, "walking_work"))
            {
                return false;
            }

            GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store is null)
            {
                return false;
            }

            // Reachability is required only while the NPC is inside this store. When no station is
            // found, the cashier may be moved to another open store. The search continues there
            // only if the NPC is already in that location; otherwise the call gives up for now.
            Point target = GetCashierStationTile(employee, store, npc, out int facing);
            if (target == Point.Zero && TryReassignCashierToOpenStoreWithStation(employee, npc, store, out GameLocation? fallbackStore))
            {
                store = fallbackStore!;
                if (!ReferenceEquals(npc.currentLocation, store))
                {
                    return false;
                }
                target = GetCashierStationTile(employee, store, npc, out facing);
                if (target == Point.Zero)
                {
                    return false;
                }
            }

            return target != Point.Zero
                && MoveEmployeeTo(employee, npc, store, target, facing, "walking_work");
        }

        private void WaitForCashierStationRetry(EmployeeState employee, NPC npc, string source)
        {
            string routeKey = GetEmployeeRouteKey(employee, "walking_work");
            // A new retry tick is written only when none is pending or the pending one has passed,
            // so repeated calls do not keep pushing the retry later. Example: a call at tick 100
            // sets 100+jitter, and a call at tick 105 leaves that value unchanged.
            if (!nextRouteRetryTicks.TryGetValue(routeKey, out int retryTick)
                || retryTick <= services.WorldSimulationClock.Tick)
            {
                nextRouteRetryTicks[routeKey] = services.WorldSimulationClock.Tick + EmployeeRoutineJitterTicks;
            }

            // A wanderer that has reached its tile clears the target and rests. `Random.Next`
            // excludes its upper bound, so the +1 makes the maximum rest reachable.
            if (employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                && npc.controller is null
                && employee.TargetTile != Point.Zero
                && npc.TilePoint == employee.TargetTile)
            {
                employee.TargetTile = Point.Zero;
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(EmployeeWanderRestMinTicks, EmployeeWanderRestMaxTicks + 1);
            }

            bool walkingWander = npc.controller is not null
                && employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                && employee.TargetTile != Point.Zero;
            // The full-store fallback runs at once after an entry route or near the store door.
            // Otherwise it waits until `NextRoutineTick`, and never while a wander walk is still
            // running.
            bool shouldRunFallback = source.Equals("entry-route", StringComparison.OrdinalIgnoreCase)
                || IsEmployeeNearStoreDoor(employee, npc);
            if (!walkingWander && (shouldRunFallback || services.WorldSimulationClock.Tick >= employee.NextRoutineTick))
            {
                walkingWander = TryRunFullStoreFallbackRoutine(employee, npc);
            }

            // With no wander under way, the employee is reset to idle and stopped in place,
            // keeping its current frame.
            if (!walkingWander)
            {
                employee.Phase = "idle";
                employee.TargetTile = Point.Zero;
                employee.StatusTextKey = "employee.dialogue.normal";
                npc.stopWithoutChangingFrame();
            }
            // The retry entry read here always exists: it was either written above or was already
            // pending in the future.
            LogEmployeeRouteTrace(
                "cashier-station-unavailable",
                employee,
                npc,
                npc.currentLocation,
                npc.TilePoint,
                $"source={source};fallback={(walkingWander ? "wandering" : "idle")};retry={nextRouteRetryTicks[routeKey]}");
        }

        /// <summary>
        /// Unlike the station-retry wait, this always overwrites the retry tick, so the route is
        /// searched again on the very next tick.
        /// </summary>
        private void ScheduleEmployeeRouteRetryNextTick(EmployeeState employee, NPC npc, string phase)
        {
            int retryTick = services.WorldSimulationClock.Tick + 1;
            nextRouteRetryTicks[GetEmployeeRouteKey(employee, phase)] = retryTick;
            LogEmployeeRouteTrace(
                "employee-route-budget-deferred",
                employee,
                npc,
                npc.currentLocation,
                npc.TilePoint,
                $"phase={phase};retry={retryTick}");
        }

        /// <summary>
        /// Cashiers and pet managers get a register station. Other roles keep their current walking
        /// target while it is still routable. Otherwise they use a tile cached for this employee
        /// and store, or else a new random walkable tile, which is then cached. Point.Zero comes
        /// back when nothing is found, and the cache is left alone in that case.
        /// </summary>
        private Point GetDefaultWorkTile(EmployeeState employee, GameLocation store, NPC npc, out int facing)
        {
            facing = 2;
            if (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase)
                || employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            {
                return GetCashierStationTile(employee, store, npc, out facing);
            }

            if (employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                && employee.TargetTile != Point.Zero
                && CanRouteEmployeeTo(employee, npc, store, employee.TargetTile, npc.FacingDirection, null))
            {
                return employee.TargetTile;
            }

            // The key joins employee id and location name, so one employee keeps a separate tile
            // in each store.
            string stableTileKey = employee.Id + ":" + store.NameOrUniqueName;
            if (stableIndoorWorkTiles.TryGetValue(stableTileKey, out Point stableTile)
                && stableTile != Point.Zero
                && CanRouteEmployeeTo(employee, npc, store, stableTile, npc.FacingDirection, null))
            {
                return stableTile;
            }

            stableTile = FindRandomWalkableTile(store, npc, employee, false, false);
            if (stableTile != Point.Zero)
            {
                stableIndoorWorkTiles[stableTileKey] = stableTile;
                LogEmployeeRouteTrace("work-target-selected", employee, npc, store, stableTile, "stable-indoor-work");
            }
            return stableTile;
        }

        /// <summary>
        /// Reachability is required only for an NPC already inside `store`. Anyone else is judged
        /// on tile checks alone, because no path can be built from another location.
        /// </summary>
        private Point GetCashierStationTile(EmployeeState employee, GameLocation store, Character character, out int facing)
        {
            return FindCashierStationTile(
                employee,
                store,
                character,
                requireReachable: character is NPC npc && ReferenceEquals(npc.currentLocation, store),
                out facing);
        }

        /// <summary>
        /// Scans registers in list order and takes the first candidate that passes the tile checks,
        /// is not claimed by another cashier, and (when required) has a prepared route. The result
        /// is written to `lastCashierStationDiagnostics` either way, and the route preparation step
        /// also fills `preparedRandomWalkRoutes`.
        /// </summary>
        private Point FindCashierStationTile(
            EmployeeState employee,
            GameLocation store,
            Character character,
            bool requireReachable,
            out int facing)
        {
            facing = 2;
            IReadOnlyList<ShelfState> registers = services.Store.GetRegistersForLocation(store.NameOrUniqueName);
            if (registers.Count == 0)
            {
                // No register in the store: Point.Zero, with facing left at the default of 2.
                lastCashierStationDiagnostics[employee.Id] = "failed:no-register";
                return Point.Zero;
            }

            List<string> diagnostics = new();
            foreach (ShelfState register in registers)
            {
                // A deferred path build ends the scan. The method then returns Point.Zero so the
                // caller can retry on a later tick.
                if (lastEmployeeRoutePathBuildDeferred)
                {
                    break;
                }

                Rectangle footprint = services.Store.GetShelfFootprintTiles(register);
                Point customerTile = services.Store.GetRegisterQueueTile(register, 0);
                int customerFacing = services.Store.GetCustomerFacingForRegister(register);
                var (target, candidateFacing, candidateKind) = GetCashierStationCandidate(register, footprint);
                string availability = DescribeCashierStationTileAvailability(
                    employee,
                    character,
                    store,
                    target,
                    register);
                bool occupied = IsCashierWorkTileOccupiedByOtherEmployee(employee, store, target);
                string preparationNote = "not-run";
                // Short-circuiting means a path is built only for candidates that already passed
                // the tile and occupancy checks, so path-building budget is spent on those alone.
                bool reachable = character is NPC npc
                    && requireReachable
                    && availability.Equals("ok", StringComparison.OrdinalIgnoreCase)
                    && !occupied
                    && TryPrepareCashierStationRoute(employee, npc, store, target, candidateFacing, out preparationNote);
                // The diagnostic shows the preparation note when it ran. It shows "not-run" when
                // reachability was required but an earlier check failed, and "not-required"
                // otherwise.
                string pathState = character is NPC
                    && requireReachable
                    && availability.Equals("ok", StringComparison.OrdinalIgnoreCase)
                    && !occupied
                    ? preparationNote
                    : requireReachable ? "not-run" : "not-required";
                diagnostics.Add(
                    $"register={register.TileX},{register.TileY}/facing={register.FacingDirection}/customerTile={customerTile}/customerFacing={customerFacing}/footprint={footprint}/kind={candidateKind}/station={target}/employeeFacing={candidateFacing}/tile={availability}/occupied={occupied}/path={pathState}");
                // Checked again because route preparation for this register runs the budgeted path
                // builder, which can defer mid-scan.
                if (lastEmployeeRoutePathBuildDeferred)
                {
                    break;
                }
                bool canUseCandidate = !requireReachable || reachable;
                if (!availability.Equals("ok", StringComparison.OrdinalIgnoreCase) || occupied || !canUseCandidate)
                {
                    continue;
                }

                facing = candidateFacing;
                // `diagnostics[^1]` is the entry just added for this register.
                string selectedDiagnostic = "selected:" + diagnostics[^1];
                lastCashierStationDiagnostics[employee.Id] = selectedDiagnostic;
                LogEmployeeRouteTrace("cashier-station-selected", employee, character, store, target, selectedDiagnostic);
                return target;
            }

            // On failure the diagnostic keeps every candidate's description, joined by ';', so
            // each register's reason for rejection can be seen.
            string failedDiagnostic = $"failed:registers={registers.Count};candidates=[{string.Join(";", diagnostics)}]";
            lastCashierStationDiagnostics[employee.Id] = failedDiagnostic;
            LogEmployeeRouteTrace("cashier-station-blocked", employee, character, store, character.TilePoint, failedDiagnostic);
            return Point.Zero;
        }

        /// <summary>
        /// Succeeds without pathfinding when the NPC already stands on the target. Otherwise it
        /// needs a budgeted controller with a non-empty path that the indoor check accepts. That
        /// controller is then stored under the employee id, along with the start and target tiles.
        /// `pathState` always holds either a success note or the reason for failure.
        /// </summary>
        private bool TryPrepareCashierStationRoute(
            EmployeeState employee,
            NPC npc,
            GameLocation store,
            Point target,
            int facing,
            out string pathState)
        {
            if (IsAtTile(npc, target))
            {
                pathState = "ok count=1 current-tile";
                return true;
            }

            // This value only changes the success text. The builder below is always called with
            // character-bounds reachability enabled.
            bool allowCharacterBoundsReachability = !services.Store.IsNpcPathTileWalkable(store, target, npc)
                && services.RuntimeRoutes.IsCharacterBoundsWalkableAtTile(store, target, npc);
            if (!TryCreateBudgetedEmployeeController(
                    employee,
                    npc,
                    store,
                    target,
                    facing,
                    out PathFindController? pathController,
                    out string reason,
                    tracePrefix: "cashier-station",
                    stopOnBlocked: true,
                    allowCharacterBoundsReachability: true)
                || pathController?.pathToEndPoint is not { Count: > 0 } path)
            {
                // Covers both a failed build and a built controller without steps; the builder's
                // reason is passed through.
                pathState = reason;
                return false;
            }

            if (!IsIndoorPathAvailable(npc, store, path, out string pathInfo))
            {
                pathState = "path-blocked " + pathInfo;
                return false;
            }

            preparedRandomWalkRoutes[employee.Id] = new PreparedEmployeeRoute(
                store.NameOrUniqueName,
                npc.TilePoint,
                target,
                pathController!);
            pathState = allowCharacterBoundsReachability
                ? $"ok character-bounds-endpoint count={path.Count}"
                : $"ok count={path.Count}";
            return true;
        }

        /// <summary>
        /// Counts the tile as taken when another cashier-like employee, active today at the same
        /// store, either targets it while walking to work or cashiering, or is standing on it. Ids
        /// and store names are compared without case.
        /// </summary>
        private bool IsCashierWorkTileOccupiedByOtherEmployee(EmployeeState employee, GameLocation store, Point target)
        {
            int today = Game1.Date.TotalDays;
            foreach (EmployeeState other in GetRuntimeActiveEmployees(today))
            {
                if (other.Id.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                    || !IsActiveEmployeeOnDay(other, today)
                    || !other.WorkLocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || !IsCashierLikeRole(other))
                {
                    continue;
                }

                if (other.TargetTile == target
                    && (other.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                        || other.Phase.Equals("cashiering", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                if (runtimeEmployees.TryGetValue(other.Id, out NPC? otherNpc)
                    && ReferenceEquals(otherNpc.currentLocation, store)
                    && otherNpc.TilePoint == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only cashier-like roles are moved. Open stores other than the current one are tried in
        /// candidate order, and the first with any station that passes the tile checks gets the
        /// employee. Reachability is not required there because the NPC is elsewhere. On failure
        /// `store` stays the current store.
        /// </summary>
        private bool TryReassignCashierToOpenStoreWithStation(
            EmployeeState employee,
            NPC npc,
            GameLocation currentStore,
            out GameLocation? store)
        {
            store = currentStore;
            if (!IsCashierLikeRole(employee))
            {
                return false;
            }

            foreach (string locationName in GetEmployeeStoreCandidates(requireOpen: true)
                .Where(locationName => !locationName.Equals(currentStore.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)))
            {
                GameLocation? candidate = Game1.getLocationFromName(locationName);
                if (candidate is null)
                {
                    continue;
                }

                Point target = FindCashierStationTile(employee, candidate, npc, requireReachable: false, out _);
                if (target == Point.Zero)
                {
                    continue;
                }

                AssignEmployeeToStore(employee, candidate, true);
                // Only the first eight characters of the id are logged; `Math.Min` covers ids
                // shorter than eight.
                services.Monitor.Log(
                    $"COS employee cashier reassigned to open store: id={employee.Id.Substring(0, Math.Min(8, employee.Id.Length))}, name={employee.DisplayName}, from={currentStore.NameOrUniqueName}, to={candidate.NameOrUniqueName}, station={target}",
                    StardewModdingAPI.LogLevel.Info);
                store = candidate;
                return true;
            }

            LogEmployeeRouteTrace("cashier-no-open-station", employee, npc, currentStore, npc.TilePoint, $"openStores={services.Save.Current.OpenStores.Count}");
            return false;
        }

        /// <summary>
        /// A shorter availability check with no queue, customer or reservation tests. Unlike the
        /// station check, standing on the target answers "ok" before walkability is tested.
        /// </summary>
        private string DescribeCashierWorkTileAvailability(NPC npc, GameLocation store, Point target)
        {
            if (target == Point.Zero)
            {
                return "target-zero";
            }
            if (!store.isTileOnMap(target.ToVector2()))
            {
                return "off-map";
            }
            if (!store.IsOutdoors && !HasIndoorFloorTile(store, target))
            {
                return "no-indoor-floor";
            }
            if (IsAtTile(npc, target))
            {
                return "ok";
            }
            return services.Store.IsNpcPathTileWalkable(store, target, npc)
                || services.RuntimeRoutes.IsCharacterBoundsWalkableAtTile(store, target, npc)
                ? "ok"
                : "tile-blocked collision=" + services.RuntimeRoutes.DescribeTileCollision(store, target, npc);
        }

        /// <summary>
        /// Facing values outside 0–3 are read as 2. A register facing 0 puts the station below its
        /// footprint with the employee facing up (0). Any other facing puts it above, facing down
        /// (2). Example: footprint (5,3,2×1) facing 2 gives (5,2), facing 2.
        /// </summary>
        private static (Point Tile, int FacingDirection, string CandidateKind) GetCashierStationCandidate(
            ShelfState register,
            Rectangle footprint)
        {
            int registerDirection = register.FacingDirection is >= 0 and <= 3
                ? register.FacingDirection
                : 2;
            bool stationBelow = registerDirection == 0;
            Point target = stationBelow
                ? GetFootprintAdjacentTile(footprint, 2)
                : GetFootprintAdjacentTile(footprint, 0);
            return (target, stationBelow ? 0 : 2, stationBelow ? "below-facing-up" : "above-facing-down");
        }

        /// <summary>
        /// Uses the footprint's middle column or row, rounding toward left/top for even sizes.
        /// `Right` and `Bottom` are exclusive, so they already name the first tile outside.
        /// Example: footprint (4,6,3×2) gives center (5,6), so direction 2 → (5,8) and direction 0
        /// → (5,5). `Math.Max` keeps the offset at zero for empty sizes.
        /// </summary>
        private static Point GetFootprintAdjacentTile(Rectangle footprint, int direction)
        {
            int centerX = footprint.Left + Math.Max(0, (footprint.Width - 1) / 2);
            int centerY = footprint.Top + Math.Max(0, (footprint.Height - 1) / 2);
            return direction switch
            {
                0 => new Point(centerX, footprint.Top - 1),
                1 => new Point(footprint.Right, centerY),
                2 => new Point(centerX, footprint.Bottom),
                3 => new Point(footprint.Left - 1, centerY),
                _ => new Point(centerX, footprint.Bottom)
            };
        }

        /// <summary>
        /// With the default target it returns the first register's station facing. Otherwise it
        /// returns the facing of the register whose station is `target`, or 2 when there is no such
        /// register.
        /// </summary>
        private int GetCashierStationFacing(GameLocation store, Point target = default)
        {
            foreach (ShelfState register in services.Store.GetRegistersForLocation(store.NameOrUniqueName))
            {
                Rectangle footprint = services.Store.GetShelfFootprintTiles(register);
                var (resolvedTile, direction, _) = GetCashierStationCandidate(register, footprint);
                if (target == Point.Zero || resolvedTile == target)
                {
                    return direction;
                }
            }
            return 2;
        }

        /// <summary>
        /// Runs its checks in a fixed order and returns the label of the first one that fails.
        /// Walkability comes before the "already here" test. An NPC standing on the tile then skips
        /// the queue, customer and reservation checks, so its own presence or reservation never
        /// blocks it.
        /// </summary>
        private string DescribeCashierStationTileAvailability(
            EmployeeState employee,
            Character character,
            GameLocation store,
            Point target,
            ShelfState register)
        {
            if (target == Point.Zero)
            {
                return "target-zero";
            }
            if (!store.isTileOnMap(target.ToVector2()))
            {
                return "off-map";
            }
            if (!store.IsOutdoors && !HasIndoorFloorTile(store, target))
            {
                return "no-indoor-floor";
            }
            if (!services.Store.IsNpcPathTileWalkable(store, target, character)
                && !services.RuntimeRoutes.IsCharacterBoundsWalkableAtTile(store, target, character))
            {
                return "tile-blocked collision=" + services.RuntimeRoutes.DescribeTileCollision(store, target, character);
            }
            if (character is NPC me && IsAtTile(me, target))
            {
                return "ok";
            }

            // The first five queue tiles of this register (depths 0–4) can never become its
            // station.
            for (int depth = 0; depth < 5; depth++)
            {
                if (services.Store.GetRegisterQueueTile(register, depth) == target)
                {
                    return $"register-queue-{depth}";
                }
            }
            if (IsTileUsedByActiveCustomer(store.NameOrUniqueName, target))
            {
                return "active-customer";
            }
            // Reservations held by this employee id are excluded, so an employee's own claim never
            // blocks its station.
            if (character is NPC npc
                && services.RuntimeRoutes.IsRuntimeNpcTileReserved(
                    store.NameOrUniqueName,
                    target,
                    npc.Name,
                    exceptCustomerId: null,
                    exceptEmployeeId: employee.Id,
                    ignoreCustomerReservations: false))
            {
                return "runtime-reserved";
            }
            return "ok";
        }

        /// <summary>
        /// Runs only between `LunchBreakStartTime` (inclusive) and `LunchBreakEndTime` (exclusive),
        /// and only while the NPC is inside its work store. Once past those checks it always
        /// returns true, so normal work is held for the whole window.
        /// </summary>
        private bool TryRunLunchBreakRoutine(EmployeeState employee, NPC npc)
        {
            int today = Game1.Date.TotalDays;
            if (Game1.timeOfDay < LunchBreakStartTime || Game1.timeOfDay >= LunchBreakEndTime)
            {
                return false;
            }

            GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store is null || !ReferenceEquals(npc.currentLocation, store))
            {
                return false;
            }
            // A carried restock item must be cancelled before the break. If cancelling fails, the
            // tick is still claimed and the break waits.
            if (!string.IsNullOrWhiteSpace(employee.CarryItemId)
                && !CancelEmployeeRestockPlan(employee, "lunch-break"))
            {
                return true;
            }
            // Lunch is forced once per day. If the meal routine does not start, lunch is marked
            // missed, and the day checks skip it from then on.
            if (employee.LastLunchDay != today && employee.LastLunchMissedDay != today)
            {
                if (TryRunMealRoutine(employee, npc, force: true, forcedPeriod: "lunch"))
                {
                    return true;
                }

                MarkMealMissed(employee, npc, "lunch");
                return true;
            }

            // After lunch the rest area is preferred. Without one, the employee wanders with the
            // break-resting status.
            if (TryRunBreakRestRoutine(employee, npc))
            {
                return true;
            }

            employee.StatusTextKey = "employee.dialogue.break_resting";
            TryRunDefaultWanderWorkRoutine(employee, npc);
            return true;
        }

        /// <summary>
        /// Needs at least one rest area in the staff group and a stand tile inside it. Once there
        /// in the "sleeping" phase, the NPC is held still and does small activities. Otherwise a
        /// walk is started, and this returns true whether or not the move is accepted.
        /// </summary>
        private bool TryRunBreakRestRoutine(EmployeeState employee, NPC npc)
        {
            GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store is null)
            {
                return false;
            }

            IReadOnlyList<StoreAreaState> restAreas = services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId);
            if (restAreas.Count == 0)
            {
                return false;
            }

            if (!TryFindRestAreaStandTile(store, employee, npc, out Point standTile, out int facing))
            {
                return false;
            }

            bool isAtBreakTile = employee.Phase.Equals("sleeping", StringComparison.OrdinalIgnoreCase)
                && npc.controller is null
                && employee.TargetTile == standTile
                && npc.TilePoint == standTile;
            if (isAtBreakTile)
            {
                // Leftover velocity is cleared so the resting NPC does not drift off its tile.
                if (npc.xVelocity != 0)
                {
                    npc.xVelocity = 0;
                }
                if (npc.yVelocity != 0)
                {
                    npc.yVelocity = 0;
                }

                // Facing is corrected only when no sprite or end-of-route animation is playing, so
                // those animations are not cut short.
                if (npc.Sprite?.CurrentAnimation is null
                    && !npc.doingEndOfRouteAnimation.Value
                    && (npc.FacingDirection != facing || npc.facingDirection.Value != facing))
                {
                    ForceEmployeeFacing(npc, facing);
                }

                TryRunBreakActivity(employee, npc, facing);
                return true;
            }

            // Routed with phase "wandering", then set to "sleeping" with the stand tile as target,
            // which the arrival check above looks for.
            if (MoveEmployeeTo(employee, npc, store, standTile, facing, "wandering"))
            {
                employee.Phase = "sleeping";
                employee.TargetTile = standTile;
                employee.StatusTextKey = "employee.dialogue.break_resting";
                // The first activity comes after a random delay from `EmployeeRoutineJitterTicks`
                // up to 180 ticks.
                nextBreakActivityTicks[employee.Id] = services.WorldSimulationClock.Tick + random.Next(
                    EmployeeRoutineJitterTicks,
                    181);
                ShowEmployeeBubble(npc, "employee.bubble.leisure", employee);
            }

            return true;
        }

        /// <summary>
        /// Throttled per employee. The next activity is scheduled 240–480 ticks ahead before the
        /// animation check, so a busy sprite also waits a full interval. A staff chat takes
        /// priority. Otherwise there is a 50% chance of the resting facing, else a random one of
        /// four (which can also be the resting one), and a 35% chance of a sleep emote.
        /// </summary>
        private void TryRunBreakActivity(EmployeeState employee, NPC npc, int restingFacing)
        {
            if (nextBreakActivityTicks.TryGetValue(employee.Id, out int nextBreakActivityTick)
                && services.WorldSimulationClock.Tick < nextBreakActivityTick)
            {
                return;
            }

            nextBreakActivityTicks[employee.Id] = services.WorldSimulationClock.Tick + random.Next(240, 481);
            if (npc.Sprite?.CurrentAnimation is not null || npc.doingEndOfRouteAnimation.Value)
            {
                return;
            }

            if (TryRunRestAreaStaffChatRoutine(employee, npc))
            {
                return;
            }

            int direction = random.NextDouble() < 0.5
                ? restingFacing
                : random.Next(4);
            ForceEmployeeFacing(npc, direction);
            if (random.NextDouble() < 0.35)
            {
                npc.doEmote(SleepEmoteId, true);
            }
        }

        /// <summary>
        /// Fires once per day, from `ShiftEndTime` onward. A carried item is cancelled first,
        /// holding the tick if that fails. If dinner is neither eaten nor missed today, a forced
        /// dinner is tried. The employee stays for it only while dinner is still unrecorded after
        /// the call. Every other path starts the trip home.
        /// </summary>
        private bool TryRunShiftEndRoutine(EmployeeState employee, NPC npc)
        {
            int today = Game1.Date.TotalDays;
            if (Game1.timeOfDay < ShiftEndTime || employee.LastShiftEndDay == today)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(employee.CarryItemId)
                && !CancelEmployeeRestockPlan(employee, "shift-end"))
            {
                return true;
            }

            if (employee.LastDinnerDay != today
                && employee.LastDinnerMissedDay != today
                && TryRunMealRoutine(employee, npc, force: true, forcedPeriod: "dinner"))
            {
                if (employee.LastDinnerDay != today && employee.LastDinnerMissedDay != today)
                {
                    return true;
                }
            }

            StartEmployeeReturnHome(employee, npc);
            return true;
        }
    }
}
