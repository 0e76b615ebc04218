/*
 * Keeps hired NPCs moving along protected outdoor routes while the player cannot see them, and
 * decides when and where to show them again. Instead of leaving a long route to the game's
 * PathFindController, a route is turned into a timed virtual segment. The segment's start, target,
 * start tick and duration are stored on the EmployeeState, and the NPC is halted on a route node.
 * TryAdvanceOffscreenProtectedEmployeePath, TryStartDistantEmployeeRouteCursor and
 * TryStartUnseenEmployeeRouteSegment all start segments through
 * StartOffscreenProtectedEmployeeRoute. Reveals are gated by viewport, map-entry cooldown and a
 * work budget, then placed on a safe route tile, with the rest of the route handed back to a short
 * vanilla controller window or dropped for replanning. Per-route state lives in dictionaries keyed
 * by GetEmployeeRouteKey(employee, phase), so every writer must use the same phase string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Network;
using StardewValley.Pathfinding;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    /// <summary>
    /// Virtual offscreen NPC movement and reveal policy. This keeps large protected outdoor routes
    /// moving at instance/session level, then reveals the NPC near/inside the store without hard snapping.
    /// </summary>
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Copies the previous location, tile and offscreen fields before anything is cleared, so
        /// the warning log can show both where the NPC was and where it ended up after recovery.
        /// </summary>
        private void RecoverInvalidOffscreenEmployeeRoute(EmployeeState employee, NPC npc, string reason)
        {
            int tick = services.WorldSimulationClock.Tick;
            string previousLocationName = (npc as Character)?.currentLocation?.NameOrUniqueName ?? "null";
            Point previousTile = npc.TilePoint;
            string routeLocationName = employee.OffscreenRouteLocationName;
            string routePhase = employee.OffscreenRoutePhase;
            Point projectedTile = employee.OffscreenRouteTargetTile;
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            // The offscreen segment may have been started under a different phase than the current
            // one. Its retry entry is removed under its own key. If both phases match, the key is
            // set again or removed just below.
            if (!string.IsNullOrWhiteSpace(routePhase))
                nextRouteRetryTicks.Remove(GetEmployeeRouteKey(employee, routePhase));
            ClearEmployeeMovementController(npc);
            ClearEmployeePath(employee);
            // Protected outdoor phases wait 60 ticks before another route attempt, so the route is
            // not rebuilt on the same tick that it failed. Other phases get their retry entry
            // removed and may try again at once.
            if (IsProtectedEmployeeOutdoorRoutePhase(employee.Phase))
                nextRouteRetryTicks[routeKey] = tick + 60;
            else
                nextRouteRetryTicks.Remove(routeKey);
            // Registration only happens when a store location resolves. With null, the NPC stays
            // wherever the clearing calls above left it.
            GameLocation storeLocation = ResolveEmployeeStoreLocation(employee);
            if (storeLocation != null)
                EnsureEmployeeRegisteredForPhase(employee, npc, storeLocation);
            services.RuntimeRoutes.InvalidateReservations();
            // The reason is stored on every recovery, even when the log below is throttled.
            activeEmployeePathReasons[routeKey] = $"offscreen-state-recovered reason={reason}";
            string recoveryKey = "employee-offscreen-state-recovered:" + employee.Id + ":" + reason;
            // Throttles the log per employee and reason. A recovery logged at tick 1000 blocks
            // that same pair from logging again until tick 1300.
            if (!nextRouteLogTicks.TryGetValue(recoveryKey, out int nextRecoveryTick) || tick >= nextRecoveryTick)
            {
                nextRouteLogTicks[recoveryKey] = tick + 300;
                // The Math.Min slice keeps ids shorter than eight characters from throwing.
                services.Monitor.Log($"COS employee offscreen route state recovered: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, phase={employee.Phase}, reason={reason}, previousLoc={previousLocationName}@{previousTile}, offscreen={routeLocationName}:{projectedTile}/{routePhase}, recoveredLoc={(npc as Character)?.currentLocation?.NameOrUniqueName ?? "null"}@{npc.TilePoint}, retryTicks={(IsProtectedEmployeeOutdoorRoutePhase(employee.Phase) ? 60 : 0)}", LogLevel.Warn);
            }
        }

        /// <summary>
        /// Returns true when this method owned the NPC's movement this tick, either by advancing an
        /// active segment or by converting a long controller path into one. False tells the caller
        /// to use normal handling.
        /// </summary>
        private bool TryAdvanceOffscreenProtectedEmployeePath(EmployeeState employee, NPC npc, GameLocation location, Point previousTile)
        {
            // A route interrupted by rendering or culling finishes only through its authoritative route
            // state. It must not become visible again with vanilla pathing merely because it was long.
            if (employee.OffscreenRouteActive)
            {
                // A segment is valid only for the location and phase it was started in. After a
                // map change or phase change it is dropped, and false hands control back.
                if (!employee.OffscreenRouteLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || !employee.OffscreenRoutePhase.Equals(employee.Phase, StringComparison.OrdinalIgnoreCase))
                {
                    ClearOffscreenEmployeeRoute(employee);
                    return false;
                }
                // Elapsed ticks are clamped at zero, so a clock value below the start tick counts
                // as no progress rather than a negative one.
                int offscreenTick = Math.Max(0, services.WorldSimulationClock.Tick - employee.OffscreenRouteStartedTick);
                if (offscreenTick < employee.OffscreenRouteDurationTicks)
                {
                    // Long offscreen segments keep the NPC at a route-progress node while the
                    // authoritative segment is still running. The projection is not a path decision; it
                    // simply keeps the representation close to the route cursor until the segment ends.
                    Point projectedTile = GetProjectedOffscreenEmployeeRouteTile(employee);
                    // Point.Zero counts as no projection. Off-map projections also skip
                    // repositioning, but the method still returns true, so the segment keeps
                    // running until its duration ends.
                    if (projectedTile != Point.Zero && location.isTileOnMap(projectedTile.ToVector2()))
                    {
                        npc.xVelocity = 0f;
                        npc.yVelocity = 0f;
                        npc.setTileLocation(projectedTile.ToVector2());
                        ForceEmployeeFacing(npc, GetFacingToward(projectedTile, employee.OffscreenRouteTargetTile, npc.FacingDirection));
                        // When PathNodes is empty the upper bound is Math.Max(0, -1) = 0, so the
                        // index is clamped to 0 instead of throwing.
                        employee.PathNodeIndex = Math.Clamp(GetProjectedOffscreenEmployeeRouteIndex(employee), 0, Math.Max(0, employee.PathNodes.Count - 1));
                        TrackEmployeeRoutePosition(employee, npc);
                        services.RuntimeRoutes.InvalidateReservations();
                    }
                    return true;
                }
                // The duration has run out, so the NPC is placed on the segment target. It then
                // faces the commute source when returning home, and the store's exterior door in
                // any other phase, with 2 as the fallback direction.
                string offscreenRouteKey = GetEmployeeRouteKey(employee, employee.Phase);
                Point offscreenTarget = employee.OffscreenRouteTargetTile;
                ClearEmployeeMovementController(npc);
                npc.setTileLocation(offscreenTarget.ToVector2());
                ForceEmployeeFacing(npc, GetFacingToward(offscreenTarget, employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase) ? employee.CommuteSourceTile : employee.StoreExteriorDoorTile, 2));
                EnsureCharacterRegistered(npc, location);
                TrackEmployeeRoutePosition(employee, npc);
                services.RuntimeRoutes.InvalidateReservations();
                activeEmployeePathReasons[offscreenRouteKey] = $"offscreen-segment-complete target={offscreenTarget} count={employee.OffscreenRoutePathCount} elapsed={offscreenTick}/{employee.OffscreenRouteDurationTicks}";
                services.Monitor.Log($"COS offscreen employee route segment completed: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, from={employee.OffscreenRouteStartTile}, target={offscreenTarget}, elapsedTicks={offscreenTick}, plannedTicks={employee.OffscreenRouteDurationTicks}, pathCount={employee.OffscreenRoutePathCount}", LogLevel.Info);
                // Cleared only after the log, because the message reads OffscreenRouteStartTile
                // and the other segment fields.
                ClearOffscreenEmployeeRoute(employee);
                return true;
            }

            // With no active segment, only controller paths longer than the threshold are taken
            // over. Shorter paths stay with the vanilla controller.
            var stack = npc.controller?.pathToEndPoint;
            if (stack == null || stack.Count <= EmployeeLongOffscreenRouteNodeThreshold)
                return false;

            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            // A recorded target for this route key is required. A missing, zero or off-map target
            // leaves the path alone.
            if (!activeEmployeePathTargets.TryGetValue(routeKey, out Point target) || target == Point.Zero || !location.isTileOnMap(target.ToVector2()))
                return false;

            // The long path from the controller is not replaced wholesale. Movement is suspended at the
            // NPC's real tile and the exact remaining nodes become the protected offscreen route.
            int pathCount = stack.Count;
            // The real tile is placed first so node 0 is where the NPC stands, followed by the
            // stack in pop order. A 40-node stack gives 41 nodes with pathCount 40, which counts
            // steps, not tiles.
            var offscreenRouteNodes = new List<Point>(1) { previousTile };
            offscreenRouteNodes.AddRange(stack);
            StartOffscreenProtectedEmployeeRoute(employee, npc, location, previousTile, target, pathCount, offscreenRouteNodes);
            return true;
        }

        /// <summary>
        /// Returns true when the reveal should wait. The viewport, map-entry cooldown and budget
        /// checks run in that order, and the first one that fails records its reason.
        /// </summary>
        private bool ShouldDeferEmployeeOffscreenRouteReveal(EmployeeState employee, NPC npc, GameLocation location)
        {
            // Runs before the checks below, which read employeeRouteWorkPlayerLocationName and the
            // tick at which that location was entered.
            UpdateEmployeeRouteWorkFrame();
            // Offscreen native loading is monitored globally, but it is not charged to every NPC. An
            // invisible id can reveal only after the player has observed its map for a short interval;
            // this preserves correctness while roughly throttling currentLocation+setTileLocation work.
            if (!IsProjectedOffscreenEmployeeRouteNearViewport(employee))
            {
                RecordDeferredEmployeeRouteReveal(employee, npc, location, "outside-viewport");
                return true;
            }
            // When the player is on another map, the value is set to the full cooldown, so this
            // gate passes. Only a recent entry into this same map defers. For example, entering at
            // tick 500 and checking at 520 gives 20 observed ticks.
            int mapObservedTicks = employeeRouteWorkPlayerLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                ? Math.Max(0, services.WorldSimulationClock.Tick - employeeRouteWorkPlayerLocationEnteredTick)
                : EmployeeRouteWorkMapEntryCooldownTicks;
            if (mapObservedTicks < EmployeeRouteWorkMapEntryCooldownTicks)
            {
                RecordDeferredEmployeeRouteReveal(employee, npc, location, $"map-entry-cooldown {mapObservedTicks}/{EmployeeRouteWorkMapEntryCooldownTicks}");
                return true;
            }
            // The budget is spent only after the cheaper checks pass, so NPCs deferred for
            // viewport or cooldown reasons use no reveal work.
            if (!TrySpendEmployeeRevealWork(employee, npc, location))
            {
                RecordDeferredEmployeeRouteReveal(employee, npc, location, "budget-exhausted");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The reason string is updated every call, but the trace log is written only on ticks that
        /// are multiples of 30.
        /// </summary>
        private void RecordDeferredEmployeeRouteReveal(EmployeeState employee, NPC npc, GameLocation location, string reason)
        {
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            activeEmployeePathReasons[routeKey] = $"routeWork=reveal budget=deferred reason={reason}";
            if (services.WorldSimulationClock.Tick % 30 != 0)
                return;
            Point projected = GetProjectedOffscreenEmployeeRouteTile(employee);
            services.Monitor.Log($"COS employee route reveal deferred: routeWork=reveal, lod=virtual, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, projected={projected}, target={employee.OffscreenRouteTargetTile}, reason={reason}", LogLevel.Trace);
        }

        /// <summary>
        /// Hands a short window of the remaining PathNodes to a vanilla PathFindController, so a
        /// visible NPC walks normally. In the guard, !ignoreViewport &amp;&amp; !near binds tighter
        /// than the ||, so the viewport test is skipped only when ignoreViewport is true. The
        /// player must be on this location and no controller may already exist.
        /// </summary>
        private bool TryStartVisibleEmployeeRouteSlice(EmployeeState employee, NPC npc, GameLocation location, Point requestedTarget, string phase, string reason, bool ignoreViewport = false)
        {
            if (!IsProtectedEmployeeOutdoorRoutePhase(phase)
                || npc.controller != null
                || !location.farmers.Any()
                || !ignoreViewport && !IsEmployeeRouteTileNearViewport(npc.TilePoint)
                || requestedTarget == Point.Zero
                || employee.PathNodes.Count < 2)
                return false;

            // A negative index means the NPC's tile is not on the stored route, so no window can
            // be cut from it.
            int index = GetEmployeeRouteCursorIndexForTile(employee, npc.TilePoint);
            if (index < 0)
                return false;

            // Skips the node the NPC stands on, plus any repeats of it. With nodes [A, B, B, C]
            // and the NPC on B at index 1, sourceIndex moves from 2 to 3 and the window starts at
            // C. Running off the end counts as success with no controller.
            int sourceIndex = employee.PathNodes[index] == npc.TilePoint ? index + 1 : index;
            while (sourceIndex < employee.PathNodes.Count && employee.PathNodes[sourceIndex] == npc.TilePoint)
                sourceIndex++;
            if (sourceIndex >= employee.PathNodes.Count)
                return true;

            int remainingNodes = employee.PathNodes.Count - sourceIndex;
            // The window is capped by both the constant and the nodes left. Near the end of the
            // route, the window is simply the remainder.
            int windowCount = Math.Min(EmployeeVisibleRouteWindowNodeCount, remainingNodes);
            var window = employee.PathNodes.Skip(sourceIndex).Take(windowCount).ToList();
            if (window.Count == 0)
                return false;

            // The current tile and every window tile must pass the safety check. If any fails, no
            // controller is built, and the caller falls back through its own path.
            if (!IsVisibleEmployeeRouteWindowSafe(employee, npc, location, window))
            {
                string blockedKey = GetEmployeeRouteKey(employee, phase);
                activeEmployeePathReasons[blockedKey] = $"visible-window-skipped unsafe-window reason={reason}";
                return false;
            }

            Point windowTarget = window[window.Count - 1];
            // Reversing before building the stack puts window[0] on top, so the controller pops
            // the nearest node first and ends on windowTarget.
            var windowStack = new Stack<Point>(window.AsEnumerable().Reverse());
            ClearEmployeeMovementController(npc);
            ForceEmployeeFacing(npc, GetFacingToward(npc.TilePoint, window[0], npc.FacingDirection));
            // finalFacingDirection takes the facing set just above, which points toward the first
            // window node.
            npc.controller = new PathFindController(windowStack, location, npc, windowTarget)
            {
                nonDestructivePathing = true,
                NPCSchedule = true,
                finalFacingDirection = npc.FacingDirection
            };
            services.RuntimeRoutes.ConfigureRuntimeNpc(npc);

            // Phase is written to the employee below, but this key uses the phase argument, which
            // the guard has already checked as protected.
            string routeKey = GetEmployeeRouteKey(employee, phase);
            employee.PathPlanId = Guid.NewGuid().ToString("N");
            employee.PathSegmentKind = phase + ":visible-window";
            // The index points at the node just behind the window start, the one being left. A
            // sourceIndex of 3 gives 2.
            employee.PathNodeIndex = Math.Max(0, sourceIndex - 1);
            employee.PathBlockedTicks = 0;
            employee.PathReplanCount++;
            // TargetTile keeps the full requested target rather than the window end, so later
            // windows or replans keep aiming at the same destination.
            employee.RouteIntent = $"target={requestedTarget};resolved={windowTarget};driver=vanilla-controller-window;reason={reason};cursor={sourceIndex}/{employee.PathNodes.Count}";
            employee.TargetTile = requestedTarget;
            employee.Phase = phase;
            services.RuntimeRoutes.InvalidateReservations();
            activeEmployeePathTargets[routeKey] = requestedTarget;
            activeEmployeePathLocations[routeKey] = location.NameOrUniqueName;
            activeEmployeePathReasons[routeKey] = $"visible-window target={requestedTarget} window={windowTarget} cursor={sourceIndex}/{employee.PathNodes.Count} count={window.Count} reason={reason}";
            KeepEmployeePathActive(employee, npc);
            services.Monitor.Log($"COS visible employee route window: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, target={requestedTarget}, window={windowTarget}, cursor={sourceIndex}/{employee.PathNodes.Count}, count={window.Count}, reason={reason}", LogLevel.Trace);
            return true;
        }

        /// <summary>
        /// Turns the already stored PathNodes, from the NPC's cursor onward, into an offscreen
        /// segment without a new path search. It refuses only when the player is on this location
        /// and the NPC is near the viewport. With the player elsewhere, it runs wherever the NPC
        /// stands.
        /// </summary>
        private bool TryStartDistantEmployeeRouteCursor(EmployeeState employee, NPC npc, GameLocation location, Point requestedTarget, string phase, string reason)
        {
            if (!IsProtectedEmployeeOutdoorRoutePhase(phase)
                || employee.OffscreenRouteActive
                || requestedTarget == Point.Zero
                || employee.PathNodes.Count < 2
                || !location.isTileOnMap(npc.TilePoint.ToVector2()))
                return false;
            bool playerIsInLocation = location.farmers.Any();
            if (playerIsInLocation && IsEmployeeRouteTileNearViewport(npc.TilePoint))
                return false;

            int cursor = GetEmployeeRouteCursorIndexForTile(employee, npc.TilePoint);
            if (cursor < 0)
                return false;

            // The remainder starts at the cursor node. If that node is not the NPC's actual tile,
            // the tile is put in front so node 0 always matches the NPC's position.
            var pathTilesForRemainder = employee.PathNodes.Skip(cursor).ToList();
            if (pathTilesForRemainder.Count == 0)
                return false;
            if (pathTilesForRemainder[0] != npc.TilePoint)
                pathTilesForRemainder.Insert(0, npc.TilePoint);

            // Steps are counted as nodes minus one. With 25 nodes, a cursor of 10 and the tile
            // already matching, 15 nodes remain, giving a distance of 14. Zero steps means the NPC
            // is already at the end, which is reported as done.
            int remainingDistance = Math.Max(0, pathTilesForRemainder.Count - 1);
            if (remainingDistance == 0)
                return true;

            string routeKey = GetEmployeeRouteKey(employee, phase);
            employee.PathPlanId = Guid.NewGuid().ToString("N");
            employee.PathSegmentKind = phase + ":distant-cursor";
            // Zero matches the list passed below, which becomes PathNodes with the NPC's tile at
            // index 0.
            employee.PathNodeIndex = 0;
            employee.PathBlockedTicks = 0;
            employee.PathReplanCount++;
            employee.RouteIntent = $"target={requestedTarget};driver=offscreen-cursor;reason={reason};cursor={cursor}/{employee.PathNodes.Count}";
            employee.TargetTile = requestedTarget;
            // Phase has to be written before the start call, because that call builds its route
            // key and OffscreenRoutePhase from employee.Phase.
            employee.Phase = phase;
            services.RuntimeRoutes.InvalidateReservations();
            activeEmployeePathTargets[routeKey] = requestedTarget;
            activeEmployeePathLocations[routeKey] = location.NameOrUniqueName;
            activeEmployeePathReasons[routeKey] = $"offscreen-cursor target={requestedTarget} cursor={cursor}/{employee.PathNodes.Count} count={remainingDistance} reason={reason}";
            StartOffscreenProtectedEmployeeRoute(employee, npc, location, npc.TilePoint, requestedTarget, remainingDistance, pathTilesForRemainder);
            services.Monitor.Log($"COS employee route cursor kept offscreen: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, target={requestedTarget}, cursor={cursor}/{employee.PathNodes.Count}, count={remainingDistance}, playerInLocation={playerIsInLocation}, reason={reason}", LogLevel.Trace);
            return true;
        }

        /// <summary>
        /// Builds a brand-new path for an NPC on a location with no farmers and starts it as an
        /// offscreen segment. Targets that are on the same tile or adjacent are NotApplicable, as
        /// are inactive phases and any segment already running.
        /// </summary>
        private EmployeeOutdoorPathResult TryStartUnseenEmployeeRouteSegment(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase, string reason)
        {
            if (!IsProtectedEmployeeOutdoorRoutePhase(phase)
                || employee.OffscreenRouteActive
                || location.farmers.Any()
                || target == Point.Zero
                || Distance(npc.TilePoint, target) <= 1
                || !location.isTileOnMap(npc.TilePoint.ToVector2())
                || !location.isTileOnMap(target.ToVector2()))
                return EmployeeOutdoorPathResult.NotApplicable;

            Stack<Point> path;
            string error = "";
            // A prepared route is tried first. The budgeted vanilla search runs only when none is
            // available, and only that search can set error or report deferral.
            bool pathFound = TryGetPreparedEmployeeOutdoorRoute(employee, npc, location, target, true, out path);
            if (!pathFound)
            {
                pathFound = services.RuntimeRoutes.TryFindBudgetedVanillaPath(
                    npc,
                    location,
                    target,
                    out path,
                    out error,
                    out RuntimePathWork pathWork,
                    SharedSimulationBudgetDomain.Employee,
                    HasEmployeeRoutePathBuildCapacity(),
                    10000,
                    null,
                    employee.Id,
                    !IsSharedEmployeeOutdoorTargetPhase(phase),
                    false);
                // Path work is recorded whatever the outcome. A deferred search returns Deferred
                // without setting a retry delay.
                RecordEmployeeRoutePathWork(employee, npc, location, "offscreen-intent", pathWork);
                if (pathWork.Deferred)
                    return EmployeeOutdoorPathResult.Deferred;
            }
            if (!pathFound || path == null)
            {
                // A failed search blocks this phase's route key for 180 ticks. A failure at tick
                // 1000 allows the next attempt at 1180.
                nextRouteRetryTicks[GetEmployeeRouteKey(employee, phase)] = services.WorldSimulationClock.Tick + 180;
                LogEmployeeRouteFailure(employee, npc, location, target, phase, error);
                return EmployeeOutdoorPathResult.Failed;
            }
            // An empty path starts no segment but is still reported as Started.
            if (path.Count == 0)
                return EmployeeOutdoorPathResult.Started;

            // Node 0 is the NPC's tile and path.Count is the number of steps after it. PathNodes
            // therefore holds path.Count + 1 entries.
            var routeNodes = new List<Point>(1) { npc.TilePoint };
            routeNodes.AddRange(path);
            string routeKey = GetEmployeeRouteKey(employee, phase);
            employee.PathPlanId = Guid.NewGuid().ToString("N");
            employee.PathSegmentKind = phase + ":offscreen";
            employee.PathNodes = routeNodes;
            employee.PathNodeIndex = 0;
            employee.PathBlockedTicks = 0;
            employee.PathReplanCount++;
            employee.RouteIntent = $"target={target};driver=offscreen-intent;reason={reason};pathCount={path.Count}";
            employee.TargetTile = target;
            employee.Phase = phase;
            services.RuntimeRoutes.InvalidateReservations();
            activeEmployeePathTargets[routeKey] = target;
            activeEmployeePathLocations[routeKey] = location.NameOrUniqueName;
            activeEmployeePathReasons[routeKey] = $"offscreen-intent target={target} count={path.Count} reason={reason}";
            StartOffscreenProtectedEmployeeRoute(employee, npc, location, npc.TilePoint, target, path.Count, routeNodes);
            return EmployeeOutdoorPathResult.Started;
        }

        /// <summary>
        /// The single entry point that all segment starters use. pathCount is a step count that
        /// sets the segment's duration. pathNodes, when given, replaces the route cursor so the
        /// cursor starts at the NPC's real tile.
        /// </summary>
        private void StartOffscreenProtectedEmployeeRoute(EmployeeState employee, NPC npc, GameLocation location, Point start, Point target, int pathCount, IReadOnlyList<Point> pathNodes = null)
        {
            // The key comes from employee.Phase, so callers that change phase must do so before
            // calling.
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            LogLongOffscreenEmployeeRoute(employee, location, start, target, pathCount);
            employee.OffscreenRouteActive = true;
            employee.OffscreenRouteLocationName = location.NameOrUniqueName;
            employee.OffscreenRoutePhase = employee.Phase;
            employee.OffscreenRouteStartTile = start;
            employee.OffscreenRouteTargetTile = target;
            employee.OffscreenRouteStartedTick = services.WorldSimulationClock.Tick;
            // The duration grows with the path length but is clamped to at least 600 ticks and at
            // most the configured maximum. For example, 15 nodes at 32 ticks per node gives 480
            // ticks, which is raised to 600.
            employee.OffscreenRouteDurationTicks = Math.Clamp(
                pathCount * EmployeeOffscreenRouteTicksPerNode,
                EmployeeOffscreenRouteMinDurationTicks,
                EmployeeOffscreenRouteMaxDurationTicks);
            employee.OffscreenRoutePathCount = pathCount;
            // A new segment starts with its retry count reset to zero.
            employee.OffscreenRouteRetryCount = 0;
            // With null or empty nodes, the existing PathNodes and index are left unchanged.
            if (pathNodes != null && pathNodes.Count > 0)
            {
                // Keep the authoritative route cursor coupled to the actual current location. Moving the
                // NPC to a virtual progress cursor while leaving PathNodes just after the hidden start
                // allows a fast server pass to finish the segment and rubber-band the NPC home.
                employee.PathNodes = pathNodes.ToList();
                employee.PathNodeIndex = 0;
            }
            // The controller is removed and the NPC halted, so vanilla movement cannot move it
            // while the segment time runs.
            ClearEmployeeMovementController(npc);
            npc.Halt();
            activeEmployeePathReasons[routeKey] = $"offscreen-segment-protected target={target} count={pathCount} duration={employee.OffscreenRouteDurationTicks}";
            // Only segments longer than the threshold log at Warn. Shorter ones log the same
            // message at Trace.
            if (pathCount > EmployeeLongOffscreenRouteNodeThreshold)
                services.Monitor.Log($"COS offscreen employee route segment protected: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, from={start}, target={target}, pathCount={pathCount}, durationTicks={employee.OffscreenRouteDurationTicks}", LogLevel.Warn);
            else
                services.Monitor.Log($"COS offscreen employee route segment protected: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, from={start}, target={target}, pathCount={pathCount}, durationTicks={employee.OffscreenRouteDurationTicks}", LogLevel.Trace);
        }

        /// <summary>
        /// Places an offscreen NPC back on a visible route tile and ends its segment, returning
        /// true on success. It requires an active segment on this same location. The phase is not
        /// checked here.
        /// </summary>
        private bool RevealOffscreenEmployeeRoute(EmployeeState employee, NPC npc, GameLocation location, bool forceVisibleWindow = false, string reason = "offscreen-reveal")
        {
            if (!employee.OffscreenRouteActive || !employee.OffscreenRouteLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                return false;
            // If no safe tile is found, the NPC is removed from all locations and the segment
            // stays active, so a later reveal attempt can try again.
            if (!TryGetSafeOffscreenRevealTile(employee, npc, location, out Point projected, out int projectedIndex))
            {
                string blockedKey = GetEmployeeRouteKey(employee, employee.Phase);
                activeEmployeePathReasons[blockedKey] = $"offscreen-reveal-skipped unsafe-projection reason={reason}";
                services.RuntimeRoutes.RemoveFromAllLocations(npc);
                services.Monitor.Log($"COS offscreen employee route reveal skipped: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, target={employee.OffscreenRouteTargetTile}, reason=unsafe-projection/{reason}", LogLevel.Trace);
                return false;
            }

            ClearEmployeeMovementController(npc);
            // The location is set before the tile and registration, so the NPC is placed on and
            // registered with the map being revealed.
            npc.currentLocation = location;
            npc.setTileLocation(projected.ToVector2());
            ForceEmployeeFacing(npc, GetFacingToward(projected, employee.OffscreenRouteTargetTile, 2));
            EnsureCharacterRegistered(npc, location);
            employee.PathNodeIndex = Math.Clamp(projectedIndex, 0, Math.Max(0, employee.PathNodes.Count - 1));
            TrackEmployeeRoutePosition(employee, npc);
            // The target is read before ClearOffscreenEmployeeRoute below, because it is needed
            // afterward for the continuation.
            Point target = employee.OffscreenRouteTargetTile;
            int elapsed = Math.Max(0, services.WorldSimulationClock.Tick - employee.OffscreenRouteStartedTick);
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            services.Monitor.Log($"COS offscreen employee route revealed: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, projected={projected}, target={target}, elapsedTicks={elapsed}, plannedTicks={employee.OffscreenRouteDurationTicks}", LogLevel.Info);
            ClearOffscreenEmployeeRoute(employee);
            activeEmployeePathReasons[routeKey] = $"offscreen-segment-revealed routeWork=reveal lod=visible projected={projected} target={target} reason={reason}";
            // No continuation is needed when the reveal tile is already the target. If the visible
            // window cannot start, the route cursor is dropped so the next update plans a new
            // route from the revealed tile.
            if (target != Point.Zero && projected != target
                && !TryStartVisibleEmployeeRouteSlice(employee, npc, location, target, employee.Phase, reason, forceVisibleWindow))
            {
                InvalidateEmployeeRouteCursorForReplan(employee, $"offscreen-reveal-replan projected={projected} target={target} reason={reason}");
            }
            return true;
        }

        /// <summary>
        /// Picks a safe tile near the projected route progress. With no PathNodes, only the segment
        /// start tile is tried, at index 0. Otherwise the search alternates forward then backward
        /// up to six nodes; a cursor of 10 checks 10, 11, 9, 12, 8, up to 16 and 4. Short routes
        /// shrink the radius, so 3 nodes give a radius of 2.
        /// </summary>
        private bool TryGetSafeOffscreenRevealTile(EmployeeState employee, NPC npc, GameLocation location, out Point tile, out int index)
        {
            tile = Point.Zero;
            index = 0;
            if (employee.PathNodes.Count == 0)
            {
                Point start = employee.OffscreenRouteStartTile;
                if (IsEmployeeOutdoorRouteTileSafe(employee, npc, location, start))
                {
                    tile = start;
                    return true;
                }
                return false;
            }
            int cursor = Math.Clamp(GetProjectedOffscreenEmployeeRouteIndex(employee), 0, employee.PathNodes.Count - 1);
            int searchRadius = Math.Min(6, employee.PathNodes.Count - 1);
            for (int offset = 0; offset <= searchRadius; offset++)
            {
                int forward = cursor + offset;
                if (forward < employee.PathNodes.Count && IsEmployeeOutdoorRouteTileSafe(employee, npc, location, employee.PathNodes[forward]))
                {
                    tile = employee.PathNodes[forward];
                    index = forward;
                    return true;
                }
                int backward = cursor - offset;
                if (offset > 0 && backward >= 0 && IsEmployeeOutdoorRouteTileSafe(employee, npc, location, employee.PathNodes[backward]))
                {
                    tile = employee.PathNodes[backward];
                    index = backward;
                    return true;
                }
            }
            // Last resort: a walkable tile within 2 of the cursor node. It reports the cursor
            // index because the tile itself may not be on the route.
            Point nearby = services.RuntimeRoutes.FindNearbyWalkable(location, employee.PathNodes[cursor], npc, 2);
            if (nearby != Point.Zero && IsEmployeeOutdoorRouteTileSafe(employee, npc, location, nearby))
            {
                tile = nearby;
                index = cursor;
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a player warp, moves a visible NPC onto the nearest safe node of its own route.
        /// The search starts from the node matching its tile, or from the clamped PathNodeIndex
        /// when its tile is off the route. Nodes are tried forward first at each offset, the same
        /// way as the reveal search.
        /// </summary>
        private bool TryRepairEmployeeVisibleRouteTileForPlayerWarp(EmployeeState employee, NPC npc, GameLocation location)
        {
            if (employee.PathNodes.Count == 0)
                return false;

            int cursor = GetEmployeeRouteCursorIndexForTile(employee, npc.TilePoint);
            if (cursor < 0)
                cursor = Math.Clamp(employee.PathNodeIndex, 0, employee.PathNodes.Count - 1);

            int searchRadius = Math.Min(EmployeeVisibleRouteRepairNodeRadius, employee.PathNodes.Count - 1);
            for (int offset = 0; offset <= searchRadius; offset++)
            {
                int forward = cursor + offset;
                if (forward < employee.PathNodes.Count && TryMoveEmployeeToSafeRouteNodeForWarp(employee, npc, location, forward))
                    return true;

                int backward = cursor - offset;
                if (offset > 0 && backward >= 0 && TryMoveEmployeeToSafeRouteNodeForWarp(employee, npc, location, backward))
                    return true;
            }

            // The search falls back to a walkable tile around the NPC's own tile. That tile may
            // lie off the route, so the cursor is dropped for replanning instead of being kept.
            Point nearby = services.RuntimeRoutes.FindNearbyWalkable(location, npc.TilePoint, npc, 2);
            if (nearby != Point.Zero && IsEmployeeOutdoorRouteTileSafe(employee, npc, location, nearby))
            {
                ClearEmployeeMovementController(npc);
                npc.currentLocation = location;
                npc.setTileLocation(nearby.ToVector2());
                EnsureCharacterRegistered(npc, location);
                TrackEmployeeRoutePosition(employee, npc);
                InvalidateEmployeeRouteCursorForReplan(employee, $"player-warp-local-repair tile={nearby}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the NPC onto PathNodes[index] only if that tile passes the safety check. The
        /// cursor is set to the same index so position and route stay in step.
        /// </summary>
        private bool TryMoveEmployeeToSafeRouteNodeForWarp(EmployeeState employee, NPC npc, GameLocation location, int index)
        {
            Point tile = employee.PathNodes[index];
            if (!IsEmployeeOutdoorRouteTileSafe(employee, npc, location, tile))
                return false;

            npc.currentLocation = location;
            ClearEmployeeMovementController(npc);
            npc.setTileLocation(tile.ToVector2());
            ForceEmployeeFacing(npc, GetFacingToward(tile, employee.OffscreenRouteTargetTile, 2));
            EnsureCharacterRegistered(npc, location);
            employee.PathNodeIndex = index;
            TrackEmployeeRoutePosition(employee, npc);
            activeEmployeePathReasons[GetEmployeeRouteKey(employee, employee.Phase)] = $"player-warp-repaired-tile tile={tile} index={index}/{employee.PathNodes.Count}";
            return true;
        }

        /// <summary>
        /// Empties the route cursor and records the reason as the RouteIntent, so a new route will
        /// be planned. It also clears any offscreen segment and stall tracking. PathReplanCount is
        /// left unchanged.
        /// </summary>
        private void InvalidateEmployeeRouteCursorForReplan(EmployeeState employee, string reason)
        {
            employee.PathPlanId = "";
            employee.PathSegmentKind = "";
            employee.PathNodes = new List<Point>();
            employee.PathNodeIndex = 0;
            employee.PathBlockedTicks = 0;
            employee.RouteIntent = reason;
            ClearOffscreenEmployeeRoute(employee);
            ResetEmployeeRouteStall(employee);
        }

        /// <summary>
        /// The NPC's current tile is checked first, then every window tile. A single unsafe tile
        /// rejects the whole window.
        /// </summary>
        private bool IsVisibleEmployeeRouteWindowSafe(EmployeeState employee, NPC npc, GameLocation location, IReadOnlyList<Point> windowNodes)
        {
            if (!IsEmployeeOutdoorRouteTileSafe(employee, npc, location, npc.TilePoint))
                return false;
            foreach (var tile in windowNodes)
            {
                if (!IsEmployeeOutdoorRouteTileSafe(employee, npc, location, tile))
                    return false;
            }
            return true;
        }
    }
}
