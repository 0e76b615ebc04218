/*
 * Recovers runtime mirror customers whose paths keep failing, and moves them across locations one
 * route step at a time. HandleRepeatedPathFailure acts once a customer's failure count for its
 * current phase reaches the policy threshold, and resets that count. For each phase it then either
 * finishes the move it was attempting, rolls back the chosen target so a new one is picked, or
 * clears the path for a fresh try. TryRouteTowardLocation caches the chosen route step in
 * activeRouteSteps under a key that includes both locations' topology fingerprints, so a layout
 * change produces a new key. The reachable-target search leaves its found path in the
 * prepared-path fields, where a later call with the same location, start and target can pick it
 * up.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Pathfinding;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Returns false until the failure count under this customer's path key reaches
        /// MaxFailures, clamped to at least 1; every phase branch below returns true. For example,
        /// MaxFailures 3 needs three recorded failures, while MaxFailures 0 acts on the first.
        /// </summary>
        private bool HandleRepeatedPathFailure(MirrorCustomerState state, NPC npc, MirrorCustomerPhase phase)
        {
            // The same key indexes pathFailureCounts, activePathReasons and nextPathRetryTicks, so
            // the recovery steps below work on one customer and phase only.
            string key = GetPathKey(state, phase);
            // A key with no recorded failures counts as below the threshold.
            if (!pathFailureCounts.TryGetValue(key, out int failures) || failures < Math.Max(1, state.BehaviorSnapshot.PathFailurePolicy.MaxFailures))
                return false;

            // The count is reset before recovery, so the next recovery again needs a full run of
            // failures.
            pathFailureCounts.Remove(key);
            // Failures on the way back to the real NPC are logged at Info; every other phase logs
            // at Warn.
            var level = phase == MirrorCustomerPhase.ReturningToRealNpc ? LogLevel.Info : LogLevel.Warn;
            services.Monitor.Log(
                $"COS repeated path failure recovery: phase={phase}, failures={failures}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, reason={activePathReasons.GetValueOrDefault(key, "unknown")}",
                level);

            switch (phase)
            {
                case MirrorCustomerPhase.WalkingToStoreDoor:
                    // A result of Point.Zero means no repaired start tile was found, and the check
                    // below skips it.
                    Point repairedStoreExteriorStart = ResolveStoreExteriorWalkStartTile(state, npc);
                    // The customer counts as arrived if its completed path ends at the door, ends
                    // at the repaired start tile, or leaves it within Distance 1 of the door.
                    if (HasCompletedPathToTile(npc, state.StoreExteriorDoorTile)
                        || (repairedStoreExteriorStart != Point.Zero && HasCompletedPathToTile(npc, repairedStoreExteriorStart))
                        || Distance(npc.TilePoint, state.StoreExteriorDoorTile) <= 1)
                    {
                        EnterStoreFromExteriorDoor(state, npc);
                    }
                    else
                    {
                        // Otherwise the store visit is abandoned and the customer heads back to
                        // its real NPC.
                        state.Phase = MirrorCustomerPhase.ReturningToRealNpc;
                        ClearPath(state);
                    }
                    return true;

                case MirrorCustomerPhase.WalkingToShelf:
                    // The abandoned shelf is added to the route memory's visited set before the
                    // target fields are wiped.
                    if (!string.IsNullOrWhiteSpace(state.TargetShelfInstanceId))
                        state.RouteMemory.VisitedShelfIds.Add(state.TargetShelfInstanceId);
                    // The PathFailure amount from the behavior snapshot is added to satisfaction.
                    state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.PathFailure;
                    // Every shelf target field is reset to its empty default, with the visit kind
                    // back to "Purchase", so the next wander picks a target from scratch.
                    state.TargetShelfInstanceId = "";
                    state.ShelfTile = Point.Zero;
                    state.TargetShelfStandTile = Point.Zero;
                    state.ReservedStandTile = Point.Zero;
                    state.TargetShelfInteractTile = Point.Zero;
                    state.TargetBatchId = "";
                    state.TargetItemId = "";
                    state.TargetVisitKind = "Purchase";
                    state.TargetItemScore = 0;
                    state.InspectEmoteShown = false;
                    state.HasArrivedAtShelfStand = false;
                    state.Phase = MirrorCustomerPhase.Wandering;
                    ClearPath(state);
                    // Reservations are invalidated because the reserved stand tile was just
                    // dropped.
                    services.RuntimeRoutes.InvalidateReservations();
                    return true;

                case MirrorCustomerPhase.WalkingToRegister:
                    // The queue is marked dirty before the customer's queue index and tile are
                    // cleared, so it is rebuilt without them.
                    MarkRegisterQueueDirty(state.LocationName);
                    state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.PathFailure;
                    state.RegisterInstanceId = "";
                    state.RegisterQueueIndex = -1;
                    state.RegisterQueueTile = Point.Zero;
                    state.QueuedAtRegisterTick = -1;
                    // A RegisterFailureAction of "Reselect", in any letter case, sends the
                    // customer back to wandering; any other value makes it leave the store.
                    if (state.BehaviorSnapshot.PathFailurePolicy.RegisterFailureAction.Equals("Reselect", StringComparison.OrdinalIgnoreCase))
                    {
                        state.Phase = MirrorCustomerPhase.Wandering;
                        ClearPath(state);
                        return true;
                    }
                    state.Phase = MirrorCustomerPhase.LeavingStore;
                    ClearPath(state);
                    return true;

                case MirrorCustomerPhase.WalkingToOrderCounter:
                    // The order counter and queue slot are dropped, and the restaurant queue is
                    // marked dirty so the slot can be reassigned.
                    state.RestaurantOrder.OrderCounterInstanceId = "";
                    state.RestaurantOrder.OrderQueueIndex = -1;
                    state.RestaurantOrder.OrderQueueTile = Point.Zero;
                    MarkRestaurantQueueDirty(state.LocationName, true);
                    ClearPath(state);
                    services.RuntimeRoutes.InvalidateReservations();
                    return true;

                case MirrorCustomerPhase.WalkingToPickup:
                    // The pickup counter, slot, row and route tile are reset so a pickup position
                    // is chosen again; the phase itself is left unchanged.
                    state.RestaurantOrder.PickupCounterInstanceId = "";
                    state.RestaurantOrder.PickupSlotIndex = -1;
                    state.RestaurantOrder.PickupRowIndex = -1;
                    state.RestaurantOrder.PickupRouteTile = Point.Zero;
                    state.RestaurantOrder.PickupExactCenterX = 0;
                    ClearPath(state);
                    services.RuntimeRoutes.InvalidateReservations();
                    return true;

                case MirrorCustomerPhase.LeavingStore:
                    // The door target is repaired first so that ResolveLeavingStoreTarget works
                    // from a current door.
                    RepairCustomerDoorTarget(state, npc);
                    Point target = ResolveLeavingStoreTarget(state, npc, out _);
                    // If a completed path already ends at the resolved target, the customer exits
                    // as though it had arrived.
                    if (target != Point.Zero && HasCompletedPathToTile(npc, target))
                        ExitStoreToFarm(state, npc);
                    else
                    {
                        ClearPath(state);
                        // Any scheduled retry tick for this key is removed, and the reason is kept
                        // for the next failure log.
                        nextPathRetryTicks.Remove(key);
                        activePathReasons[key] = $"leaving-door-retry target={target}";
                    }
                    return true;

                case MirrorCustomerPhase.WalkingOutFarm:
                    Farm farm = Game1.getFarm();
                    // A customer that is still off the farm is placed on the exterior at the
                    // repaired start tile when one can be found.
                    if (npc.currentLocation != farm)
                    {
                        Point repairedStart = ResolveStoreExteriorWalkStartTile(state, npc);
                        if (repairedStart != Point.Zero)
                        {
                            EnsureCustomerOnExteriorAfterStoreExit(state, npc, farm, repairedStart, "walking-out-failure-repair");
                            return true;
                        }
                    }

                    // Otherwise the path is cleared and the walk toward FarmEntryTile is retried.
                    ClearPath(state);
                    nextPathRetryTicks.Remove(key);
                    activePathReasons[key] = $"walking-out-retry target={state.FarmEntryTile}";
                    return true;

                case MirrorCustomerPhase.ReturningToRealNpc:
                    // Either releases the customer and restores the real NPC, or keeps it with a
                    // cleared path for another attempt.
                    if (ShouldReleaseReturnCustomerAfterRepeatedFailure(state, npc, out string releaseReason))
                    {
                        services.Monitor.Log(
                            $"COS return path failed; restoring real NPC and removing runtime customer: realNpc={state.RealNpcName}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, reason={activePathReasons.GetValueOrDefault(key, "unknown")}, release={releaseReason}",
                            LogLevel.Info);
                        RemoveCustomerAndRestore(state, npc);
                    }
                    else
                    {
                        services.Monitor.Log(
                            $"COS return path failed; keeping runtime customer active for retry: realNpc={state.RealNpcName}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, reason={activePathReasons.GetValueOrDefault(key, "unknown")}",
                            LogLevel.Trace);
                        // The failure count was already reset above, so the customer needs another
                        // full run of failures before this branch runs again.
                        ClearPath(state);
                    }
                    return true;

                default:
                    ClearPath(state);
                    return true;
            }
        }

        /// <summary>
        /// Releases when the real NPC cannot be found or has no location, or when the customer
        /// shares the real NPC's location but the real NPC is not a valid return target; every
        /// other case is reported as retryable.
        /// </summary>
        private bool ShouldReleaseReturnCustomerAfterRepeatedFailure(MirrorCustomerState state, NPC npc, out string reason)
        {
            NPC? realNpc = GetRealNpcCached(state.RealNpcName);
            if (realNpc is null || realNpc.currentLocation is null)
            {
                reason = "missing-real-npc";
                return true;
            }

            if (npc.currentLocation == realNpc.currentLocation && !IsValidRealNpcReturnTarget(realNpc))
            {
                reason = $"arrived-invalid-real-target {realNpc.currentLocation.NameOrUniqueName}@{realNpc.TilePoint}";
                return true;
            }

            reason = "retryable-route-block";
            return false;
        }

        /// <summary>
        /// Only ReturningToRealNpc searches within radius 4 of the target. Every other phase needs
        /// the exact tile, which is returned only if it is a safe path endpoint; otherwise
        /// Point.Zero.
        /// </summary>
        private Point ResolveRouteTarget(MirrorCustomerState state, NPC npc, Point target, MirrorCustomerPhase phase)
        {
            if (npc.currentLocation is null)
                return Point.Zero;

            int radius = phase switch
            {
                MirrorCustomerPhase.WalkingToStoreDoor => 0,
                MirrorCustomerPhase.WalkingToShelf => 0,
                MirrorCustomerPhase.WalkingToRegister => 0,
                MirrorCustomerPhase.LeavingStore => 0,
                MirrorCustomerPhase.WalkingOutFarm => 0,
                MirrorCustomerPhase.ReturningToRealNpc => 4,
                _ => 0
            };

            if (radius == 0)
            {
                return IsSafePathEndpoint(npc.currentLocation, target, npc)
                    ? target
                    : Point.Zero;
            }

            return ResolveReachableTargetNear(
                npc.currentLocation,
                npc.TilePoint,
                target,
                npc,
                radius,
                GetCustomerPathSearchLimit(state, phase));
        }

        /// <summary>
        /// Probes candidate tiles in rings of growing radius around target and returns the first
        /// one with a non-empty path from start, storing that path as the prepared route. It
        /// returns Point.Zero when nothing is found or when a path build is deferred.
        /// </summary>
        private Point ResolveReachableTargetNear(
            GameLocation location,
            Point start,
            Point target,
            NPC npc,
            int maxRadius,
            int searchLimit = MaxPathSearchIterations)
        {

            var totalTimer = System.Diagnostics.Stopwatch.StartNew();
            int probeCount = 0;
            // A target of Point.Zero means no target. This early return happens before the try
            // block, so it is never timed or logged.
            if (target == Point.Zero || !location.isTileOnMap(start))
                return Point.Zero;

            var checkedTiles = new HashSet<Point>();
            try
            {
                for (int radius = 0; radius <= maxRadius; radius++)
                {
                    // Each ring takes the (2r+1)-by-(2r+1) square around target and keeps tiles
                    // within Distance r. They are ordered by distance, then Y, then X, so ties go
                    // to the upper row and then the left tile.
                    var candidates = Enumerable.Range(target.X - radius, radius * 2 + 1)
                        .SelectMany(x => Enumerable.Range(target.Y - radius, radius * 2 + 1), (x, y) => new Point(x, y))
                        .Where(candidate => Distance(candidate, target) <= radius)
                        .OrderBy(candidate => Distance(candidate, target))
                        .ThenBy(candidate => candidate.Y)
                        .ThenBy(candidate => candidate.X);

                    foreach (var candidate in candidates)
                    {
                        // Each ring also lists the tiles of the inner rings; checkedTiles skips
                        // them, so every tile is probed at most once. Unsafe endpoints are skipped
                        // before any path search.
                        if (!checkedTiles.Add(candidate) || !IsSafePathEndpoint(location, candidate, npc))
                            continue;

                        probeCount++;
                        var path = TryFindCustomerPath(location, start, candidate, npc, searchLimit);
                        if (path is not null && path.Count > 0)
                        {
                            StorePreparedRoutePath(location, start, candidate, path);
                            return candidate;
                        }
                        // A deferred build ends the whole search. Callers read the same
                        // lastRoutePathBuildDeferred flag to tell a deferral apart from a real
                        // failure.
                        if (lastRoutePathBuildDeferred)
                        {
                            return Point.Zero;
                        }
                    }
                }
                return Point.Zero;
            }
            finally
            {
                totalTimer.Stop();
                // Only searches taking 50 ms or more are logged: Warn from 1000 ms, Trace below
                // that. The map size is read from layer 0.
                if (totalTimer.ElapsedMilliseconds >= 50)
                {
                    var slowLevel = totalTimer.ElapsedMilliseconds >= 1000 ? LogLevel.Warn : LogLevel.Trace;
                    services.Monitor.Log(
                        $"COS reachable target slow: location={location.NameOrUniqueName}, map={location.map.Layers[0].LayerWidth}x{location.map.Layers[0].LayerHeight}, from={start}, target={target}, radius={maxRadius}, probes={probeCount}, elapsedMs={totalTimer.ElapsedMilliseconds}",
                        slowLevel);
                }
            }
        }

        /// <summary>
        /// The out path is assigned before the checks, so callers must use it only when this
        /// returns true. The location name is compared case-insensitively.
        /// </summary>
        private bool TryGetPreparedRoutePath(GameLocation location, Point start, Point target, out Stack<Point>? path)
        {
            path = preparedRoutePath;
            return path is not null
                && preparedRoutePathLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && preparedRoutePathStart == start
                && preparedRoutePathTarget == target;
        }

        /// <summary>
        /// There is one prepared route slot; storing a path overwrites the previous one.
        /// </summary>
        private void StorePreparedRoutePath(GameLocation location, Point start, Point target, Stack<Point> path, RouteStepState? routeStep = null)
        {
            preparedRoutePath = path;
            preparedRoutePathLocationName = location.NameOrUniqueName;
            preparedRoutePathStart = start;
            preparedRoutePathTarget = target;
            preparedRouteStep = routeStep;
        }

        private void ClearPreparedRoutePath()
        {
            preparedRoutePath = null;
            preparedRoutePathLocationName = "";
            preparedRoutePathStart = Point.Zero;
            preparedRoutePathTarget = Point.Zero;
            preparedRouteStep = null;
        }

        /// <summary>
        /// Prepared paths are keyed by customer id and record the phase and topology fingerprint.
        /// The copy keeps the pop order: a stack popping A, B, C enumerates A, B, C, reversing
        /// gives C, B, A, and pushing those leaves A on top.
        /// </summary>
        private void StorePreparedCustomerPath(
            MirrorCustomerState state,
            GameLocation location,
            Point start,
            Point target,
            MirrorCustomerPhase phase,
            Stack<Point> path)
        {
            preparedCustomerPaths[state.Id] = new PreparedCustomerPath(
                location.NameOrUniqueName,
                start,
                target,
                phase,
                services.RuntimeRoutes.GetRouteTopologyFingerprint(location),
                new Stack<Point>(path.Reverse()));
        }

        /// <summary>
        /// The entry is removed before it is compared, so a prepared path that does not match is
        /// thrown away rather than kept for later. A changed topology fingerprint also rejects it.
        /// </summary>
        private bool TryTakePreparedCustomerPath(MirrorCustomerState state, GameLocation location, Point start, Point target, MirrorCustomerPhase phase, out Stack<Point>? path)
        {
            path = null;
            if (!preparedCustomerPaths.Remove(state.Id, out PreparedCustomerPath prepared)
                || prepared.Phase != phase
                || prepared.Start != start
                || prepared.Target != target
                || !prepared.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                || prepared.TopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(location))
            {
                return false;
            }

            path = prepared.Path;
            return true;
        }

        /// <summary>
        /// Returns Handled when a path was set, a warp happened or the customer was released;
        /// Deferred when path work is postponed or cooling down; Failed otherwise.
        /// </summary>
        private CustomerRouteAttemptResult TryRouteTowardLocation(
            MirrorCustomerState state,
            NPC npc,
            GameLocation destination,
            MirrorCustomerPhase routePhase)
        {
            if (npc.currentLocation is null)
                return CustomerRouteAttemptResult.Failed;

            var current = npc.currentLocation;
            
            if (ShouldDeferRouteSearch(state, npc, routePhase))
            {
                return CustomerRouteAttemptResult.Deferred;
            }

            // The flag is reset here so that every later check reflects only work done during this
            // call.
            lastRoutePathBuildDeferred = false;

            string stepKey = GetActiveRouteStepKey(state, routePhase, current, destination);
            // A cached step for this customer, phase, location pair and topology is reused without
            // searching again.
            if (!activeRouteSteps.TryGetValue(stepKey, out RouteStepState stepState))
            {
                bool cooldown = IsRouteStepSearchCoolingDown(current, destination, npc);
                // When walking to the store door from outside the return anchor location, the
                // anchor is passed to FindNextRouteStep as the preferred start location.
                string? preferredStartLocationName = routePhase == MirrorCustomerPhase.WalkingToStoreDoor
                    && !string.IsNullOrWhiteSpace(state.ReturnAnchorLocationName)
                    && !current.NameOrUniqueName.Equals(state.ReturnAnchorLocationName, StringComparison.OrdinalIgnoreCase)
                    ? state.ReturnAnchorLocationName
                    : null;
                int routeSearchLimit = GetCustomerPathSearchLimit(state, routePhase);
                var rejectedSteps = GetRejectedCustomerRouteSteps(state, routePhase, current, destination);
                bool hasRejectedSteps = rejectedSteps?.Count > 0;
                // While previously rejected steps exist and the step search is cooling down, no
                // search is done.
                if (hasRejectedSteps && cooldown)
                    return CustomerRouteAttemptResult.Deferred;
                RouteStepState? step = hasRejectedSteps
                    ? FindNextRouteStep(current, destination, npc, preferredStartLocationName, routeSearchLimit, rejectedSteps)
                    : preferredStartLocationName is null
                        ? ResolveRouteStep(current, destination, npc, routeSearchLimit)
                        : FindNextRouteStep(current, destination, npc, preferredStartLocationName, routeSearchLimit);
                if (step is null)
                {
                    // A failed search is cached only when rejected steps were excluded and the
                    // build was not deferred.
                    if (hasRejectedSteps && !lastRoutePathBuildDeferred)
                    {
                        CacheFailedRouteStep(GetRouteStepCacheKey(current, destination, npc.TilePoint));
                    }
                    // The result is Failed only if there is neither a cooldown nor a deferral.
                    if (!cooldown && !lastRoutePathBuildDeferred)
                        return CustomerRouteAttemptResult.Failed;
                    return CustomerRouteAttemptResult.Deferred;
                }

                // A step found despite rejected steps clears the failure counts and retry ticks
                // for this location pair and tile.
                if (hasRejectedSteps)
                {
                    string stepCacheKey = GetRouteStepCacheKey(current, destination, npc.TilePoint);
                    routeStepFailureRetryTicks.Remove(stepCacheKey);
                    routeStepFailureCounts.Remove(stepCacheKey);
                }

                stepState = step.Value;
                activeRouteSteps[stepKey] = stepState;
            }

            string nextLocationName = stepState.NextLocationName;
            Point exitTile = stepState.ExitTile;
            // Within Distance 1 of the exit tile, the customer is treated as standing at the exit.
            if (Distance(npc.TilePoint, exitTile) <= 1)
            {
                // A release-at-entrance step ends the route: in the return phase the customer is
                // released, and in any other phase the attempt fails.
                if (stepState.ReleaseAtEntrance)
                {
                    if (routePhase == MirrorCustomerPhase.ReturningToRealNpc)
                    {
                        services.Monitor.Log(
                            $"COS customer return reached terminal entrance; restoring real NPC: realNpc={state.RealNpcName}, from={current.NameOrUniqueName}, entrance={exitTile}, target={nextLocationName}",
                            LogLevel.Info);
                        RemoveCustomerAndRestore(state, npc);
                        return CustomerRouteAttemptResult.Handled;
                    }

                    return CustomerRouteAttemptResult.Failed;
                }

                // A non-null result from the reciprocal-warp check is returned as it is, and no
                // warp is made.
                var reciprocalWarpResult = TryAvoidReciprocalCustomerWarp(state, npc, routePhase, current, destination, stepKey, stepState);
                if (reciprocalWarpResult.HasValue)
                {
                    return reciprocalWarpResult.Value;
                }

                bool warped = TryWarpCustomerThroughExit(state, npc, current, exitTile, nextLocationName, routePhase, destination);
                if (!warped)
                {
                    // After a failed warp the cached step is dropped, so the next call searches
                    // again.
                    activeRouteSteps.Remove(stepKey);
                }
                return warped ? CustomerRouteAttemptResult.Handled : CustomerRouteAttemptResult.Failed;
            }

            if (TryContinueActiveRouteStepPath(state, npc, routePhase, current, exitTile))
                return CustomerRouteAttemptResult.Handled;

            // These two attempts run before any new approach search, and each ends the call with
            // Handled when it succeeds.
            if (TryStartUnseenRouteSegment(
                state,
                npc,
                current,
                stepState.ApproachTile,
                routePhase,
                $"route-step exit={exitTile} next={nextLocationName}"))
            {
                return CustomerRouteAttemptResult.Handled;
            }

            Point routeApproach = ResolveReachableRouteApproachTile(
                current,
                npc.TilePoint,
                exitTile,
                stepState.ApproachTile,
                npc,
                searchLimit: GetCustomerPathSearchLimit(state, routePhase));
            if (routeApproach == Point.Zero)
            {
                // A deferred search records its reason under the path key and returns without
                // dropping the cached step.
                if (lastRoutePathBuildDeferred)
                {
                    activePathReasons[GetPathKey(state, routePhase)] = $"route-work-deferred exit={exitTile} next={nextLocationName}";
                    return CustomerRouteAttemptResult.Deferred;
                }

                // Even without an approach path, a customer within Distance 3 of the exit still
                // tries the warp.
                if (Distance(npc.TilePoint, exitTile) <= 3)
                {
                    var nearExitReciprocalWarpResult = TryAvoidReciprocalCustomerWarp(state, npc, routePhase, current, destination, stepKey, stepState);
                    if (nearExitReciprocalWarpResult.HasValue)
                    {
                        return nearExitReciprocalWarpResult.Value;
                    }

                    if (TryWarpCustomerThroughExit(state, npc, current, exitTile, nextLocationName, routePhase, destination))
                        return CustomerRouteAttemptResult.Handled;
                }
                // Both the active step and the route step cache entry are dropped, so the next
                // attempt resolves the route from scratch.
                activeRouteSteps.Remove(stepKey);
                routeStepCache.Remove(GetRouteStepCacheKey(current, destination, npc.TilePoint));
                return CustomerRouteAttemptResult.Failed;
            }

            if (EnsurePath(state, npc, routeApproach, routePhase))
                return CustomerRouteAttemptResult.Handled;

            // If EnsurePath returns false, the same deferral flag decides between Deferred and
            // Failed.
            return lastRoutePathBuildDeferred
                ? CustomerRouteAttemptResult.Deferred
                : CustomerRouteAttemptResult.Failed;
        }

        /// <summary>
        /// The key starts with the customer id and a colon, which is what the prefix clears below
        /// match on. Fingerprints are written as 16 hex digits each, so a topology change in either
        /// location gives a different key.
        /// </summary>
        private string GetActiveRouteStepKey(
            MirrorCustomerState state,
            MirrorCustomerPhase phase,
            GameLocation current,
            GameLocation destination)
        {
            ulong currentTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(current);
            ulong destinationTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(destination);
            return $"{state.Id}:{phase}:{current.NameOrUniqueName}->{destination.NameOrUniqueName}:topology={currentTopology:X16}-{destinationTopology:X16}";
        }

        /// <summary>
        /// The matching keys are copied to a list first, because removing entries while enumerating
        /// the dictionary's keys would throw.
        /// </summary>
        private void ClearActiveRouteSteps(MirrorCustomerState state)
        {
            string prefix = state.Id + ":";
            foreach (string key in activeRouteSteps.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                activeRouteSteps.Remove(key);
            }
        }

        /// <summary>
        /// Removes warp transitions and rejected route step identities whose keys start with the
        /// customer id and a colon; activeRouteSteps is left as it is.
        /// </summary>
        private void ClearCustomerRouteCycleState(MirrorCustomerState state)
        {
            string prefix = state.Id + ":";
            foreach (string key in lastCustomerWarpTransitions.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                lastCustomerWarpTransitions.Remove(key);
            }

            foreach (string key in rejectedCustomerRouteStepIdentities.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                rejectedCustomerRouteStepIdentities.Remove(key);
            }
        }
    }
}
