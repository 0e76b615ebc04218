/*
 * Simulates customer NPC walks that the player cannot see: instead of driving the NPC tile by
 * tile, it freezes the NPC and records a protected route (path nodes, start tick, planned
 * duration). Later it reveals the NPC at the tile that elapsed time projects along that path.
 * TryStartDistantRouteCursor reuses the remaining part of an existing path, and
 * TryStartUnseenRouteSegment plans a fresh one. Both hand off to StartOffscreenProtectedRoute.
 * RevealOffscreenCustomerRoute ends the simulation and hands movement back to visible routing. The
 * activePathTargets, activePathLocations and activePathReasons dictionaries are shared per
 * GetPathKey. The rest of the file holds slow-operation logging, a border drawer and debug
 * stress-session control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Turns the rest of the NPC's current path into a protected offscreen route, starting at
        /// the NPC's place on that path. It returns true when the move was taken over, including
        /// when no steps remain. It returns false when the caller must keep routing normally.
        /// </summary>
        private bool TryStartDistantRouteCursor(MirrorCustomerState state, NPC npc, GameLocation location, Point requestedTarget, MirrorCustomerPhase phase, string reason)
        {
            // The route must be in a shortcut phase and not already offscreen, with a non-zero
            // target, at least two path nodes and the NPC standing on the map.
            if (!CanShortcutLongOffscreenRoute(phase)
                || state.OffscreenRouteActive
                || requestedTarget == Point.Zero
                || state.PathNodes.Count < 2
                || !location.isTileOnMap(npc.TilePoint.ToVector2()))
            {
                return false;
            }

            // With a player in the same location, a jump near the viewport would be visible, so
            // the route is refused. With no player there, the viewport is not checked at all.
            bool playerInLocation = location.farmers.Any();
            if (playerInLocation && IsRouteTileNearViewport(npc.TilePoint))
            {
                return false;
            }

            string pathKey = GetPathKey(state, phase);
            var target = requestedTarget;
            // Keeps the destination already recorded for this path key when it belongs to the same
            // location (case-insensitive), instead of the newly requested target.
            if (activePathTargets.TryGetValue(pathKey, out var sourceRouteTarget)
                && sourceRouteTarget != Point.Zero
                && activePathLocations.TryGetValue(pathKey, out var sourceRouteLocation)
                && sourceRouteLocation.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                target = sourceRouteTarget;
            }
            // -1 means the NPC is neither on nor close to any node of its path.
            int cursor = GetRouteCursorIndexForTile(state, npc.TilePoint);
            if (cursor < 0)
            {
                return false;
            }

            var suffix = state.PathNodes.Skip(cursor).ToList();
            if (suffix.Count == 0)
            {
                return false;
            }

            // If the NPC sits beside the matched node rather than on it, its real tile is put
            // first so the route starts where it stands. For example, with 10 nodes and cursor 7
            // the suffix has 3 nodes; if the NPC is off node 7 it grows to 4, giving count 3.
            if (suffix[0] != npc.TilePoint)
            {
                suffix.Insert(0, npc.TilePoint);
            }

            // count is the number of steps, not nodes. Zero means the NPC is already at the last
            // node, so it reports success without starting a route.
            var count = Math.Max(0, suffix.Count - 1);
            if (count == 0)
            {
                return true;
            }

            var manager = services.CustomerPaths.ForLocation(location);
            state.PathPlanId = Guid.NewGuid().ToString("N");
            state.PathSegmentKind = $"{manager.Domain}:{phase}:distant-cursor";
            // Index 0 matches the suffix, which StartOffscreenProtectedRoute stores as the new
            // PathNodes.
            state.PathNodeIndex = 0;
            state.PathBlockedTicks = 0;
            state.PathReplanCount++;
            state.RouteIntent = $"domain={manager.Domain};target={target};resolved={target};driver=offscreen-cursor;reason={reason};cursor={cursor}/{state.PathNodes.Count}";
            activePathTargets[pathKey] = target;
            activePathLocations[pathKey] = location.NameOrUniqueName;
            // StartOffscreenProtectedRoute then writes its own reason under the key for
            // state.Phase.
            activePathReasons[pathKey] = $"offscreen-cursor target={target} cursor={cursor}/{state.PathNodes.Count} count={count} reason={reason}";
            StartOffscreenProtectedRoute(state, npc, location, npc.TilePoint, target, count, suffix);
            ResetRouteStall(state);
            // Clears the failure count for this key now that a route is running.
            pathFailureCounts.Remove(pathKey);

            // The id is cut to at most 8 characters; Math.Min keeps shorter ids from throwing.
            services.Monitor.Log(
                $"COS customer route cursor kept offscreen: " +
                $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, target={target}, cursor={cursor}/{state.PathNodes.Count}, " +
                $"count={count}, playerInLocation={playerInLocation}, reason={reason}",
                LogLevel.Trace);
            return true;
        }

        /// <summary>
        /// Finds the path index that matches a tile. It first searches forward from the current
        /// PathNodeIndex, then backward. Next it accepts the current node if it lies within one
        /// Manhattan step, and finally the nearest node overall if within two. Example: nodes
        /// (0,0),(1,0),(2,0),(3,0) with index 1 and tile (3,1). There is no exact match, and node 1
        /// is 3 away, so the nearest node, index 3 at distance 1, wins.
        /// </summary>
        private int GetRouteCursorIndexForTile(MirrorCustomerState state, Point tile)
        {
            // The clamp keeps the start valid when the index has run past the end. With an empty
            // list it is 0 and both loops do nothing.
            int searchStart = Math.Clamp(state.PathNodeIndex, 0, Math.Max(0, state.PathNodes.Count - 1));
            for (int i = searchStart; i < state.PathNodes.Count; i++)
            {
                if (state.PathNodes[i] == tile)
                {
                    return i;
                }
            }

            for (int i = searchStart - 1; i >= 0; i--)
            {
                if (state.PathNodes[i] == tile)
                {
                    return i;
                }
            }

            // The count check keeps an empty list from being indexed.
            if (state.PathNodes.Count > 0 && Distance(state.PathNodes[searchStart], tile) <= 1)
            {
                return searchStart;
            }

            int bestIndex = -1;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < state.PathNodes.Count; i++)
            {
                int distance = Distance(state.PathNodes[i], tile);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            // An empty list leaves bestDistance at int.MaxValue, so it returns -1.
            return bestDistance <= 2 ? bestIndex : -1;
        }

        /// <summary>
        /// Plans a new path from the NPC to the target and runs it as a protected offscreen route.
        /// Unlike the cursor variant, it refuses whenever any farmer is in the location, and when
        /// the NPC is already within one tile of the target.
        /// </summary>
        private bool TryStartUnseenRouteSegment(
            MirrorCustomerState state,
            NPC npc,
            GameLocation location,
            Point target,
            MirrorCustomerPhase phase,
            string reason)
        {
            if (!CanShortcutLongOffscreenRoute(phase)
                || state.OffscreenRouteActive
                || location.farmers.Any()
                || target == Point.Zero
                || Distance(npc.TilePoint, target) <= 1
                || !location.isTileOnMap(npc.TilePoint.ToVector2())
                || !location.isTileOnMap(target.ToVector2())
                || !IsSafePathEndpoint(location, target, npc))
            {
                return false;
            }

            string pathKey = GetPathKey(state, phase);
            // The search is capped by MaxPathSearchIterations. A null or empty result means no
            // route, and the caller keeps normal routing.
            var path = TryFindCustomerPath(location, npc.TilePoint, target, npc, MaxPathSearchIterations, state.Id, true, null, "");
            if (path == null || path.Count == 0)
            {
                return false;
            }

            // The NPC's own tile is removed from the path. If nothing is left, the NPC is already
            // there and the call counts as handled.
            TrimCurrentTileFromPath(path, npc.TilePoint);
            if (path.Count == 0)
            {
                return true;
            }

            // The node list starts with the NPC's tile so that projected index 0 is the start
            // position. count is the number of steps after it.
            var nodes = new List<Point> { npc.TilePoint };
            nodes.AddRange(path);
            int count = path.Count;
            var manager = services.CustomerPaths.ForLocation(location);
            // Drops any game movement controllers and halts the NPC so nothing moves it while the
            // route is simulated.
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            npc.Halt();

            state.PathPlanId = Guid.NewGuid().ToString("N");
            state.PathSegmentKind = $"{manager.Domain}:{phase}";
            state.PathNodes = nodes;
            state.PathNodeIndex = 0;
            state.PathBlockedTicks = 0;
            state.PathReplanCount++;
            state.RouteIntent = $"domain={manager.Domain};target={target};resolved={target};driver=offscreen-intent;reason={reason}";
            activePathTargets[pathKey] = target;
            activePathLocations[pathKey] = location.NameOrUniqueName;
            activePathReasons[pathKey] = $"offscreen-intent target={target} count={count} reason={reason}";
            StartOffscreenProtectedRoute(state, npc, location, npc.TilePoint, target, count, nodes);
            ResetRouteStall(state);
            pathFailureCounts.Remove(pathKey);
            return true;
        }

        /// <summary>
        /// Picks an endpoint for an unseen route. Point.Zero stays Point.Zero as "no target", and a
        /// safe endpoint is returned unchanged. Otherwise a nearby walkable, unoccupied tile is
        /// looked up.
        /// </summary>
        private Point ResolveCheapUnseenRouteTarget(GameLocation location, Point target, Character character)
        {
            if (target == Point.Zero)
            {
                return Point.Zero;
            }

            if (IsSafePathEndpoint(location, target, character))
            {
                return target;
            }

            return FindNearbyWalkableUnoccupiedWithMovement(location, target, character);
        }

        /// <summary>
        /// Marks the customer as on a protected offscreen route and stores the start tile, target,
        /// start tick and planned duration that the reveal later uses. When nodes are given they
        /// are copied into a new PathNodes list with the index reset. Otherwise the existing
        /// PathNodes are kept for projection.
        /// </summary>
        private void StartOffscreenProtectedRoute(
            MirrorCustomerState state,
            NPC npc,
            GameLocation location,
            Point start,
            Point target,
            int pathCount,
            IReadOnlyList<Point>? pathNodes = null)
        {
            // The key comes from state.Phase, not from any phase the caller passed.
            var pathKey = GetPathKey(state, state.Phase);
            // Logged before the state changes, so the log shows the caller's RouteIntent.
            LogLongOffscreenRoute(state, location, start, target, pathCount);

            state.OffscreenRouteActive = true;
            state.OffscreenRouteLocationName = location.NameOrUniqueName;
            state.OffscreenRoutePhase = state.Phase.ToString();
            state.OffscreenRouteStartTile = start;
            state.OffscreenRouteTargetTile = target;
            // The reveal measures elapsed time from this tick on the same simulation clock.
            state.OffscreenRouteStartedTick = services.WorldSimulationClock.Tick;
            state.OffscreenRouteDurationTicks = CalculateOffscreenRouteDurationTicks(npc, pathCount);
            state.OffscreenRoutePathCount = pathCount;
            state.OffscreenRouteRetryCount = 0;
            if (pathNodes != null && pathNodes.Count > 0)
            {
                state.PathNodes = pathNodes.ToList();
                state.PathNodeIndex = 0;
            }

            // The NPC is halted again here, so routes started from either entry point are frozen
            // the same way.
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            npc.Halt();
            activePathReasons[pathKey] = $"offscreen-segment-protected target={target} count={pathCount} duration={state.OffscreenRouteDurationTicks}";

            services.Monitor.Log(
                $"COS offscreen customer route segment protected: " +
                $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, " +
                $"loc={location.NameOrUniqueName}, from={start}, target={target}, pathCount={pathCount}, " +
                $"durationTicks={state.OffscreenRouteDurationTicks}",
                LogLevel.Trace);
        }

        /// <summary>
        /// Estimates walking time. Ticks per tile is the tile size divided by speed plus added
        /// speed (at least 1), rounded up. With a 64-pixel tile and speed 2 that is 32 ticks per
        /// tile, so 10 steps take 320 ticks. A pathCount of 0 counts as one step, and the product
        /// is computed in long and capped at int.MaxValue.
        /// </summary>
        private static int CalculateOffscreenRouteDurationTicks(NPC npc, int pathCount)
        {
            float speed = Math.Max(1f, npc.speed + npc.addedSpeed);
            int ticksPerTile = Math.Max(1, (int)MathF.Ceiling(Game1.tileSize / speed));
            long duration = (long)Math.Max(1, pathCount) * ticksPerTile;
            return duration > int.MaxValue ? int.MaxValue : (int)duration;
        }

        /// <summary>
        /// Ends an active offscreen route, but only when the given location is the one the route
        /// was started in. The NPC is placed at the projected tile and moving is resumed with
        /// visible routing.
        /// </summary>
        private void RevealOffscreenCustomerRoute(MirrorCustomerState state, NPC npc, GameLocation location)
        {
            if (!state.OffscreenRouteActive
                || !state.OffscreenRouteLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int projectedPathIndex = GetProjectedOffscreenRouteIndex(state);
            Point projectedTile = GetProjectedOffscreenRouteTile(state);
            // The projected tile may be blocked, so a nearby safe node is searched. If none is
            // found, the route is dropped and a normal path to the same target is requested.
            if (!TryGetSafeOffscreenCustomerRouteTile(state, npc, location, projectedPathIndex, out projectedTile, out projectedPathIndex))
            {
                // The target is read before ClearOffscreenRoute resets it to Point.Zero.
                var unsafeTarget = state.OffscreenRouteTargetTile;
                ClearOffscreenRoute(state);
                if (unsafeTarget != Point.Zero)
                {
                    EnsurePath(state, npc, unsafeTarget, state.Phase);
                }
                return;
            }
            if (projectedTile != Point.Zero && location.isTileOnMap(projectedTile.ToVector2()))
            {
                npc.setTileLocation(projectedTile.ToVector2());
                // The index is clamped so a result from an empty path list stays 0.
                state.PathNodeIndex = Math.Clamp(projectedPathIndex, 0, Math.Max(0, state.PathNodes.Count - 1));
                TrackCustomerRoutePosition(state, npc);
            }

            Point drivingTarget = state.OffscreenRouteTargetTile;
            int elapsed = Math.Max(0, services.WorldSimulationClock.Tick - state.OffscreenRouteStartedTick);
            string pathKey = GetPathKey(state, state.Phase);

            services.Monitor.Log(
                $"COS offscreen customer route revealed: " +
                $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, loc={location.NameOrUniqueName}, " +
                $"projected={projectedTile}, target={drivingTarget}, elapsedTicks={elapsed}, plannedTicks={state.OffscreenRouteDurationTicks}",
                LogLevel.Info);

            // Clears the route, plus the adjacent prewarm and probe timers for this customer and
            // location.
            ClearOffscreenRoute(state);
            routeAdjacentPrewarmTicks.Remove(GetAdjacentPrewarmKey(state, location));
            nextRouteAdjacentProbeTicks.Remove(GetAdjacentPrewarmKey(state, location));
            activePathReasons[pathKey] = $"offscreen-segment-revealed routeWork=reveal lod=visible projected={projectedTile} target={drivingTarget}";
            // A returning customer inside its anchor location gets a return plan 3 ticks later
            // instead of an immediate visible route.
            if (state.Phase == MirrorCustomerPhase.ReturningToRealNpc
                && state.ReturnAnchorLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                returnRoutePlanReadyTicks[state.Id] = services.WorldSimulationClock.Tick + 3;
                LogReturnRoutePlan(state, npc, $"revealed-delay-controller projected={projectedTile} target={drivingTarget}");
                return;
            }

            // If the NPC has not reached the target, a visible route slice is tried first, with a
            // normal path request as the fallback.
            if (drivingTarget != Point.Zero && projectedTile != drivingTarget)
            {
                if (!TryStartVisibleRouteSlice(state, npc, location, drivingTarget, state.Phase, "offscreen-reveal"))
                {
                    EnsurePath(state, npc, drivingTarget, state.Phase);
                }
            }
        }

        /// <summary>
        /// With no nodes it falls back to the start tile. Otherwise it returns the node at the
        /// time-projected index.
        /// </summary>
        private Point GetProjectedOffscreenRouteTile(MirrorCustomerState state)
        {
            if (state.PathNodes.Count == 0)
            {
                return state.OffscreenRouteStartTile;
            }

            int index = GetProjectedOffscreenRouteIndex(state);
            return state.PathNodes[Math.Clamp(index, 0, state.PathNodes.Count - 1)];
        }

        /// <summary>
        /// Searches the path for a walkable tile near the projected index, alternating outward up
        /// to 6 nodes, and limited by the path length. At each distance the forward node is checked
        /// before the backward one, so progress wins ties. Example: projected 5 with node 5 blocked
        /// gives 6 if it is safe, else 4.
        /// </summary>
        private bool TryGetSafeOffscreenCustomerRouteTile(
            MirrorCustomerState state,
            NPC npc,
            GameLocation location,
            int projectedIndex,
            out Point tile,
            out int resolvedIndex)
        {
            tile = Point.Zero;
            resolvedIndex = projectedIndex;

            // With no path nodes, only the recorded start tile can be used.
            if (state.PathNodes.Count == 0)
            {
                if (IsOffscreenCustomerRouteTileSafe(location, state.OffscreenRouteStartTile, npc))
                {
                    tile = state.OffscreenRouteStartTile;
                    resolvedIndex = 0;
                    return true;
                }
                return false;
            }

            projectedIndex = Math.Clamp(projectedIndex, 0, state.PathNodes.Count - 1);
            int maxSearch = Math.Min(6, state.PathNodes.Count - 1);
            for (int offset = 0; offset <= maxSearch; offset++)
            {
                int forward = projectedIndex + offset;
                if (forward < state.PathNodes.Count
                    && IsOffscreenCustomerRouteTileSafe(location, state.PathNodes[forward], npc))
                {
                    tile = state.PathNodes[forward];
                    resolvedIndex = forward;
                    return true;
                }

                int back = projectedIndex - offset;
                if (offset > 0
                    && back >= 0
                    && IsOffscreenCustomerRouteTileSafe(location, state.PathNodes[back], npc))
                {
                    tile = state.PathNodes[back];
                    resolvedIndex = back;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Point.Zero is treated as "no tile" and is never safe. A tile must also be on the map and
        /// walkable for this NPC according to the store service.
        /// </summary>
        private bool IsOffscreenCustomerRouteTileSafe(GameLocation location, Point tile, NPC npc)
        {
            return tile != Point.Zero
                && location.isTileOnMap(tile.ToVector2())
                && services.Store.IsNpcPathTileWalkable(location, tile, npc);
        }

        /// <summary>
        /// Drops the current route for the customer's phase after a fixed obstacle is found. A
        /// retry is set for the next tick, and the blocked tile and target are recorded as the
        /// reason.
        /// </summary>
        private void InvalidateOffscreenCustomerRouteForStaticObstacle(MirrorCustomerState state, Point blockedTile)
        {
            MirrorCustomerPhase phase = state.Phase;
            // The target is read before ClearPathForPhase runs.
            Point target = state.OffscreenRouteTargetTile;
            string key = GetPathKey(state, phase);

            ClearPathForPhase(state, phase, resetProtectedMovement: false);
            nextPathRetryTicks[key] = services.WorldSimulationClock.Tick + 1;
            activePathReasons[key] = $"offscreen-static-obstacle blocked={blockedTile} target={target}";
            state.LastRouteFailureReason = $"offscreen-static-obstacle blocked={blockedTile} target={target}";
        }

        /// <summary>
        /// Maps elapsed time to a node index: progress is elapsed divided by duration, clamped to
        /// 0..1, multiplied by the last index and floored. Example: 11 nodes, duration 320 and
        /// elapsed 160 give 0.5 × 10 = 5. Once elapsed passes the duration, it stays on the last
        /// node.
        /// </summary>
        private int GetProjectedOffscreenRouteIndex(MirrorCustomerState state)
        {
            if (state.PathNodes.Count == 0 || state.OffscreenRouteDurationTicks <= 0)
            {
                return 0;
            }

            int elapsed = Math.Max(0, services.WorldSimulationClock.Tick - state.OffscreenRouteStartedTick);
            float progress = MathHelper.Clamp((float)elapsed / state.OffscreenRouteDurationTicks, 0f, 1f);
            int index = (int)MathF.Floor(progress * (state.PathNodes.Count - 1));
            return Math.Clamp(index, 0, state.PathNodes.Count - 1);
        }

        /// <summary>
        /// Puts every offscreen field back to its idle value (start tick -1, empty names,
        /// Point.Zero tiles). PathNodes is not touched.
        /// </summary>
        private void ClearOffscreenRoute(MirrorCustomerState state)
        {
            state.OffscreenRouteActive = false;
            state.OffscreenRouteLocationName = "";
            state.OffscreenRoutePhase = "";
            state.OffscreenRouteStartTile = Point.Zero;
            state.OffscreenRouteTargetTile = Point.Zero;
            state.OffscreenRouteStartedTick = -1;
            state.OffscreenRouteDurationTicks = 0;
            state.OffscreenRoutePathCount = 0;
            state.OffscreenRouteRetryCount = 0;
        }

        /// <summary>
        /// Only these three phases may have their walking replaced by an offscreen simulation.
        /// </summary>
        private static bool CanShortcutLongOffscreenRoute(MirrorCustomerPhase phase)
        {
            return phase == MirrorCustomerPhase.WalkingToStoreDoor
                || phase == MirrorCustomerPhase.EnteringStore
                || phase == MirrorCustomerPhase.Spawning;
        }

        /// <summary>
        /// Logs a long simulated route at most once per 900 ticks for each mix of customer, phase,
        /// location, target and path length. The map size comes from the first layer and reads 0x0
        /// when there is no map.
        /// </summary>
        private void LogLongOffscreenRoute(MirrorCustomerState state, GameLocation location, Point from, Point target, int pathCount)
        {
            int mapWidth = location.map?.Layers[0].LayerWidth ?? 0;
            int mapHeight = location.map?.Layers[0].LayerHeight ?? 0;
            string key = $"{state.Id}:{state.Phase}:{location.NameOrUniqueName}:{target}:{pathCount}";
            if (nextLongOffscreenRouteLogTicks.TryGetValue(key, out var nextLogTick)
                && services.WorldSimulationClock.Tick < nextLogTick)
            {
                return;
            }

            nextLongOffscreenRouteLogTicks[key] = services.WorldSimulationClock.Tick + 900;

            services.Monitor.Log(
                $"COS long offscreen customer route simulated: " +
                $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, loc={location.NameOrUniqueName}, " +
                $"from={from}, target={target}, pathCount={pathCount}, map={mapWidth}x{mapHeight}, routeIntent={state.RouteIntent}",
                LogLevel.Info);
        }

        /// <summary>
        /// Manhattan distance in tiles; the path and distance checks in this file use it.
        /// </summary>
        private static int Distance(Point a, Point b)
        {
            return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
        }

        /// <summary>
        /// Draws an outline from four filled strips cut from one stretched texture: top, bottom,
        /// left and right. The corners are drawn twice.
        /// </summary>
        private void DrawBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
        {
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        /// <summary>
        /// Warns only when diagnostics exist, the probe has run past the slow threshold, and the
        /// diagnostics object's own interval check allows another message.
        /// </summary>
        private void MaybeLogSourceRouteProbeProgress(CustomerSourceRouteDiagnostics? diagnostics, string reason)
        {
            if (diagnostics == null || diagnostics.ElapsedMilliseconds < SourceRouteSlowWarningMs || !diagnostics.ShouldLogProgress(SourceRouteProbeWarningInterval, SourceRouteVerySlowWarningMs))
            {
                return;
            }

            services.Monitor.Log($"COS customer source route probe still running: reason={reason}, diagnostics={diagnostics.GetSummary()}", LogLevel.Warn);
        }

        /// <summary>
        /// Stops the caller's stopwatch whether or not anything is logged; the warning fires at 100
        /// ms or more.
        /// </summary>
        private void LogCustomerOperationIfSlow(string operation, Stopwatch stopwatch, string detail)
        {
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds < 100)
            {
                return;
            }

            services.Monitor.Log(
                $"COS customer slow operation: op={operation}, elapsedMs={stopwatch.ElapsedMilliseconds}, {detail}",
                LogLevel.Warn);
        }

        /// <summary>
        /// Same 100 ms rule, and also reports the customer counts from the save and from runtime.
        /// </summary>
        private void LogCustomerUpdateAllIfSlow(Stopwatch stopwatch, int customerCount)
        {
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds < 100)
            {
                return;
            }

            services.Monitor.Log(
                $"COS customer slow operation: op=customer-update-all, elapsedMs={stopwatch.ElapsedMilliseconds}, " +
                $"customers={customerCount}, active={services.Save.Current.MirrorCustomers.Count}, runtime={runtimeCustomers.Count}",
                LogLevel.Warn);
        }

        /// <summary>
        /// Uses the CustomerSpawnStageWarningMs threshold instead of a fixed 100 ms.
        /// </summary>
        private void LogCustomerSpawnStageIfSlow(string stage, Stopwatch stopwatch, string detail)
        {
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds < CustomerSpawnStageWarningMs)
            {
                return;
            }

            services.Monitor.Log(
                $"COS customer spawn stage slow: stage={stage}, elapsedMs={stopwatch.ElapsedMilliseconds}, {detail}",
                LogLevel.Warn);
        }

        /// <summary>
        /// Warns about single customer updates taking 50 ms or more. The same phase change,
        /// location and target is reported at most once per 300 ticks.
        /// </summary>
        private void LogCustomerUpdateIfSlow(
            MirrorCustomerState state,
            NPC npc,
            Stopwatch stopwatch,
            MirrorCustomerPhase phaseBefore,
            string locationBefore,
            Point tileBefore,
            CustomerUpdateTiming timing)
        {
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds < 50)
            {
                return;
            }

            string activePathKey = GetPathKey(state, state.Phase);
            // Reads Point.Zero when there is no active target for this key.
            Point activeTarget = activePathTargets.GetValueOrDefault(activePathKey);
            var key = $"{state.Id}:{phaseBefore}->{state.Phase}:{npc.currentLocation?.NameOrUniqueName}:{activeTarget}";
            if (nextCustomerSlowUpdateLogTicks.TryGetValue(key, out var nextLogTick)
                && services.WorldSimulationClock.Tick < nextLogTick)
            {
                return;
            }

            nextCustomerSlowUpdateLogTicks[key] = services.WorldSimulationClock.Tick + 300;

            services.Monitor.Log(
                $"COS customer slow update: elapsedMs={stopwatch.ElapsedMilliseconds}, " +
                $"stages=[snapshot={ToStopwatchMilliseconds(timing.SnapshotTicks):0.###}ms,maintenance={ToStopwatchMilliseconds(timing.MaintenanceTicks):0.###}ms,route={ToStopwatchMilliseconds(timing.RouteTicks):0.###}ms,phase={ToStopwatchMilliseconds(timing.PhaseTicks):0.###}ms,tracking={ToStopwatchMilliseconds(timing.FinalTrackingTicks):0.###}ms], id={state.Id[..Math.Min(8, state.Id.Length)]}, " +
                $"realNpc={state.RealNpcName}, phase={phaseBefore}->{state.Phase}, " +
                $"loc={locationBefore}@{tileBefore}->{npc.currentLocation?.NameOrUniqueName}@{npc.TilePoint}, " +
                $"controller={(npc.controller == null ? "none" : "active")}, tempController={(npc.temporaryController == null ? "none" : "active")}, " +
                $"moving={npc.isMoving()}, activeTarget={activeTarget}, activeReason={activePathReasons.GetValueOrDefault(activePathKey, "-")}, " +
                $"routeIntent={state.RouteIntent}",
                LogLevel.Warn);
        }

        /// <summary>
        /// Returns raw stopwatch ticks since the given timestamp, never below zero.
        /// </summary>
        private static long GetElapsedStopwatchTicks(long startedTimestamp)
        {
            return Math.Max(0, Stopwatch.GetTimestamp() - startedTimestamp);
        }

        /// <summary>
        /// Converts using Stopwatch.Frequency, which is ticks per second. Example: at a frequency
        /// of 10,000,000, 25,000 ticks is 2.5 ms.
        /// </summary>
        private static double ToStopwatchMilliseconds(long stopwatchTicks)
        {
            return stopwatchTicks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Gets a store ready for a debug stress run. It works only on the host with a loaded world
        /// and an openable location. It resets the customer session, opens the store with spawn
        /// timers at zero, pauses automatic spawning, clears the debug failure counters and invites
        /// every potential customer NPC. The snapshot is captured before any check, so it is set
        /// even when false is returned.
        /// </summary>
        public bool TryPrepareDebugStressStore(out StoreRuntimeSnapshot snapshot, out string reason)
        {
            snapshot = StoreRuntimeSnapshot.Capture(services);
            reason = "";
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
            {
                reason = "world-not-ready-or-not-host";
                return false;
            }

            var locationName = ResolveManualDebugStoreLocation("");
            if (string.IsNullOrWhiteSpace(locationName))
            {
                reason = "no-openable-debug-location";
                return false;
            }

            ResetCustomerSession();
            var openStore = services.Store.OpenStoreInLocation(locationName);
            openStore.NextCustomerTime = 0;
            var data = services.Save.Current;
            data.CustomerAutoSpawnPaused = true;
            data.CustomerTraffic.SpawnPaused = true;
            data.CustomerTraffic.SpawnGapTimerSeconds = 0f;
            data.CustomerTraffic.LastSpawnSkipReason = "debug-stress";
            data.NextCustomerTime = 0;
            totalDebugPathFailureCount = 0;
            totalDebugRouteStepFailureCount = 0;
            InviteAllPotentialCustomerNpcsForDebug();
            return true;
        }

        /// <summary>
        /// A session id of zero or less yields nothing. Results are matched by session, and
        /// customer ids are de-duplicated without regard to case.
        /// </summary>
        public IReadOnlyCollection<string> GetDebugStressCustomerIds(int sessionId)
        {
            if (sessionId <= 0)
            {
                return Array.Empty<string>();
            }

            return debugCustomerTestResults.Values
                .Where(result => result.StressSessionId == sessionId && !string.IsNullOrWhiteSpace(result.CustomerId))
                .Select(result => result.CustomerId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Stops a stress session: its queued spawn requests are removed and its pending customers'
        /// results are marked failed at stress-stop. The session is then removed, and the active id
        /// is reset if it matched.
        /// </summary>
        public void CancelDebugStressSession(int sessionId, string reason)
        {
            if (sessionId <= 0)
            {
                return;
            }

            // The keys are copied with ToArray before removal so the dictionary is not changed
            // while it is being enumerated.
            foreach (var requestKey in pendingDebugSpawnRequests
                         .Where(pair => pair.Value.StressSessionId == sessionId)
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                pendingDebugSpawnRequests.Remove(requestKey);
            }

            if (debugStressSessions.TryGetValue(sessionId, out var session))
            {
                foreach (var customerId in session.PendingCustomerIds.ToArray())
                {
                    // Takes the first result with this customer id in any session, and changes it
                    // only while it is still pending.
                    var result = debugCustomerTestResults.Values
                        .FirstOrDefault(candidate => candidate.CustomerId.Equals(customerId, StringComparison.OrdinalIgnoreCase));
                    if (result != null && result.Status == "pending")
                    {
                        result.Status = "fail";
                        result.FailureStage = "stress-stop";
                        result.FailureDetail = reason;
                        result.CompletedTick = services.WorldSimulationClock.Tick;
                    }
                }

                session.PendingCustomerIds.Clear();
                session.PendingPrewarmCount = 0;
            }

            debugStressSessions.Remove(sessionId);
            if (activeDebugStressSessionId == sessionId)
            {
                activeDebugStressSessionId = 0;
            }
        }
    }
}
