/*
 * Moves customer NPCs along their planned routes in three ways: it keeps vanilla path controllers
 * configured and repairs ones that stall, it walks outdoor return routes by hand one MovePosition
 * step per call, and it simulates routes on maps nobody is watching by placing the NPC on a tile
 * projected from elapsed clock ticks, then hands control back to a short vanilla controller window
 * once the route can be seen. The activePathTargets, activePathLocations and activePathReasons
 * dictionaries share one key from GetPathKey(state, phase), and several steps here clear or
 * rewrite those entries together. Per-tick work budgets live in fields that UpdateRouteWorkFrame
 * resets on the first budget check of each world tick, so every budget method calls it before
 * reading the counters. Path builds follow a check-then-record order: CanStartCustomerPathBuild
 * before a build, RecordCustomerPathWork after it.
 */
using Microsoft.Xna.Framework;
using Netcode;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Pathfinding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Drops a vanilla controller that belongs to a different map. A path counts as stale only
        /// when a location was recorded for this phase's key and that name differs, ignoring case,
        /// from the NPC's current map. With no recorded location, the controller is left alone.
        /// </summary>
        private void ClearStaleControllerAfterMapChange(MirrorCustomerState state, NPC npc)
        {
            if (npc.controller == null || npc.currentLocation == null)
            {
                return;
            }

            string pathKey = GetPathKey(state, state.Phase);
            // Two cases return early: no location recorded for the key, or the recorded location
            // matches the current map.
            if (!activePathLocations.TryGetValue(pathKey, out string pathLocation)
                || pathLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            services.Monitor.Log($"COS cleared stale customer controller after map change: phase={state.Phase}, oldPathLoc={pathLocation}, currentLoc={npc.currentLocation.NameOrUniqueName}, tile={npc.TilePoint}", LogLevel.Trace);
            // The controller fields and all three dictionary entries for the key are cleared
            // together, so a later lookup never finds a target without its location or reason.
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            activePathTargets.Remove(pathKey);
            activePathLocations.Remove(pathKey);
            activePathReasons.Remove(pathKey);
            ResetRouteStall(state);
        }

        /// <summary>
        /// Runs on every call, with or without a controller, so the NPC never breaks objects it
        /// walks over.
        /// </summary>
        private void KeepPathActive(MirrorCustomerState state, NPC npc)
        {
            npc.willDestroyObjectsUnderfoot = false;

            if (npc.controller != null)
            {
                // Route settings are reapplied each time, so any change vanilla makes to those
                // controller fields is overwritten.
                ConfigureRouteController(state, npc);
                string pathKey = GetPathKey(state, state.Phase);
                // The controller is rebound to the current map only when no location was recorded
                // or the recorded one matches. A controller recorded for another map is left for
                // ClearStaleControllerAfterMapChange rather than being pointed at the wrong map.
                if (npc.currentLocation != null
                    && (!activePathLocations.TryGetValue(pathKey, out string controllerLocation)
                        || controllerLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)))
                {
                    npc.controller.location = npc.currentLocation;
                }

                // Math.Max only raises the timer, so a larger value already set elsewhere is kept.
                npc.forceUpdateTimer = Math.Max(npc.forceUpdateTimer, SourceRouteSlowWarningMs);
            }
        }

        /// <summary>
        /// Repairs a live controller that has already reached its current tile but still has that tile at the
        /// bottom of the path. Without this, vanilla can keep popping a distance-zero step and then stop calling
        /// MovePosition in later ticks.
        /// </summary>
        private bool TryDropStalledCurrentControllerTile(NPC npc)
        {
            // Null when the NPC has no controller, which falls into the early return below.
            Stack<Point>? controllerPath = npc.controller?.pathToEndPoint;
            if (controllerPath == null || controllerPath.Count <= 0)
            {
                return false;
            }

            // Acts only when the next step is the tile the NPC already occupies, the NPC is not
            // moving, and it sits within one pixel of that tile's origin.
            if (controllerPath.Peek() != npc.TilePoint
                || npc.isMoving()
                || !IsNpcPixelAlignedToCurrentTile(npc))
            {
                return false;
            }

            bool removedCurrentTile = false;
            // Pops every leading copy of the current tile. For example, a path of current,
            // current, B loses two entries and leaves B on top.
            while (controllerPath.Count > 0 && controllerPath.Peek() == npc.TilePoint)
            {
                controllerPath.Pop();
                removedCurrentTile = true;
            }

            if (!removedCurrentTile)
            {
                return false;
            }

            // An emptied path means the NPC is already at the end, so the controller is cleared
            // and the NPC halted. The method still returns true because the path was changed.
            if (controllerPath.Count == 0)
            {
                npc.controller = null;
                npc.temporaryController = null;
                npc.forceUpdateTimer = 0;
                npc.Halt();
            }

            return true;
        }

        /// <summary>
        /// Recovers stalled indoor route starts. A centered indoor controller can wait at pathToEndPoint.Peek()
        /// forever if the customer stands on misaligned pixels and the next step collides.
        /// </summary>
        private bool TryRecoverStalledMisalignedIndoorRouteStart(MirrorCustomerState state, NPC npc)
        {
            // Handles indoor maps only, and only when the NPC is idle with a path and is not
            // pixel-aligned. The aligned case belongs to TryDropStalledCurrentControllerTile.
            GameLocation? location = npc.currentLocation;
            Stack<Point>? controllerPath = npc.controller?.pathToEndPoint;
            if (location == null || location.IsOutdoors || controllerPath == null || controllerPath.Count == 0 || npc.isMoving() || IsNpcPixelAlignedToCurrentTile(npc))
            {
                return false;
            }

            Point currentTile = npc.TilePoint;
            Point nextTile = controllerPath.Peek();
            // The NPC must be about to leave its tile, and that tile must be one it can be placed
            // on and can start moving from, because recovery snaps it there.
            if (nextTile == currentTile || !IsSafePlacementTile(location, currentTile, npc) || !CanStartMovingFromTile(location, currentTile, npc))
            {
                return false;
            }

            // Falls back to the current facing when no direction can be taken from the two tiles.
            int frozenDirection = GetFacingTowardTile(currentTile, nextTile, npc.FacingDirection);
            Rectangle blockedTarget = npc.nextPosition(frozenDirection);
            // Recovery goes ahead only when the step from the NPC's actual, misaligned position
            // collides under pathfinding rules while the same step from the centered tile is
            // clear. This narrows recovery to stalls caused by the misalignment itself.
            if (!location.isCollidingPosition(blockedTarget, Game1.viewport, isFarmer: false, 0, glider: false, npc, pathfinding: true, projectile: false, ignoreCharacterRequirement: false, skipCollisionEffects: false) || !CanMoveTowardFromCenteredTile(location, currentTile, frozenDirection, npc))
            {
                return false;
            }

            Vector2 oldPosition = npc.Position;
            MirrorCustomerPhase phase = state.Phase;
            // Clears this phase's path state without clearing its string, then snaps the NPC onto
            // the tile and halts it, leaving it aligned with no moving controller.
            ClearPathForPhase(state, phase, clearString: false);
            npc.setTileLocation(currentTile.ToVector2());
            npc.Halt();
            state.LastRouteFailureReason = $"recovered-misaligned-indoor-route-start phase={phase} tile={currentTile}";
            activePathReasons[GetPathKey(state, phase)] = $"recovered-misaligned-indoor-route-start tile={currentTile}";
            // The NPC's position changed outside the normal movement step, so cached reservations
            // are invalidated.
            services.RuntimeRoutes.InvalidateReservations();
            // The id is shortened to at most eight characters; Math.Min keeps the slice in range
            // for shorter ids.
            services.Monitor.Log($"COS recovered stalled indoor route start: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={phase}, loc={location.NameOrUniqueName}, tile={currentTile}, oldPos={oldPosition}, newPos={npc.Position}, blockedNext={nextTile}, direction={frozenDirection}", LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Probes a move by temporarily placing the NPC on the given tile and map. Speed is forced
        /// to at least 1 so nextPosition actually moves the box. The step must be free under both
        /// the normal and the pathfinding collision rules. The finally block restores position,
        /// map, speed and added speed even if a collision check throws.
        /// </summary>
        private bool CanMoveTowardFromCenteredTile(GameLocation location, Point tile, int direction, NPC npc)
        {
            Vector2 originalPosition = npc.Position;
            GameLocation originalLocation = npc.currentLocation;
            int originalSpeed = npc.speed;
            int originalAddedSpeed = (int)npc.addedSpeed;
            try
            {
                npc.currentLocation = location;
                npc.speed = Math.Max(1, npc.speed);
                npc.setTileLocation(tile.ToVector2());
                Rectangle target = npc.nextPosition(direction);
                return !location.isCollidingPosition(target, Game1.viewport, isFarmer: false, 0, glider: false, npc)
                    && !location.isCollidingPosition(target, Game1.viewport, isFarmer: false, 0, glider: false, npc, pathfinding: true, projectile: false, ignoreCharacterRequirement: false, skipCollisionEffects: false);
            }
            finally
            {
                npc.Position = originalPosition;
                npc.currentLocation = originalLocation;
                npc.speed = originalSpeed;
                npc.addedSpeed = originalAddedSpeed;
            }
        }

        /// <summary>
        /// Aligned means within one pixel on both axes of the tile's top-left pixel. For example,
        /// with 64-pixel tiles, tile (5,7) expects (320,448): position (321,448) is aligned and
        /// (322,448) is not.
        /// </summary>
        private bool IsNpcPixelAlignedToCurrentTile(NPC npc)
        {
            Vector2 expected = npc.TilePoint.ToVector2() * Game1.tileSize;
            return Math.Abs(npc.Position.X - expected.X) <= 1f && Math.Abs(npc.Position.Y - expected.Y) <= 1f;
        }

        /// <summary>
        /// Does nothing without a controller. Otherwise it sets non-destructive pathing, schedule
        /// mode, and a final facing of -1.
        /// </summary>
        private void ConfigureRouteController(MirrorCustomerState state, NPC npc)
        {
            if (npc.controller == null)
            {
                return;
            }

            npc.controller.nonDestructivePathing = true;
            npc.controller.NPCSchedule = true;
            npc.controller.finalFacingDirection = -1;
        }
        
        /// <summary>
        /// Returns false when no manual outdoor path is active, so the caller can use other
        /// driving. Any vanilla controller is cleared first so it cannot move the NPC in the same
        /// tick as the manual step.
        /// </summary>
        private bool DriveOutdoorReturnRoute(MirrorCustomerState state, NPC npc)
        {
            if (!HasActiveManualOutdoorPath(state, npc, state.Phase) || npc.currentLocation == null)
            {
                return false;
            }

            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            NormalizeManualRouteTileAlignment(state, npc);

            // Index of the node being walked toward; it advances one node per call on arrival.
            Point targetTile = state.PathNodes[state.PathNodeIndex];
            Rectangle targetBox = new(targetTile.X * Game1.tileSize, targetTile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
            // The 64-pixel-wide target box shrinks by 2 pixels on each side horizontally to 60
            // wide, while keeping its full height.
            targetBox.Inflate(-2, 0);
            Rectangle actualBox = npc.GetBoundingBox();
            // Arrival is accepted on any of three conditions: the tile matches, the bounding-box
            // center lies in the shrunk box, or the whole bounding box fits inside it.
            if (npc.TilePoint == targetTile
                || targetBox.Contains(actualBox.Center)
                || (targetBox.Contains(actualBox) && actualBox.Width <= targetBox.Width))
            {
                state.PathNodeIndex++;
                npc.stopWithoutChangingFrame();
                // Past the last node the NPC halts. The index is left at Count, which the
                // manual-path check is expected to treat as finished.
                if (state.PathNodeIndex >= state.PathNodes.Count)
                {
                    npc.Halt();
                }

                return true;
            }

            int desiredDirection = GetFacingTowardTile(npc.TilePoint, targetTile, npc.FacingDirection);
            // Clears the previous movement flags so that only the one direction set below drives
            // MovePosition.
            npc.stopWithoutChangingFrame();
            npc.FacingDirection = desiredDirection;
            npc.facingDirection.Value = desiredDirection;
            switch (desiredDirection)
            {
                case Game1.up:
                    npc.SetMovingUp(true);
                    break;
                case Game1.right:
                    npc.SetMovingRight(true);
                    break;
                case Game1.down:
                    npc.SetMovingDown(true);
                    break;
                case Game1.left:
                    npc.SetMovingLeft(true);
                    break;
            }

            Point beforeMovingTile = npc.TilePoint;
            Vector2 beforeMovingPosition = npc.Position;
            npc.MovePosition(Game1.currentGameTime, Game1.viewport, npc.currentLocation);
            // If neither pixel position nor tile changed, the step is recorded as a block toward
            // this target and direction. The call still returns true because the manual driver
            // handled the tick.
            if (npc.Position == beforeMovingPosition && beforeMovingTile == npc.TilePoint)
            {
                RecordManualOutdoorBlock(state, npc, targetTile, desiredDirection);
                return true;
            }

            // Any movement resets both stall counters and saves the pixel position for later stall
            // comparisons.
            state.RouteMemory.RouteStallTicks = 0;
            state.PathBlockedTicks = 0;
            state.RouteMemory.LastRoutePixelX = (int)npc.Position.X;
            state.RouteMemory.LastRoutePixelY = (int)npc.Position.Y;
            return true;
        }
        
        /// <summary>
        /// Only route phases on a map with a current location are handled.
        /// </summary>
        private void DriveOffscreenCustomerPath(MirrorCustomerState state, NPC npc)
        {
            if (npc.currentLocation == null || !IsRoutePhase(state.Phase))
            {
                return;
            }

            GameLocation location = npc.currentLocation;
            Point previousTile = npc.TilePoint;
            // A player on the map means the NPC may be seen, so a virtual route is either kept
            // hidden or revealed, and the no-player shortcut below is skipped.
            bool activeLocationHasPlayers = location.farmers.Any();
            if (activeLocationHasPlayers)
            {
                if (state.OffscreenRouteActive)
                {
                    if (ShouldDeferOffscreenRouteReveal(state, npc, location))
                    {
                        // Virtual transfer is off-screen, so keep hidden sim/reservation progress moving.
                        // Controller rendering is deferred until an upcoming projected tile enters the viewport.
                        TryAdvanceOffscreenProtectedCustomerPath(state, npc, location, previousTile);
                        return;
                    }

                    RevealOffscreenCustomerRoute(state, npc, location);
                }

                return;
            }

            // With no player present, an active virtual route keeps advancing, and adjacency to
            // the player's map may be noted for prewarming.
            if (state.OffscreenRouteActive)
            {
                MaybePromoteAdjacentOffscreenRoute(state, npc, location);
                TryAdvanceOffscreenProtectedCustomerPath(state, npc, location, previousTile);
                return;
            }

            // With no virtual route, only an NPC that has a controller can have a long path
            // converted into one.
            if (npc.controller == null)
            {
                return;
            }

            TryAdvanceOffscreenProtectedCustomerPath(state, npc, location, previousTile);
        }

        /// <summary>
        /// Returns true when the NPC was placed or a virtual route was started, and false when
        /// nothing changed or the route was dropped. A virtual route belongs to one map and one
        /// phase; a change in either clears it.
        /// </summary>
        private bool TryAdvanceOffscreenProtectedCustomerPath(MirrorCustomerState state, NPC npc, GameLocation location, Point previousTile)
        {
            if (state.OffscreenRouteActive)
            {
                if (!state.OffscreenRouteLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || !state.OffscreenRoutePhase.Equals(state.Phase.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    ClearOffscreenRoute(state);
                    return false;
                }

                // Clamped at zero in case the clock reads earlier than the recorded start tick.
                int elapsedTicks = Math.Max(0, services.WorldSimulationClock.Tick - state.OffscreenRouteStartedTick);
                if (elapsedTicks < state.OffscreenRouteDurationTicks)
                {
                    int projectedIndex = GetProjectedOffscreenRouteIndex(state);
                    // Point.Zero means no projected tile, and then the NPC is not moved this tick.
                    Point projectedTile = GetProjectedOffscreenRouteTile(state);
                    if (projectedTile != Point.Zero && !IsOffscreenCustomerRouteTileSafe(location, projectedTile, npc))
                    {
                        // A projected tile that is no longer safe invalidates the whole virtual
                        // route instead of placing the NPC on it.
                        InvalidateOffscreenCustomerRouteForStaticObstacle(state, projectedTile);
                        return false;
                    }

                    if (projectedTile != Point.Zero && location.isTileOnMap(projectedTile.ToVector2()))
                    {
                        // The NPC is re-placed only when its tile or node index differs, which
                        // avoids invalidating reservations every tick.
                        if (npc.TilePoint != projectedTile || state.PathNodeIndex != projectedIndex)
                        {
                            npc.setTileLocation(projectedTile.ToVector2());
                            // Clamped into the node list, for example projected index 12 with 10
                            // nodes becomes 9, and an empty list gives 0.
                            state.PathNodeIndex = Math.Clamp(projectedIndex, 0, Math.Max(0, state.PathNodes.Count - 1));
                            TrackCustomerRoutePosition(state, npc);
                            services.RuntimeRoutes.InvalidateReservations();
                        }
                    }

                    return true;
                }

                // Planned duration is over: the NPC is placed directly on the segment target,
                // provided that tile is still safe, and the virtual route is cleared.
                string pathKey = GetPathKey(state, state.Phase);
                Point segmentTarget = state.OffscreenRouteTargetTile;
                if (!IsOffscreenCustomerRouteTileSafe(location, segmentTarget, npc))
                {
                    InvalidateOffscreenCustomerRouteForStaticObstacle(state, segmentTarget);
                    return false;
                }

                npc.controller = null;
                npc.temporaryController = null;
                npc.forceUpdateTimer = 0;
                npc.willDestroyObjectsUnderfoot = false;
                npc.setTileLocation(segmentTarget.ToVector2());
                npc.Halt();
                // Called with the route's map after the teleport, before the new position is
                // tracked.
                EnsureCharacterRegistered(npc, location);
                TrackCustomerRoutePosition(state, npc);
                services.RuntimeRoutes.InvalidateReservations();
                ResetRouteStall(state);
                activePathReasons[pathKey] = $"offscreen-segment-complete target={segmentTarget} count={state.OffscreenRoutePathCount} elapsed={elapsedTicks}/{state.OffscreenRouteDurationTicks}";
                services.Monitor.Log($"COS offscreen customer route segment completed: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, loc={location.NameOrUniqueName}, from={state.OffscreenRouteStartTile}, target={segmentTarget}, elapsedTicks={elapsedTicks}, plannedTicks={state.OffscreenRouteDurationTicks}, pathCount={state.OffscreenRoutePathCount}", LogLevel.Info);
                ClearOffscreenRoute(state);
                return true;
            }

            // A new virtual route starts only for phases that allow the shortcut, a controller
            // path of more than 120 remaining steps (121 qualifies, 120 does not), and a recorded
            // target that is non-zero and on the map.
            if (!CanShortcutLongOffscreenRoute(state.Phase)
                || npc.controller?.pathToEndPoint == null
                || npc.controller.pathToEndPoint.Count <= 120
                || !activePathTargets.TryGetValue(GetPathKey(state, state.Phase), out Point target)
                || target == Point.Zero
                || !location.isTileOnMap(target.ToVector2()))
            {
                return false;
            }

            // The count excludes the start tile. Enumerating a Stack yields pop order, so the list
            // runs start tile first, then each step in walking order.
            int segmentNodeCount = npc.controller.pathToEndPoint.Count;
            List<Point> segmentNodes = new() { previousTile };
            segmentNodes.AddRange(npc.controller.pathToEndPoint);
            StartOffscreenProtectedRoute(state, npc, location, previousTile, target, segmentNodeCount, segmentNodes);
            return true;
        }
        
        /// <summary>
        /// The first call in a new world tick zeroes every per-tick counter, so all budget checks
        /// must call this before reading them.
        /// </summary>
        private void UpdateRouteWorkFrame()
        {
            if (routeWorkFrameTick != services.WorldSimulationClock.Tick)
            {
                routeWorkFrameTick = services.WorldSimulationClock.Tick;
                routeWorkVisiblePathBuildsThisTick = 0;
                routeWorkSourceChainBuildsThisTick = 0;
                routeWorkPathBuildsThisTick = 0;
                routeWorkPathBuildElapsedStopwatchTicks = 0;
            }

            // Remembers the tick the player's map last changed; no current location counts as the
            // empty name.
            string playerLocationName = Game1.currentLocation?.NameOrUniqueName ?? "";
            if (!playerLocationName.Equals(routeWorkPlayerLocationName, StringComparison.OrdinalIgnoreCase))
            {
                routeWorkPlayerLocationName = playerLocationName;
                routeWorkPlayerLocationEnteredTick = services.WorldSimulationClock.Tick;
            }
        }

        /// <summary>
        /// Allows at most three path builds per tick and less than four milliseconds of measured
        /// build time. For example, a Stopwatch frequency of 10,000,000 gives a 40,000-tick budget,
        /// and Math.Max keeps that budget at least 1. The check happens before a build, so one slow
        /// build can run past the budget and then blocks the rest of the tick.
        /// </summary>
        private bool CanStartCustomerPathBuild()
        {
            UpdateRouteWorkFrame();
            const int pathBuildBudgetMs = 4;
            const int pathBuildsPerTick = 3;
            long budgetStopwatchTicks = Math.Max(1L, Stopwatch.Frequency * pathBuildBudgetMs / 1_000L);
            return routeWorkPathBuildsThisTick < pathBuildsPerTick
                && routeWorkPathBuildElapsedStopwatchTicks < budgetStopwatchTicks;
        }

        /// <summary>
        /// Only builds that actually started count. Negative elapsed values add nothing.
        /// </summary>
        private void RecordCustomerPathWork(RuntimePathWork pathWork)
        {
            if (!pathWork.PathBuildStarted)
            {
                return;
            }

            routeWorkPathBuildsThisTick++;
            routeWorkPathBuildElapsedStopwatchTicks += Math.Max(0L, pathWork.ElapsedStopwatchTicks);
        }

        private void LogVanillaPathFailureThrottled(
            GameLocation location,
            Point start,
            Point target,
            string reason,
            string domain)
        {
            // The key holds map, start, target and reason but not domain, so the same failure in
            // two domains shares one 300-tick cooldown.
            string failureKey = $"{location.NameOrUniqueName}:{start.X},{start.Y}->{target.X},{target.Y}:{reason}";
            const int cooldownTicks = 300;
            int now = services.WorldSimulationClock.Tick;
            if (nextVanillaPathFailureLogTicks.TryGetValue(failureKey, out int nextTick) && now < nextTick)
            {
                return;
            }

            nextVanillaPathFailureLogTicks[failureKey] = now + cooldownTicks;
            services.Monitor.Log($"COS vanilla path failed: domain={domain}, location={location.NameOrUniqueName}, from={start}, target={target}, reason={reason}, logCooldown={cooldownTicks}", LogLevel.Trace);
        }

        /// <summary>
        /// Allows one visible route build per world tick across all customers; a second request in
        /// the same tick is refused.
        /// </summary>
        private bool TrySpendVisibleRoutePathBuild(MirrorCustomerState state, NPC npc, string workKind, GameLocation location)
        {
            UpdateRouteWorkFrame();
            if (routeWorkVisiblePathBuildsThisTick >= 1)
            {
                return false;
            }

            routeWorkVisiblePathBuildsThisTick++;
            services.Monitor.Log($"COS customer route work budget: routeWork={workKind}, id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, used={routeWorkVisiblePathBuildsThisTick}/{1}", LogLevel.Trace);
            return true;
        }

        /// <summary>
        /// Returns true to keep the route hidden. It checks, in order, whether the projected tile
        /// is outside the padded viewport, whether the player entered this map less than 45 ticks
        /// ago without a recent prewarm, and whether the visible budget is spent. It returns false
        /// only after using this tick's single visible build, which lets the caller reveal the
        /// route.
        /// </summary>
        private bool ShouldDeferOffscreenRouteReveal(MirrorCustomerState state, NPC npc, GameLocation location)
        {
            UpdateRouteWorkFrame();
            if (!IsProjectedOffscreenRouteNearViewport(state))
            {
                RecordDeferredRouteReveal(state, npc, location, "outside-viewport");
                return true;
            }

            bool prewarmed = WasRouteAdjacentPrewarmed(state, location);
            const int mapEntryWorkCooldownTicks = 45;
            // When the route's map is not the player's recorded map, the full cooldown counts as
            // already elapsed, so the entry cooldown cannot defer it.
            int playerMapElapsedTicks = routeWorkPlayerLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                ? Math.Max(0, services.WorldSimulationClock.Tick - routeWorkPlayerLocationEnteredTick)
                : mapEntryWorkCooldownTicks;
            if (!prewarmed && playerMapElapsedTicks < mapEntryWorkCooldownTicks)
            {
                RecordDeferredRouteReveal(state, npc, location, $"map-entry-cooldown {playerMapElapsedTicks}/{mapEntryWorkCooldownTicks}");
                return true;
            }

            if (!TrySpendVisibleRoutePathBuild(state, npc, "reveal", location))
            {
                RecordDeferredRouteReveal(state, npc, location, "budget-exhausted");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only applies when the player is on a different map. It probes at most every 30 ticks per
        /// customer, map and phase, and marks the route prewarmed when either map has a valid step
        /// leading to the other.
        /// </summary>
        private void MaybePromoteAdjacentOffscreenRoute(MirrorCustomerState state, NPC npc, GameLocation routeLocation)
        {
            GameLocation? playerLocation = Game1.currentLocation;
            if (playerLocation == null || ReferenceEquals(playerLocation, routeLocation) || playerLocation.NameOrUniqueName.Equals(routeLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string probeKey = GetAdjacentPrewarmKey(state, routeLocation);
            const int probeCooldownTicks = 30;
            if (nextRouteAdjacentProbeTicks.TryGetValue(probeKey, out int nextProbeTick) && services.WorldSimulationClock.Tick < nextProbeTick)
            {
                return;
            }

            nextRouteAdjacentProbeTicks[probeKey] = services.WorldSimulationClock.Tick + probeCooldownTicks;
            Stopwatch probeStopwatch = Stopwatch.StartNew();
            bool adjacent = AreRouteMapsAdjacent(playerLocation, routeLocation, npc);
            if (!adjacent)
            {
                LogCustomerOperationIfSlow("customer-route-adjacent-probe", probeStopwatch, $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, playerLoc={playerLocation.NameOrUniqueName}, npcLoc={routeLocation.NameOrUniqueName}, result=not-adjacent");
                return;
            }

            // The prewarm tick is refreshed on every successful probe, but the promotion is logged
            // only when the previous prewarm is older than the ClawMachineInspectDelayTicks
            // window.
            bool alreadyPrewarmedRecently = routeAdjacentPrewarmTicks.TryGetValue(probeKey, out int lastTick) && services.WorldSimulationClock.Tick - lastTick <= ClawMachineInspectDelayTicks;
            routeAdjacentPrewarmTicks[probeKey] = services.WorldSimulationClock.Tick;
            activePathReasons[GetPathKey(state, state.Phase)] = "routeWork=prewarm lod=adjacent mapDistance=1 player=" + playerLocation.NameOrUniqueName + " npcLoc=" + routeLocation.NameOrUniqueName;
            if (!alreadyPrewarmedRecently)
            {
                services.Monitor.Log($"COS customer route priority promoted: routeWork=prewarm, lod=adjacent, mapDistance=1, id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, playerLoc={playerLocation.NameOrUniqueName}, npcLoc={routeLocation.NameOrUniqueName}, phase={state.Phase}, target={state.OffscreenRouteTargetTile}", LogLevel.Trace);
            }

            LogCustomerOperationIfSlow("customer-route-adjacent-prewarm", probeStopwatch, $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, playerLoc={playerLocation.NameOrUniqueName}, npcLoc={routeLocation.NameOrUniqueName}");
        }

        /// <summary>
        /// Uses the same key and tick window that MaybePromoteAdjacentOffscreenRoute writes, so a
        /// phase change makes an earlier prewarm no longer count.
        /// </summary>
        private bool WasRouteAdjacentPrewarmed(MirrorCustomerState state, GameLocation location)
        {
            string probeKey = GetAdjacentPrewarmKey(state, location);
            return routeAdjacentPrewarmTicks.TryGetValue(probeKey, out int lastTick) && services.WorldSimulationClock.Tick - lastTick <= ClawMachineInspectDelayTicks;
        }

        private string GetAdjacentPrewarmKey(MirrorCustomerState state, GameLocation location)
        {
            return $"{state.Id}:{location.NameOrUniqueName}:{state.Phase}";
        }

        private bool AreRouteMapsAdjacent(GameLocation playerLocation, GameLocation routeLocation, NPC npc)
        {
            return GetValidAdjacentRouteSteps(playerLocation, npc).Any(step => step.NextLocationName.Equals(routeLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                || GetValidAdjacentRouteSteps(routeLocation, npc).Any(step => step.NextLocationName.Equals(playerLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsProjectedOffscreenRouteNearViewport(MirrorCustomerState state)
        {
            Point projectedTile = GetProjectedOffscreenRouteTile(state);
            return IsRouteTileNearViewport(projectedTile);
        }

        /// <summary>
        /// Point.Zero stands for no tile and is never near. The margin is in pixels, equal to
        /// MaxPathSearchIterations, and is compared against the tile's center. For example, with
        /// 64-pixel tiles, tile (10,5) is tested at (672,352).
        /// </summary>
        private bool IsRouteTileNearViewport(Point tile)
        {
            if (tile == Point.Zero)
            {
                return false;
            }

            const int routePrewarmMargin = MaxPathSearchIterations;
            int tileCenterX = tile.X * Game1.tileSize + Game1.tileSize / 2;
            int tileCenterY = tile.Y * Game1.tileSize + Game1.tileSize / 2;
            return tileCenterX >= Game1.viewport.X - routePrewarmMargin
                && tileCenterX <= Game1.viewport.X + Game1.viewport.Width + routePrewarmMargin
                && tileCenterY >= Game1.viewport.Y - routePrewarmMargin
                && tileCenterY <= Game1.viewport.Y + Game1.viewport.Height + routePrewarmMargin;
        }

        private void RecordDeferredRouteReveal(MirrorCustomerState state, NPC npc, GameLocation location, string reason)
        {
            string pathKey = GetPathKey(state, state.Phase);
            // The reason is stored on every deferral, but logging happens only on world ticks
            // divisible by 30, which all customers share.
            activePathReasons[pathKey] = "routeWork=reveal budget=deferred reason=" + reason;
            const int revealLogCooldownTicks = 30;
            if (services.WorldSimulationClock.Tick % revealLogCooldownTicks != 0)
            {
                return;
            }

            Point projected = GetProjectedOffscreenRouteTile(state);
            services.Monitor.Log($"COS customer route reveal deferred: routeWork=reveal, lod=virtual, id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, projected={projected}, target={state.OffscreenRouteTargetTile}, reason={reason}", LogLevel.Trace);
        }

        /// <summary>
        /// Hands a visible customer, who has no controller and stands near the viewport, a vanilla
        /// controller for the next slice of its planned nodes. An existing target recorded for the
        /// same map takes precedence over the requested one.
        /// </summary>
        private bool TryStartVisibleRouteSlice(MirrorCustomerState state, NPC npc, GameLocation location, Point requestedTarget, MirrorCustomerPhase phase, string reason)
        {
            if (!CanShortcutLongOffscreenRoute(phase)
                || npc.controller != null
                || !location.farmers.Any()
                || !IsRouteTileNearViewport(npc.TilePoint)
                || requestedTarget == Point.Zero
                || state.PathNodes.Count < 2)
            {
                return false;
            }

            string pathKey = GetPathKey(state, phase);
            Point target = requestedTarget;
            if (activePathTargets.TryGetValue(pathKey, out Point activeTarget)
                && activeTarget != Point.Zero
                && activePathLocations.TryGetValue(pathKey, out string activeLocation)
                && activeLocation.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                target = activeTarget;
            }

            int currentIndex = GetRouteCursorIndexForTile(state, npc.TilePoint);
            // A negative cursor means the current tile could not be matched to the route, so no
            // window is built.
            if (currentIndex < 0)
            {
                return false;
            }

            // Skips the node the NPC is standing on and any repeats of it. For example, with nodes
            // A,B,C,D and the NPC on B at cursor 1, the first unvisited node is C at index 2.
            int firstUnvisitedIndex = state.PathNodes[currentIndex] == npc.TilePoint
                ? currentIndex + 1
                : currentIndex;
            while (firstUnvisitedIndex < state.PathNodes.Count && state.PathNodes[firstUnvisitedIndex] == npc.TilePoint)
            {
                firstUnvisitedIndex++;
            }

            // All nodes are already visited, so there is nothing to drive, and true is returned so
            // the caller does not treat it as a failure.
            if (firstUnvisitedIndex >= state.PathNodes.Count)
            {
                return true;
            }

            int remainingCount = state.PathNodes.Count - firstUnvisitedIndex;
            int windowCount = Math.Min(VisibleRouteWindowNodeCount, remainingCount);
            List<Point> windowNodes = state.PathNodes.Skip(firstUnvisitedIndex).Take(windowCount).ToList();
            if (windowNodes.Count == 0)
            {
                return false;
            }

            Point windowTarget = windowNodes[windowNodes.Count - 1];
            // The list is pushed in reverse so its first node ends up on top and is popped first.
            Stack<Point> windowStack = new(from item in windowNodes.AsEnumerable().Reverse() select item);
            CustomerRouteManager routes = services.CustomerPaths.ForLocation(location);
            npc.temporaryController = null;
            npc.willDestroyObjectsUnderfoot = false;
            npc.controller = routes.CreateController(windowStack, location, npc, windowTarget);
            ConfigureRouteController(state, npc);
            state.PathPlanId = Guid.NewGuid().ToString("N");
            state.PathSegmentKind = $"{routes.Domain}:{phase}:visible-window";
            // Points one before the first unvisited node, matching the tile the NPC already
            // occupies, with a floor of 0.
            state.PathNodeIndex = Math.Max(0, firstUnvisitedIndex - 1);
            state.PathBlockedTicks = 0;
            state.PathReplanCount++;
            state.RouteIntent = $"domain={routes.Domain};target={target};resolved={windowTarget};driver=vanilla-controller-window;reason={reason};cursor={firstUnvisitedIndex}/{state.PathNodes.Count}";
            activePathTargets[pathKey] = target;
            activePathLocations[pathKey] = location.NameOrUniqueName;
            activePathReasons[pathKey] = $"visible-window target={target} window={windowTarget} cursor={firstUnvisitedIndex}/{state.PathNodes.Count} count={windowNodes.Count} reason={reason}";
            KeepPathActive(state, npc);
            ResetRouteStall(state);
            // A window starting successfully clears this key's failure count.
            pathFailureCounts.Remove(pathKey);
            services.Monitor.Log($"COS visible customer route window: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, target={target}, window={windowTarget}, cursor={firstUnvisitedIndex}/{state.PathNodes.Count}, count={windowNodes.Count}, reason={reason}", LogLevel.Trace);
            return true;
        }
    }
}
