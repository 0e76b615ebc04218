/*
 * Detects employee NPCs that stop moving on outdoor routes and recovers them, projects where an
 * employee on an offscreen route would be, and records warp transitions so a return commute can
 * retrace the inbound chain in reverse. CheckEmployeeOutdoorRouteStall compares the NPC's pixel
 * position against a per-employee EmployeeRouteStallState on each call. Once the count of calls
 * without movement passes a limit, it first tries popping the controller node under the NPC and
 * waits longer when a character is in the way. Otherwise it tears the route down through
 * ClearEmployeePath and schedules a retry in nextRouteRetryTicks. Route steps between locations
 * are cached by location names, topology fingerprints and start tile, and failed lookups back off
 * exponentially. RecordEmployeeCommuteTransition builds the inbound chain during
 * walking_store_door and walks a stored index backward through it during returning_home, and
 * GetPreferredEmployeeReturnNextLocation reads that same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Point.Zero is treated as "no tile" and rejected. With allowCurrentTile, the tile the NPC
        /// already stands on in this location is accepted before the walkability and reservation
        /// checks, so those checks cannot reject the NPC's own spot.
        /// </summary>
        private bool IsEmployeeOutdoorRouteTileSafe(EmployeeState employee, NPC npc, GameLocation location, Point tile, bool allowCurrentTile = false)
        {
            if (tile == Point.Zero || !location.isTileOnMap(tile.ToVector2()))
            {
                return false;
            }

            if (allowCurrentTile && npc.currentLocation == location && IsAtTile(npc, tile))
            {
                return true;
            }

            if (!services.Store.IsNpcPathTileWalkable(location, tile, npc))
            {
                return false;
            }

            if (services.RuntimeRoutes.IsRuntimeNpcTileReserved(location.NameOrUniqueName, tile, npc.Name, null, employee.Id, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no path nodes this falls back to OffscreenRouteStartTile. Otherwise the projected
        /// index is clamped into the node list before it is read.
        /// </summary>
        private Point GetProjectedOffscreenEmployeeRouteTile(EmployeeState employee)
        {
            if (employee.PathNodes.Count == 0)
            {
                return employee.OffscreenRouteStartTile;
            }

            int index = GetProjectedOffscreenEmployeeRouteIndex(employee);
            return employee.PathNodes[Math.Clamp(index, 0, employee.PathNodes.Count - 1)];
        }

        /// <summary>
        /// Maps elapsed simulation ticks linearly onto the node list. For example, with 10 nodes, a
        /// duration of 300 and 150 ticks elapsed, progress is 0.5 and floor(0.5 × 9) gives index 4.
        /// Elapsed time is floored at 0 if the clock is before the start, and progress is capped at
        /// 1, so after the duration this returns the last index, 9. A duration of zero or less
        /// returns 0 and avoids dividing by zero.
        /// </summary>
        private int GetProjectedOffscreenEmployeeRouteIndex(EmployeeState employee)
        {
            if (employee.PathNodes.Count == 0 || employee.OffscreenRouteDurationTicks <= 0)
            {
                return 0;
            }

            int elapsedTicks = Math.Max(0, services.WorldSimulationClock.Tick - employee.OffscreenRouteStartedTick);
            float progress = Math.Clamp(elapsedTicks / (float)employee.OffscreenRouteDurationTicks, 0f, 1f);
            return Math.Clamp((int)MathF.Floor(progress * (employee.PathNodes.Count - 1)), 0, employee.PathNodes.Count - 1);
        }

        /// <summary>
        /// Finds the PathNodes index matching tile. An exact match at or after the cursor wins
        /// first, then an exact match searching backward from the cursor, so the nearest earlier
        /// node is preferred. Otherwise the cursor node is accepted if it is within Distance 1,
        /// then the closest node within Distance 2. The result is -1 when nothing qualifies,
        /// including for an empty list, where every check fails.
        /// </summary>
        private int GetEmployeeRouteCursorIndexForTile(EmployeeState employee, Point tile)
        {
            int cursorIndex = Math.Clamp(employee.PathNodeIndex, 0, Math.Max(0, employee.PathNodes.Count - 1));
            for (int i = cursorIndex; i < employee.PathNodes.Count; i++)
            {
                if (employee.PathNodes[i] == tile)
                {
                    return i;
                }
            }

            for (int i = cursorIndex - 1; i >= 0; i--)
            {
                if (employee.PathNodes[i] == tile)
                {
                    return i;
                }
            }

            if (employee.PathNodes.Count > 0
                && Distance(employee.PathNodes[cursorIndex], tile) <= 1)
            {
                return cursorIndex;
            }

            int bestIndex = -1;
            int bestDistance = int.MaxValue;
            // The strict < keeps the lowest index when several nodes share the best distance.
            for (int i = 0; i < employee.PathNodes.Count; i++)
            {
                int distance = Distance(employee.PathNodes[i], tile);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestDistance <= 2 ? bestIndex : -1;
        }

        private bool IsProjectedOffscreenEmployeeRouteNearViewport(EmployeeState employee)
        {
            Point tile = GetProjectedOffscreenEmployeeRouteTile(employee);
            return IsEmployeeRouteTileNearViewport(tile);
        }

        /// <summary>
        /// Compares the tile's centre in world pixels against the viewport grown by 512 pixels on
        /// every side. For example, with a tileSize of 64, tile (10,5) has centre (672,352).
        /// Point.Zero counts as no tile and is never near.
        /// </summary>
        private bool IsEmployeeRouteTileNearViewport(Point tile)
        {
            if (tile == Point.Zero)
            {
                return false;
            }

            const int marginPixels = 512;
            int worldX = tile.X * Game1.tileSize + Game1.tileSize / 2;
            int worldY = tile.Y * Game1.tileSize + Game1.tileSize / 2;
            return worldX >= Game1.viewport.X - marginPixels
                && worldX <= Game1.viewport.X + Game1.viewport.Width + marginPixels
                && worldY >= Game1.viewport.Y - marginPixels
                && worldY <= Game1.viewport.Y + Game1.viewport.Height + marginPixels;
        }

        /// <summary>
        /// Each call in which the NPC's truncated pixel position has not changed adds one to
        /// StalledTicks. Recovery runs only once that count reaches EmployeeOutdoorRouteStallTicks.
        /// </summary>
        private void CheckEmployeeOutdoorRouteStall(EmployeeState employee, NPC npc)
        {
            // Outside protected outdoor phases, while the route is simulated offscreen, or without
            // a location, tracking is reset so that a later stall counts from zero.
            if (!IsProtectedEmployeeOutdoorRoutePhase(employee.Phase) || employee.OffscreenRouteActive || npc.currentLocation == null)
            {
                ResetEmployeeRouteStall(employee);
                return;
            }

            // In single-player an open menu returns without touching the counters, so time in a
            // menu neither counts toward a stall nor clears one.
            if (Game1.activeClickableMenu != null && !Game1.IsMultiplayer)
            {
                return;
            }

            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            Point target = activeEmployeePathTargets.GetValueOrDefault(routeKey, employee.TargetTile);
            // Without a controller, a nonzero target or more than one path node, standing still is
            // expected, so tracking is reset instead.
            bool hasRouteIntent = npc.controller != null || target != Point.Zero || employee.PathNodes.Count > 1;
            if (!hasRouteIntent)
            {
                ResetEmployeeRouteStall(employee);
                return;
            }

            // The state is created on first use and stored, so it persists between calls.
            EmployeeRouteStallState state = employeeRouteStalls.GetValueOrDefault(employee.Id) ?? new EmployeeRouteStallState();
            employeeRouteStalls[employee.Id] = state;
            string locationName = npc.currentLocation.NameOrUniqueName;
            int pixelX = (int)npc.Position.X;
            int pixelY = (int)npc.Position.Y;
            // A change of location or phase, or a state reset to the int.MinValue sentinel by
            // ResetEmployeeRouteStall, only records a baseline position. As a result, the first
            // sample never counts as stalled.
            if (!state.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                || !state.Phase.Equals(employee.Phase, StringComparison.OrdinalIgnoreCase)
                || state.LastPixelX == int.MinValue)
            {
                state.LocationName = locationName;
                state.Phase = employee.Phase;
                state.LastPixelX = pixelX;
                state.LastPixelY = pixelY;
                state.StalledTicks = 0;
                employee.PathBlockedTicks = 0;
                return;
            }

            // This is the Manhattan distance in whole pixels. Any nonzero movement clears the
            // counter, but movement smaller than a pixel is lost to the int truncation above.
            int delta = Math.Abs(pixelX - state.LastPixelX) + Math.Abs(pixelY - state.LastPixelY);
            state.LastPixelX = pixelX;
            state.LastPixelY = pixelY;
            if (delta > 0)
            {
                state.StalledTicks = 0;
                employee.PathBlockedTicks = 0;
                return;
            }

            state.StalledTicks++;
            // PathBlockedTicks mirrors the counter on the employee, and every path that clears the
            // counter also zeroes it.
            employee.PathBlockedTicks = state.StalledTicks;
            if (state.StalledTicks < EmployeeOutdoorRouteStallTicks)
            {
                return;
            }

            string blockDescription = DescribeEmployeeMovementBlock(npc);
            bool dynamicCharacterBlock = IsEmployeeTemporarilyBlockedByCharacter(npc);
            // First recovery step: if the NPC is stationary and aligned on the controller's next
            // node, popping that node lets the controller continue. On success, only stall
            // tracking is reset and the route is kept.
            if (npc.controller != null && TryDropStalledCurrentEmployeeControllerTile(npc))
            {
                ResetEmployeeRouteStall(employee);
                services.Monitor.Log($"COS employee route stall recovered current node: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={employee.Phase}, loc={locationName}@{npc.TilePoint}, target={target}, block={blockDescription}", LogLevel.Trace);
                return;
            }

            // A farmer or NPC in the way may move on its own, so the hard reset is held off until
            // 720 ticks. The == 480 test logs that once per stall.
            if (dynamicCharacterBlock && state.StalledTicks < EmployeeDynamicRouteStallTicks)
            {
                if (state.StalledTicks == EmployeeOutdoorRouteStallTicks)
                {
                    services.Monitor.Log($"COS employee route temporarily blocked by character: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={employee.Phase}, loc={locationName}@{npc.TilePoint}, target={target}, stalledTicks={state.StalledTicks}, block={blockDescription}", LogLevel.Info);
                }
                return;
            }

            // pathCount and nextNode are captured before the controller and path are cleared
            // below, because they exist only for the log line.
            int pathCount = npc.controller?.pathToEndPoint?.Count
                ?? Math.Max(0, employee.PathNodes.Count - employee.PathNodeIndex);
            Stack<Point>? controllerPath = npc.controller?.pathToEndPoint;
            string nextNode = controllerPath?.Count > 0
                ? controllerPath.Peek().ToString()
                : employee.PathNodes.Count > employee.PathNodeIndex
                    ? employee.PathNodes[employee.PathNodeIndex].ToString()
                    : "none";
            // ResetEmployeeRouteStall never resets Recoveries, so the count accumulates across
            // stalls for this employee, and the third and later recoveries log at Warn.
            state.Recoveries++;
            int recoveries = state.Recoveries;
            int stalledTicks = state.StalledTicks;
            string phase = employee.Phase;
            ClearEmployeeMovementController(npc);
            ClearEmployeePath(employee);
            // The retry is keyed by the route key and placed EmployeeRouteStallRetryTicks ahead,
            // so the route is not rebuilt at once into the same block.
            nextRouteRetryTicks[routeKey] = services.WorldSimulationClock.Tick + EmployeeRouteStallRetryTicks;
            LogLevel level = recoveries >= 3 ? LogLevel.Warn : LogLevel.Info;
            services.Monitor.Log($"COS employee route stall recovery: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={phase}, recoveries={recoveries}, stalledTicks={stalledTicks}, loc={locationName}@{npc.TilePoint}, pixel={npc.Position}, target={target}, pathCount={pathCount}, next={nextNode}, dynamicCharacterBlock={dynamicCharacterBlock}, retryTicks={EmployeeRouteStallRetryTicks}, block={blockDescription}", level);
        }

        /// <summary>
        /// Acts only when there is a target and a controller, and only on
        /// InvalidatedForStaticBlock. Every other validation result leaves the route alone.
        /// </summary>
        private void ValidateActiveEmployeeRoute(EmployeeState employee, NPC npc)
        {
            if (employee.TargetTile == Point.Zero || npc.controller == null)
            {
                return;
            }

            ActiveRouteValidationResult result = services.RuntimeRoutes.ValidateActiveController(npc, out Point blockedTile);
            if (result != ActiveRouteValidationResult.InvalidatedForStaticBlock)
            {
                return;
            }

            string phase = employee.Phase;
            Point target = employee.TargetTile;
            string routeKey = GetEmployeeRouteKey(employee, phase);
            // ClearEmployeePath erases this employee's activeEmployeePathReasons entries and
            // RouteIntent, so the reason must be written after it. The retry is set to the next
            // tick so a new route is planned right away.
            ClearEmployeePath(employee);
            nextRouteRetryTicks[routeKey] = services.WorldSimulationClock.Tick + 1;
            activeEmployeePathReasons[routeKey] = $"live-static-obstacle blocked={blockedTile} target={target}";
            employee.RouteIntent = $"live-static-obstacle blocked={blockedTile} target={target}";
            services.Monitor.Log($"COS employee route invalidated by static obstacle: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={phase}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, blocked={blockedTile}, target={target}", LogLevel.Trace);
        }

        /// <summary>
        /// Pops leading controller nodes that equal the current tile, only when the NPC is not
        /// moving and is within a pixel of the tile's origin. If that empties the path, the
        /// controller and temporary controller are dropped and the NPC halts rather than holding an
        /// empty controller. Returns true when at least one node was popped.
        /// </summary>
        private bool TryDropStalledCurrentEmployeeControllerTile(NPC npc)
        {
            Stack<Point>? path = npc.controller?.pathToEndPoint;
            if (path == null || path.Count <= 0
                || path.Peek() != npc.TilePoint
                || npc.isMoving()
                || !IsEmployeePixelAlignedToCurrentTile(npc))
            {
                return false;
            }

            bool dropped = false;
            // The loop also removes repeated consecutive entries for the same tile.
            while (path.Count > 0 && path.Peek() == npc.TilePoint)
            {
                path.Pop();
                dropped = true;
            }

            if (dropped && path.Count == 0)
            {
                npc.controller = null;
                npc.temporaryController = null;
                npc.forceUpdateTimer = 0;
                npc.Halt();
            }

            return dropped;
        }

        private bool IsEmployeePixelAlignedToCurrentTile(NPC npc)
        {
            // The target is the tile's top-left pixel, tile × tileSize, and each axis may differ
            // by at most one pixel.
            Vector2? targetPixel = npc.TilePoint.ToVector2() * Game1.tileSize;
            return Math.Abs(npc.Position.X - targetPixel.Value.X) <= 1f
                && Math.Abs(npc.Position.Y - targetPixel.Value.Y) <= 1f;
        }

        /// <summary>
        /// With a controller path, only the step toward the next node is probed, in the direction
        /// GetFacingToward returns, which falls back to the current facing. Without one, all four
        /// directions are probed, and any single blocked direction counts.
        /// </summary>
        private bool IsEmployeeTemporarilyBlockedByCharacter(NPC npc)
        {
            if (npc.currentLocation == null)
            {
                return false;
            }

            Stack<Point>? path = npc.controller?.pathToEndPoint;
            if (path != null && path.Count > 0)
            {
                int facing = GetFacingToward(npc.TilePoint, path.Peek(), npc.FacingDirection);
                return IsEmployeeBlockedByCharacterCollision(npc, npc.nextPosition(facing));
            }

            for (int facing = 0; facing < 4; facing++)
            {
                if (IsEmployeeBlockedByCharacterCollision(npc, npc.nextPosition(facing)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tells character blocks from fixed ones. If the full collision test finds nothing, the
        /// NPC is not blocked. If the second isCollidingPosition call, with the extra flags,
        /// reports no collision where the first did, the difference is treated as a character
        /// block. When both collide, the bounding boxes of farmers and of visible other characters
        /// are intersected directly.
        /// </summary>
        private bool IsEmployeeBlockedByCharacterCollision(NPC npc, Rectangle nextPosition)
        {
            if (npc.currentLocation == null)
            {
                return false;
            }

            bool colliding = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
            if (!colliding)
            {
                return false;
            }

            bool staticCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);
            if (!staticCollision)
            {
                return true;
            }

            foreach (Farmer farmer in npc.currentLocation.farmers)
            {
                Rectangle box = farmer.GetBoundingBox();
                if (box.Intersects(nextPosition))
                {
                    return true;
                }
            }

            foreach (NPC other in npc.currentLocation.characters)
            {
                if (other == npc || other.IsInvisible)
                {
                    continue;
                }

                Rectangle box = other.GetBoundingBox();
                if (box.Intersects(nextPosition))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used only in log lines. It reports the next node, the facing, and three collision views
        /// of the next box side by side, so a stall can be diagnosed from the log.
        /// </summary>
        private string DescribeEmployeeMovementBlock(NPC npc)
        {
            if (npc.currentLocation == null)
            {
                return "no-location";
            }

            Stack<Point>? path = npc.controller?.pathToEndPoint;
            if (path == null || path.Count <= 0)
            {
                return "no-controller-path";
            }

            Point next = path.Peek();
            int facing = GetFacingToward(npc.TilePoint, next, npc.FacingDirection);
            Rectangle nextPosition = npc.nextPosition(facing);
            bool moveCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
            bool pathCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);
            bool tilePassable = npc.currentLocation.isTilePassable(nextPosition, Game1.viewport);
            return $"next={next},dir={facing},pathCount={path.Count},bbox={npc.GetBoundingBox()},nextBox={nextPosition},moveCollision={moveCollision},pathCollision={pathCollision},tilePassable={tilePassable}";
        }

        /// <summary>
        /// Sets the sentinel values so that the next CheckEmployeeOutdoorRouteStall call takes a
        /// fresh baseline. Recoveries is kept. With no state entry, only PathBlockedTicks is
        /// zeroed.
        /// </summary>
        private void ResetEmployeeRouteStall(EmployeeState employee)
        {
            if (employeeRouteStalls.TryGetValue(employee.Id, out EmployeeRouteStallState? state))
            {
                state.LocationName = "";
                state.Phase = "";
                state.LastPixelX = int.MinValue;
                state.LastPixelY = int.MinValue;
                state.StalledTicks = 0;
            }

            employee.PathBlockedTicks = 0;
        }

        /// <summary>
        /// Tears down all of an employee's route state. Dictionary keys are matched by the
        /// "&lt;id&gt;:" prefix, ignoring case, and are copied with ToArray first, because removing
        /// while enumerating Keys would throw. nextRouteRetryTicks and the inbound commute chain
        /// are left in place, so a retry scheduled by the caller and the recorded commute survive.
        /// </summary>
        private void ClearEmployeePath(EmployeeState employee)
        {
            ClearActiveEmployeeRouteSteps(employee);
            preparedEmployeeOutdoorRoutes.Remove(employee.Id);
            ClearEmployeeCommutePrewarmForEmployee(employee);
            foreach (string key in activeEmployeePathTargets.Keys.Where(key =>
                key.StartsWith(employee.Id + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                activeEmployeePathTargets.Remove(key);
            }
            foreach (string key in activeEmployeePathLocations.Keys.Where(key =>
                key.StartsWith(employee.Id + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                activeEmployeePathLocations.Remove(key);
            }
            foreach (string key in activeEmployeePathReasons.Keys.Where(key =>
                key.StartsWith(employee.Id + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                activeEmployeePathReasons.Remove(key);
            }
            employee.PathPlanId = "";
            employee.PathSegmentKind = "";
            employee.PathNodes = new List<Point>();
            employee.PathNodeIndex = 0;
            employee.PathBlockedTicks = 0;
            employee.RouteIntent = "";
            ClearOffscreenEmployeeRoute(employee);
            ResetEmployeeRouteStall(employee);
        }

        /// <summary>
        /// Removes this employee's prewarm queue entries, ready markers and bypass retry ticks by
        /// "&lt;id&gt;:" prefix, plus the prepared door approach stored under the bare id.
        /// </summary>
        private void ClearEmployeeCommutePrewarmForEmployee(EmployeeState employee)
        {
            string prefix = employee.Id + ":";
            foreach (string key in employeeCommutePrewarmQueue.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                employeeCommutePrewarmQueue.Remove(key);
            }

            foreach (string key in readyEmployeeCommutePrewarms.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                readyEmployeeCommutePrewarms.Remove(key);
            }

            foreach (string key in employeeCommutePrewarmBypassRetryTicks.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                employeeCommutePrewarmBypassRetryTicks.Remove(key);
            }

            preparedEmployeeDoorApproaches.Remove(employee.Id);
        }

        /// <summary>
        /// Besides prewarm state, drops the inbound transition chain, the return index and the last
        /// transitions that RecordEmployeeCommuteTransition builds, so the next commute records
        /// from scratch.
        /// </summary>
        private void ClearEmployeeCommuteRoutePlan(EmployeeState employee)
        {
            ClearEmployeeCommutePrewarmForEmployee(employee);
            inboundEmployeeCommuteTransitions.Remove(employee.Id);
            employeeReturnCommuteTransitionIndices.Remove(employee.Id);
            foreach (string key in lastEmployeeCommuteTransitions.Keys
                .Where(key => key.StartsWith(employee.Id + ":", StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                lastEmployeeCommuteTransitions.Remove(key);
            }
        }

        /// <summary>
        /// Clears commute state for every employee at once. Path, offscreen and stall state are not
        /// touched here.
        /// </summary>
        private void ClearAllEmployeeCommuteRuntimeState()
        {
            employeeCommutePrewarmQueue.Clear();
            readyEmployeeCommutePrewarms.Clear();
            employeeCommutePrewarmBypassRetryTicks.Clear();
            preparedEmployeeDoorApproaches.Clear();
            inboundEmployeeCommuteTransitions.Clear();
            employeeReturnCommuteTransitionIndices.Clear();
            lastEmployeeCommuteTransitions.Clear();
        }

        /// <summary>
        /// A StartedTick of -1 and a duration of 0 mark the route as inactive, and with a zero
        /// duration GetProjectedOffscreenEmployeeRouteIndex returns 0.
        /// </summary>
        private void ClearOffscreenEmployeeRoute(EmployeeState employee)
        {
            employee.OffscreenRouteActive = false;
            employee.OffscreenRouteLocationName = "";
            employee.OffscreenRoutePhase = "";
            employee.OffscreenRouteStartTile = Point.Zero;
            employee.OffscreenRouteTargetTile = Point.Zero;
            employee.OffscreenRouteStartedTick = -1;
            employee.OffscreenRouteDurationTicks = 0;
            employee.OffscreenRoutePathCount = 0;
            employee.OffscreenRouteRetryCount = 0;
        }

        /// <summary>
        /// Logs at most once per cooldown for each combination of id, phase, location, target and
        /// pathCount, so a different path length logs again at once. Map size comes from the first
        /// layer and is 0×0 without a map, and paths longer than
        /// EmployeeLongOffscreenRouteNodeThreshold log at Warn.
        /// </summary>
        private void LogLongOffscreenEmployeeRoute(EmployeeState employee, GameLocation location, Point from, Point target, int pathCount)
        {
            int width = location.map?.Layers[0].LayerWidth ?? 0;
            int height = location.map?.Layers[0].LayerHeight ?? 0;
            string logKey = $"{employee.Id}:{employee.Phase}:{location.NameOrUniqueName}:{target}:{pathCount}";
            if (nextLongEmployeeOffscreenRouteLogTicks.TryGetValue(logKey, out int nextTick)
                && services.WorldSimulationClock.Tick < nextTick)
            {
                return;
            }

            nextLongEmployeeOffscreenRouteLogTicks[logKey] = services.WorldSimulationClock.Tick + EmployeeLongOffscreenRouteLogCooldownTicks;
            LogLevel level = pathCount > EmployeeLongOffscreenRouteNodeThreshold ? LogLevel.Warn : LogLevel.Info;
            services.Monitor.Log($"COS long offscreen employee route shortcut: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, from={from}, target={target}, pathCount={pathCount}, map={width}x{height}, routeIntent={employee.RouteIntent}", level);
        }

        /// <summary>
        /// A cached step is returned as is, and a pending failure retry tick returns null without
        /// searching. On success the step is cached and all failure tracking for the key is
        /// cleared.
        /// </summary>
        private EmployeeRouteStepState? ResolveEmployeeRouteStep(GameLocation start, GameLocation destination, NPC npc, EmployeeState employee)
        {
            string cacheKey = GetEmployeeRouteStepCacheKey(start, destination, npc.TilePoint);
            if (routeStepCache.TryGetValue(cacheKey, out EmployeeRouteStepState cached))
            {
                return cached;
            }

            if (routeStepFailureRetryTicks.TryGetValue(cacheKey, out int retryTick) && services.WorldSimulationClock.Tick < retryTick)
            {
                return null;
            }

            // FindNextEmployeeRouteStep may set this flag when it defers building a path. It is
            // cleared first so a stale value cannot apply, and a deferred result returns null
            // without recording a failure or a backoff.
            lastEmployeeRoutePathBuildDeferred = false;
            EmployeeRouteStepState? step = FindNextEmployeeRouteStep(start, destination, npc, employee);
            if (!step.HasValue)
            {
                if (lastEmployeeRoutePathBuildDeferred)
                {
                    return null;
                }

                CacheFailedEmployeeRouteStep(cacheKey);
                return null;
            }

            routeStepCache[cacheKey] = step.Value;
            routeStepFailureRetryTicks.Remove(cacheKey);
            routeStepFailureCounts.Remove(cacheKey);
            return step.Value;
        }

        /// <summary>
        /// Both topology fingerprints are part of the key, so a change to either location yields a
        /// new key and an old cached step is never reused. The start tile is included because the
        /// next step depends on where the NPC stands.
        /// </summary>
        private string GetEmployeeRouteStepCacheKey(GameLocation start, GameLocation destination, Point startTile)
        {
            ulong startTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(start);
            ulong destinationTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(destination);
            return $"{start.NameOrUniqueName}->{destination.NameOrUniqueName}:topology={startTopology:X16}-{destinationTopology:X16}:start={startTile.X},{startTile.Y}";
        }

        /// <summary>
        /// The delay is the base times 2^(min(count,4)−1), capped at RouteStepFailureMaxRetryTicks.
        /// For example, failures 1, 2 and 3 wait 1×, 2× and 4× the base, and the fourth and any
        /// later failure wait 8×.
        /// </summary>
        private void CacheFailedEmployeeRouteStep(string cacheKey)
        {
            int failureCount = routeStepFailureCounts.TryGetValue(cacheKey, out int previousFailureCount)
                ? previousFailureCount + 1
                : 1;
            routeStepFailureCounts[cacheKey] = failureCount;

            int retryDelayTicks = RouteStepFailureBaseRetryTicks;
            for (int i = 1; i < Math.Min(failureCount, 4); i++)
            {
                retryDelayTicks *= 2;
            }

            routeStepFailureRetryTicks[cacheKey] = services.WorldSimulationClock.Tick + Math.Min(RouteStepFailureMaxRetryTicks, retryDelayTicks);
        }

        private string GetEmployeeCommuteTransitionKey(EmployeeState employee, string phase)
        {
            return employee.Id + ":" + phase;
        }

        /// <summary>
        /// Stores the newest transition per "&lt;id&gt;:&lt;phase&gt;". During walking_store_door,
        /// each warp is appended to the inbound chain unless it is in the same warp cluster, within
        /// tolerance 2, as the last entry, so one door crossing is not recorded twice.
        /// </summary>
        private void RecordEmployeeCommuteTransition(EmployeeState employee, EmployeeCommuteTransition transition)
        {
            string phase = employee.Phase;
            lastEmployeeCommuteTransitions[GetEmployeeCommuteTransitionKey(employee, phase)] = transition;

            if (phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase))
            {
                if (!inboundEmployeeCommuteTransitions.TryGetValue(employee.Id, out List<EmployeeCommuteTransition>? chain))
                {
                    chain = new List<EmployeeCommuteTransition>();
                    inboundEmployeeCommuteTransitions[employee.Id] = chain;
                }

                if (chain.Count == 0 || !NpcRoutingAlgorithms.IsSameWarpTransitionCluster(
                    transition.FromLocationName,
                    transition.ExitTile.X,
                    transition.ExitTile.Y,
                    transition.ToLocationName,
                    transition.LandingTile.X,
                    transition.LandingTile.Y,
                    chain[^1].FromLocationName,
                    chain[^1].ExitTile.X,
                    chain[^1].ExitTile.Y,
                    chain[^1].ToLocationName,
                    chain[^1].LandingTile.X,
                    chain[^1].LandingTile.Y,
                    2))
                {
                    chain.Add(transition);
                }

                return;
            }

            // During returning_home, a missing chain, a missing index or an index out of range all
            // return silently.
            if (!phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)
                || !inboundEmployeeCommuteTransitions.TryGetValue(employee.Id, out List<EmployeeCommuteTransition>? returnChain)
                || !employeeReturnCommuteTransitionIndices.TryGetValue(employee.Id, out int returnIndex)
                || returnIndex < 0
                || returnIndex >= returnChain.Count)
            {
                return;
            }

            EmployeeCommuteTransition expected = returnChain[returnIndex];
            // The return must undo the expected inbound warp. Any other warp drops the index, so
            // later calls stop steering by the chain.
            if (!NpcRoutingAlgorithms.IsReciprocalWarpTransition(
                transition.FromLocationName,
                transition.ExitTile.X,
                transition.ExitTile.Y,
                transition.ToLocationName,
                transition.LandingTile.X,
                transition.LandingTile.Y,
                expected.FromLocationName,
                expected.ExitTile.X,
                expected.ExitTile.Y,
                expected.ToLocationName,
                expected.LandingTile.X,
                expected.LandingTile.Y,
                2))
            {
                employeeReturnCommuteTransitionIndices.Remove(employee.Id);
                services.Monitor.Log($"COS employee return commute plan fallback: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, expected={expected.ToLocationName}->{expected.FromLocationName}, actual={transition.FromLocationName}->{transition.ToLocationName}", LogLevel.Info);
                return;
            }

            // A match at index 0 means the whole chain has been retraced, so the index is removed.
            // Otherwise it moves one entry back toward the start of the commute.
            if (returnIndex == 0)
            {
                employeeReturnCommuteTransitionIndices.Remove(employee.Id);
            }
            else
            {
                employeeReturnCommuteTransitionIndices[employee.Id] = returnIndex - 1;
            }
        }

        /// <summary>
        /// Suggests the location the expected inbound warp came from. The current location must be
        /// that warp's destination with an unchanged topology fingerprint, and its source must
        /// still exist with a matching fingerprint. Any mismatch removes the index, so later calls
        /// return null for the rest of this return.
        /// </summary>
        private string? GetPreferredEmployeeReturnNextLocation(EmployeeState employee, GameLocation current)
        {
            if (!employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)
                || !inboundEmployeeCommuteTransitions.TryGetValue(employee.Id, out List<EmployeeCommuteTransition>? chain)
                || !employeeReturnCommuteTransitionIndices.TryGetValue(employee.Id, out int index)
                || index < 0
                || index >= chain.Count)
            {
                return null;
            }

            EmployeeCommuteTransition expected = chain[index];
            if (!expected.ToLocationName.Equals(current.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                || expected.ToTopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(current))
            {
                employeeReturnCommuteTransitionIndices.Remove(employee.Id);
                return null;
            }

            GameLocation? previous = Game1.getLocationFromName(expected.FromLocationName);
            if (previous == null || expected.FromTopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(previous))
            {
                employeeReturnCommuteTransitionIndices.Remove(employee.Id);
                return null;
            }

            return expected.FromLocationName;
        }

        /// <summary>
        /// True when taking the step's exit tile would reverse the last transition recorded for the
        /// current phase, judged with tolerance 2. Returns false when nothing has been recorded or
        /// the step's exit cannot be resolved into a transition.
        /// </summary>
        private bool IsReciprocalEmployeeCommuteStep(EmployeeState employee, GameLocation current, NPC npc, EmployeeRouteStepState step)
        {
            if (!lastEmployeeCommuteTransitions.TryGetValue(GetEmployeeCommuteTransitionKey(employee, employee.Phase), out EmployeeCommuteTransition previous))
            {
                return false;
            }

            if (!TryResolveEmployeeCommuteTransition(current, step.ExitTile, npc, out EmployeeCommuteTransition candidate))
            {
                return false;
            }

            return NpcRoutingAlgorithms.IsReciprocalWarpTransition(
                candidate.FromLocationName,
                candidate.ExitTile.X,
                candidate.ExitTile.Y,
                candidate.ToLocationName,
                candidate.LandingTile.X,
                candidate.LandingTile.Y,
                previous.FromLocationName,
                previous.ExitTile.X,
                previous.ExitTile.Y,
                previous.ToLocationName,
                previous.LandingTile.X,
                previous.LandingTile.Y,
                2);
        }
    }
}
