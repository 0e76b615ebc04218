/*
 * Moves a mirrored customer out of a store and walks it back until the real NPC it stands in for
 * can be restored. ExitStoreToFarm places the customer on the store's exterior, picks the release
 * tile, writes the exit review, and then either sends it to another store or sets the
 * WalkingOutFarm or ReturningToRealNpc phase. UpdateWalkingOutFarm and UpdateReturningToRealNpc
 * are phase handlers that run repeatedly, pathing one location at a time and calling
 * RemoveCustomerAndRestore once the customer is within a tile of its goal. The customer's state
 * fields and the dictionaries keyed by customer id or path key (source route plans, pending route
 * cursors, active path targets, retry ticks) are shared with the rest of the class. Recorded
 * routes are replayed in reverse only when the location's route topology fingerprint still matches
 * and every step moves at most one tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Steps run in order: clear indoor state, warp, fix the release tile, repair the position,
    /// review, then either continue shopping or set the return phase. The stored route plan is
    /// applied last because it requires the WalkingOutFarm phase to already be set.
    /// </summary>
    private void ExitStoreToFarm(MirrorCustomerState state, NPC npc)
    {
        ClearPath(state);
        state.IndoorNeedShown = false;

        // A missing exterior counts as a LeavingStore path failure, and the customer is not moved.
        if (GetStoreExteriorLocation(state) is not GameLocation exterior)
        {
            RecordPathFailure(state, MirrorCustomerPhase.LeavingStore, $"missing-store-exterior location={state.StoreExteriorLocationName}");
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.LeavingStore);
            return;
        }

        Point walkStart = ResolveStoreExteriorWalkStartTile(state, npc);
        // Point.Zero marks that no walkable start tile was found. The customer stays indoors with
        // its phase unchanged, and the landing tile is resolved only for the warning text.
        if (walkStart == Point.Zero)
        {
            Point fallback = ResolveStoreExteriorLandingTile(state, npc);
            services.Monitor.Log($"COS customer exit store blocked: exterior={exterior.NameOrUniqueName}, door={state.StoreExteriorDoorTile}, landing={fallback}", LogLevel.Warn);
            return;
        }

        Game1.warpCharacter(npc, exterior, walkStart.ToVector2());
        // Setting the tile after the warp puts the customer exactly on walkStart, which the
        // exterior repair below compares against.
        npc.setTileLocation(walkStart.ToVector2());
        if (exterior is Farm)
        {
            // An earlier release tile is kept only if it is not the store exit, is set, and is a
            // tile on this same exterior map.
            bool preserveReleaseTile = !state.ReturnReleaseIsStoreExit
                && state.ReturnReleaseTile != Point.Zero
                && state.ReturnReleaseLocationName.Equals(exterior.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && exterior.isTileOnMap(state.ReturnReleaseTile.ToVector2());
            if (!preserveReleaseTile)
            {
                state.ReturnReleaseLocationName = exterior.NameOrUniqueName;
                // If no release tile is kept, the return anchor is used when it lies on this
                // exterior map. Otherwise the walk start itself becomes the release tile and is
                // flagged as a store exit.
                if (state.ReturnAnchorTile != Point.Zero
                    && state.ReturnAnchorLocationName.Equals(exterior.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    && exterior.isTileOnMap(state.ReturnAnchorTile.ToVector2()))
                {
                    state.ReturnReleaseTile = state.ReturnAnchorTile;
                    state.ReturnReleaseIsStoreExit = false;
                }
                else
                {
                    state.ReturnReleaseTile = walkStart;
                    state.ReturnReleaseIsStoreExit = true;
                }
            }
        }
        EnsureCharacterRegistered(npc, exterior);
        // If the warp left the customer off the map's character list, off walkStart, or boxed in,
        // it is re-placed on walkStart.
        EnsureCustomerOnExteriorAfterStoreExit(state, npc, exterior, walkStart, "exit-store");
        TrackCustomerRoutePosition(state, npc);
        // Facing 3 is left in Stardew Valley's direction numbering.
        ForceFaceDirection(npc, 3);
        DebugCustomerLifecycleState? lifecycle = GetDebugCustomerLifecycle(state);
        if (lifecycle != null)
        {
            lifecycle.LeftStore = true;
        }

        // Exit-store may be reached by the continue-shopping fallback. Generate
        // the review line before leaving as well.
        if (state.RefreshOrderAtNextStore)
        {
            services.Reviews.EnsureExitReview(state);
        }

        // When another store is available the customer heads there, and the return phase setup
        // below is skipped.
        if (TryContinueShoppingAfterStoreExit(state, npc))
        {
            return;
        }

        // No further shop exists. Generate the final full‑store review only
        // when the customer has actually left this store.
        services.Reviews.EnsureExitReview(state);

        // Only a Farm exterior gets the walking-out phase. Any other exterior goes straight to
        // returning toward the real NPC.
        state.Phase = exterior is Farm ? MirrorCustomerPhase.WalkingOutFarm : MirrorCustomerPhase.ReturningToRealNpc;
        // -1 and 0 reset the timed exterior walk so no stale start tick is reused.
        state.ExteriorWalkStartTick = -1;
        state.ExteriorWalkDurationTicks = 0;
        ResetRouteStall(state);

        if (exterior is Farm)
        {
            // The result is ignored. If no stored plan fits, UpdateWalkingOutFarm builds its own
            // path to the release tile through EnsurePath.
            TryApplyStoredExteriorReturnRoutePlan(state, npc, exterior, walkStart);
        }
    }

    /// <summary>
    /// Reuses a recorded route so the customer retraces the way it came instead of pathing fresh.
    /// Two sources are tried in order: the exterior-specific nodes, which also need their store
    /// approach within a tile of the start, and then the general source plan for this location.
    /// Both must match the current topology fingerprint and have at least two nodes. Returns true
    /// only if the cursor ends up as the active path to the release tile.
    /// </summary>
    private bool TryApplyStoredExteriorReturnRoutePlan(MirrorCustomerState state, NPC npc, GameLocation exterior, Point exteriorStart)
    {
        // The phase check needs ExitStoreToFarm to have set WalkingOutFarm first. A missing plan
        // for this customer id also rejects the reuse.
        if (state.Phase != MirrorCustomerPhase.WalkingOutFarm
            || state.ReturnReleaseTile == Point.Zero
            || !state.ReturnReleaseLocationName.Equals(exterior.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || !returnSourceRoutePlans.TryGetValue(state.Id, out ReturnSourceRoutePlan? plan))
        {
            return false;
        }

        // Any change in the map's route topology changes the fingerprint and makes the recorded
        // nodes unusable.
        ulong fingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(exterior);
        IReadOnlyList<Point> storedNodes;
        string source;
        if (plan.ExteriorLocationName.Equals(exterior.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && plan.ExteriorReturnTile == state.ReturnReleaseTile
            && plan.ExteriorStoreApproach != Point.Zero
            && Distance(plan.ExteriorStoreApproach, exteriorStart) <= 1
            && plan.ExteriorTopologyFingerprint == fingerprint
            && plan.ExteriorNodes.Count >= 2)
        {
            storedNodes = plan.ExteriorNodes;
            source = "stored-exterior-return";
        }
        else if (plan.LocationName.Equals(exterior.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && plan.Target == state.ReturnReleaseTile
            && plan.TopologyFingerprint == fingerprint
            && plan.Nodes.Count >= 2)
        {
            storedNodes = plan.Nodes;
            source = "stored-source-return";
        }
        else
        {
            return false;
        }

        // The stored nodes run from the release tile toward the store, so reversing them gives the
        // outbound walk. For example, [R, a, b, S] becomes [S, b, a, R], and its last node must
        // equal the release tile.
        List<Point> nodes = storedNodes.Reverse().ToList();
        if (nodes.Count < 2 || nodes[nodes.Count - 1] != state.ReturnReleaseTile)
        {
            return false;
        }

        // A first node one tile from the start is bridged by prepending the start. For example, a
        // start of (10,5) and a first node of (11,5) gives [(10,5), (11,5), …]. A gap of more than
        // one tile rejects the plan.
        if (nodes[0] != exteriorStart)
        {
            if (Distance(nodes[0], exteriorStart) > 1)
            {
                return false;
            }
            nodes.Insert(0, exteriorStart);
        }

        // Every node must be on the map and each step adjacent to the previous one, so the cursor
        // never asks for a jump.
        for (int i = 0; i < nodes.Count; i++)
        {
            if (!exterior.isTileOnMap(nodes[i].ToVector2())
                || (i > 0 && Distance(nodes[i - 1], nodes[i]) > 1))
            {
                return false;
            }
        }

        ApplyPendingRouteCursor(
            state,
            npc,
            exterior,
            exteriorStart,
            new PendingRouteCursor(
                MirrorCustomerPhase.WalkingOutFarm,
                exterior.NameOrUniqueName,
                exteriorStart,
                state.ReturnReleaseTile,
                fingerprint,
                nodes,
                source));

        // Success is judged by the active path the cursor installed, not by
        // ApplyPendingRouteCursor's own outcome.
        return activePathTargets.TryGetValue(GetPathKey(state, MirrorCustomerPhase.WalkingOutFarm), out Point pathTarget)
            && pathTarget == state.ReturnReleaseTile;
    }

    /// <summary>
    /// Runs while the customer walks across the farm to its release tile or the farm entry tile.
    /// </summary>
    private void UpdateWalkingOutFarm(MirrorCustomerState state, NPC npc)
    {
        Farm farm = Game1.getFarm();
        // A customer found off the farm is re-placed at the exterior walk start instead of routed.
        // With no walk start, the attempt counts as a path failure.
        if (npc.currentLocation != farm)
        {
            Point walkStart = ResolveStoreExteriorWalkStartTile(state, npc);
            if (walkStart == Point.Zero)
            {
                RecordPathFailure(state, MirrorCustomerPhase.WalkingOutFarm, $"no-exterior-walk-start door={state.StoreExteriorDoorTile}");
                HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingOutFarm);
                return;
            }

            EnsureCustomerOnExteriorAfterStoreExit(state, npc, farm, walkStart, "walking-out-location-repair");
            return;
        }

        // The release tile is the goal only when it is set and lies on the farm. Otherwise the
        // farm entry tile is used.
        Point exitTile = state.ReturnReleaseLocationName.Equals(farm.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && state.ReturnReleaseTile != Point.Zero
                ? state.ReturnReleaseTile
                : state.FarmEntryTile;

        if (HasCompletedPathToTile(npc, exitTile))
        {
            ClearPath(state);
            DebugCustomerLifecycleState? lifecycle = GetDebugCustomerLifecycle(state);
            if (lifecycle != null)
            {
                lifecycle.ExitedFarm = true;
            }
            // A release tile on the farm that is not the store exit, while the anchor is on
            // another map, is treated as the return point itself, so the real NPC is restored here
            // without further routing.
            if (state.ReturnReleaseLocationName.Equals(farm.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && state.ReturnReleaseTile != Point.Zero
                && !state.ReturnReleaseIsStoreExit
                && !state.ReturnAnchorLocationName.Equals(farm.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                services.Monitor.Log($"COS customer reached reciprocal Farm return anchor; restoring real NPC: realNpc={state.RealNpcName}, tile={exitTile}, original={state.ReturnAnchorLocationName}@{state.ReturnAnchorTile}", LogLevel.Info);
                RemoveCustomerAndRestore(state, npc);
                return;
            }

            // All other arrivals hand off to ReturningToRealNpc, which routes toward the anchor or
            // the real NPC.
            state.Phase = MirrorCustomerPhase.ReturningToRealNpc;
            TrackCustomerRoutePosition(state, npc);
            services.Monitor.Log($"COS customer reached farm exit; returning to real NPC: realNpc={state.RealNpcName}, tile={npc.TilePoint}, target={exitTile}", LogLevel.Info);
            return;
        }

        // Only a failed path build goes to the repeated-failure handler. A successful call leaves
        // the walk to continue on later updates.
        if (!EnsurePath(state, npc, exitTile, MirrorCustomerPhase.WalkingOutFarm))
        {
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingOutFarm);
        }
    }

    /// <summary>
    /// Repairs the customer's placement after a store exit. It returns early only when the customer
    /// is already on the exterior, on exteriorStart, in the map's character list, and has a clear
    /// step. Otherwise it removes the customer from every location and places it again.
    /// </summary>
    private void EnsureCustomerOnExteriorAfterStoreExit(MirrorCustomerState state, NPC npc, GameLocation exterior, Point exteriorStart, string reason)
    {
        if (npc.currentLocation == exterior
            && npc.TilePoint == exteriorStart
            && exterior.characters.Contains(npc)
            && HasAnyClearMovementStep(exterior, npc))
        {
            return;
        }

        string previousLocation = npc.currentLocation?.NameOrUniqueName ?? "null";
        Point previousTile = npc.TilePoint;

        // Removing it from all locations first keeps a single copy from being listed on both the
        // old and new maps.
        RemoveRuntimeCustomerFromAllLocations(npc);

        npc.currentLocation = exterior;
        npc.setTileLocation(exteriorStart.ToVector2());
        // Clearing both controllers stops any leftover game pathing from moving the customer off
        // the start tile. It also keeps the customer from destroying objects it walks over.
        npc.controller = null;
        npc.temporaryController = null;
        npc.willDestroyObjectsUnderfoot = false;
        EnsureCharacterRegistered(npc, exterior);
        ClearPath(state);
        TrackCustomerRoutePosition(state, npc);
        ResetRouteStall(state);

        // The id is cut to at most 8 characters, and Math.Min keeps shorter ids from throwing.
        services.Monitor.Log($"COS customer exterior-exit location repair: reason={reason}, customer={state.Id[..Math.Min(8, state.Id.Length)]}, from={previousLocation}@{previousTile}, to={exterior.NameOrUniqueName}@{exteriorStart}", LogLevel.Trace);
    }

    /// <summary>
    /// Restores the real NPC when it no longer exists or has no location. Otherwise the stored
    /// anchor is tried first. Only after that does the customer route map by map toward the real
    /// NPC and walk to its current tile.
    /// </summary>
    private void UpdateReturningToRealNpc(MirrorCustomerState state, NPC npc)
    {
        NPC? real = GetRealNpcCached(state.RealNpcName);
        if (real == null || real.currentLocation == null)
        {
            RemoveCustomerAndRestore(state, npc);
            return;
        }

        // Prefer the stored return anchor over the real NPC's current tile.
        if (TryRouteToReturnAnchorOrRelease(state, npc, real))
        {
            return;
        }

        if (npc.currentLocation != real.currentLocation)
        {
            CustomerRouteAttemptResult routeResult = TryRouteTowardLocation(state, npc, real.currentLocation, MirrorCustomerPhase.ReturningToRealNpc);
            // After a failed map step, the anchor is retried once before the failure is recorded.
            if (routeResult == CustomerRouteAttemptResult.Failed)
            {
                if (TryRouteToReturnAnchorOrRelease(state, npc, real))
                {
                    return;
                }

                RecordPathFailure(state, MirrorCustomerPhase.ReturningToRealNpc, $"route-step-failed from={npc.currentLocation?.NameOrUniqueName} to={real.currentLocation.NameOrUniqueName}");
                HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.ReturningToRealNpc);
            }

            return;
        }

        // Once on the same map, a real NPC standing on an invalid tile ends the walk at once
        // instead of pathing to it.
        if (!IsValidRealNpcReturnTarget(real))
        {
            services.Monitor.Log($"COS return reached real NPC map but target tile is invalid; restoring real NPC: real={real.Name}, loc={real.currentLocation.NameOrUniqueName}, tile={real.TilePoint}, customerTile={npc.TilePoint}", LogLevel.Info);
            RemoveCustomerAndRestore(state, npc);
            return;
        }

        // Keep following an active return path instead of re-pathing every tick.
        if (TryContinueActiveReturnPath(state, npc))
        {
            return;
        }

        // Arriving within one tile of the active path's target counts as reaching the real NPC,
        // even if that target was an earlier tile of a real NPC that keeps moving.
        Point activeTarget = GetActivePathTarget(state);
        if (activeTarget != Point.Zero && Distance(npc.TilePoint, activeTarget) <= 1)
        {
            RemoveCustomerAndRestore(state, npc);
            return;
        }

        Point target = real.TilePoint;
        if (!EnsurePath(state, npc, target, MirrorCustomerPhase.ReturningToRealNpc))
        {
            // A deferred path build is not a failure, so this update waits without counting it.
            if (lastRoutePathBuildDeferred)
            {
                return;
            }

            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.ReturningToRealNpc);
            return;
        }

        if (Distance(npc.TilePoint, target) <= 1)
        {
            RemoveCustomerAndRestore(state, npc);
        }
    }

    /// <summary>
    /// Returns true when the anchor logic took charge of this update, including waiting or failing,
    /// so the caller does not also path toward the real NPC. It returns false when there is no
    /// anchor, or when the anchor is on the real NPC's map and no source route plan exists.
    /// </summary>
    private bool TryRouteToReturnAnchorOrRelease(MirrorCustomerState state, NPC npc, NPC real)
    {
        if (npc.currentLocation == null || !TryGetReturnAnchor(state, out GameLocation? anchorLocation, out Point anchorTile))
        {
            return false;
        }

        if (anchorLocation == real.currentLocation && !returnSourceRoutePlans.ContainsKey(state.Id))
        {
            return false;
        }

        if (npc.currentLocation == anchorLocation)
        {
            // An unset anchor tile (Point.Zero) counts as already reached once the customer is on
            // the anchor map.
            if (anchorTile == Point.Zero || Distance(npc.TilePoint, anchorTile) <= 1)
            {
                services.Monitor.Log($"COS customer return using stored anchor; restoring real NPC: realNpc={state.RealNpcName}, anchor={anchorLocation.NameOrUniqueName}@{anchorTile}, reason={state.ReturnAnchorReason}, original={real.currentLocation.NameOrUniqueName}@{real.TilePoint}", LogLevel.Info);
                RemoveCustomerAndRestore(state, npc);
                return true;
            }

            if (TryContinueReturnAnchorPlan(state, npc, anchorLocation, anchorTile, real))
            {
                return true;
            }

            Point exitTile = anchorTile;
            // If the path to the anchor is not ready, a short transient retry delay is set and
            // true is still returned, so the caller does not switch to the real NPC's tile.
            if (!EnsurePath(state, npc, exitTile, MirrorCustomerPhase.ReturningToRealNpc))
            {
                LogReturnRoutePlan(state, npc, $"anchor-path-wait target={exitTile} anchor={anchorTile}");
                nextPathRetryTicks[GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc)] = services.WorldSimulationClock.Tick + GetTransientPathRetryTicks(state, MirrorCustomerPhase.ReturningToRealNpc);
                return true;
            }

            return true;
        }

        // Pre-builds the path inside the anchor map before the customer crosses. Its result does
        // not affect this update.
        TryPrepareReturnAnchorRouteCursor(state, npc, anchorLocation, anchorTile);

        // Route one location at a time instead of teleporting the customer
        // to the anchor map.
        string pendingKey = GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
        // The previous target and location are captured so the reroute message is logged only when
        // the route actually changes.
        Point previousTarget = activePathTargets.GetValueOrDefault(pendingKey);
        string previousLocation = activePathLocations.GetValueOrDefault(pendingKey, "");
        bool hadPreviousRoute = previousTarget != Point.Zero && !string.IsNullOrWhiteSpace(previousLocation);
        CustomerRouteAttemptResult result = TryRouteTowardLocation(state, npc, anchorLocation, MirrorCustomerPhase.ReturningToRealNpc);
        if (result == CustomerRouteAttemptResult.Handled)
        {
            Point currentTarget = activePathTargets.GetValueOrDefault(pendingKey);
            string currentLocation = activePathLocations.GetValueOrDefault(pendingKey, "");
            bool hasCurrentRoute = currentTarget != Point.Zero && !string.IsNullOrWhiteSpace(currentLocation);
            bool changedRoute = hasCurrentRoute
                && (!hadPreviousRoute
                    || currentTarget != previousTarget
                    || !string.Equals(currentLocation, previousLocation, StringComparison.OrdinalIgnoreCase));
            if (changedRoute)
            {
                services.Monitor.Log($"COS customer return rerouted to stored anchor: realNpc={state.RealNpcName}, from={npc.currentLocation.NameOrUniqueName}@{npc.TilePoint}, anchor={anchorLocation.NameOrUniqueName}@{anchorTile}, reason={state.ReturnAnchorReason}, original={real.currentLocation.NameOrUniqueName}@{real.TilePoint}", LogLevel.Info);
            }

            return true;
        }

        if (result == CustomerRouteAttemptResult.Failed)
        {
            int failures = RecordPathFailure(state, MirrorCustomerPhase.ReturningToRealNpc, $"anchor-route-step-failed from={npc.currentLocation.NameOrUniqueName} to={anchorLocation.NameOrUniqueName}");
            // Once failures reach the policy maximum (at least 1), the path is cleared and the
            // longer retry delay applies. Smaller counts keep retrying on the next update.
            if (failures >= Math.Max(1, state.BehaviorSnapshot.PathFailurePolicy.MaxFailures))
            {
                string pathKey = GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
                ClearPathForPhase(state, MirrorCustomerPhase.ReturningToRealNpc);
                nextPathRetryTicks[pathKey] = services.WorldSimulationClock.Tick + GetPathRetryTicks(state, MirrorCustomerPhase.ReturningToRealNpc);
            }
        }

        return true;
    }

    /// <summary>
    /// Prepares a node list for the customer's arrival in the anchor map. This happens only when
    /// the next route step leads directly into that map and does not release the customer at the
    /// entrance.
    /// </summary>
    private bool TryPrepareReturnAnchorRouteCursor(MirrorCustomerState state, NPC npc, GameLocation anchorLocation, Point anchorTile)
    {
        if (npc.currentLocation == null || anchorTile == Point.Zero || npc.currentLocation == anchorLocation)
        {
            return false;
        }

        int searchLimit = GetCustomerPathSearchLimit(state, MirrorCustomerPhase.ReturningToRealNpc);
        RouteStepState? step = ResolveRouteStep(npc.currentLocation, anchorLocation, npc, searchLimit);
        if (!step.HasValue
            || !step.Value.NextLocationName.Equals(anchorLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || step.Value.ReleaseAtEntrance)
        {
            return false;
        }

        // The sensor is the exit tile's square in pixels. For example, exit tile (3,7) gives a
        // rectangle at (3·tileSize, 7·tileSize) that is one tile wide, used to find the warp the
        // customer will take.
        Rectangle edgeSensor = new(step.Value.ExitTile.X * Game1.tileSize, step.Value.ExitTile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        Warp? warp = npc.currentLocation.isCollidingWithWarpOrDoor(edgeSensor, npc);
        Point landing = ResolveWarpLandingTile(npc.currentLocation, anchorLocation, warp, npc);
        if (landing == Point.Zero || !anchorLocation.isTileOnMap(landing.ToVector2()))
        {
            return false;
        }

        string pendingKey = GetPendingRouteCursorKey(state, MirrorCustomerPhase.ReturningToRealNpc, anchorLocation);
        ulong fingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(anchorLocation);
        // A cached cursor is kept if the topology matches, its start is within 1 tile of the
        // landing, and its target is within 4 of the anchor. Any other cached cursor is dropped
        // and rebuilt.
        if (pendingRouteCursors.TryGetValue(pendingKey, out PendingRouteCursor cached))
        {
            if (cached.TopologyFingerprint == fingerprint
                && cached.Start != Point.Zero
                && cached.Target != Point.Zero
                && cached.Nodes.Count > 0
                && Distance(cached.Start, landing) <= 1
                && Distance(cached.Target, anchorTile) <= 4)
            {
                return true;
            }

            pendingRouteCursors.Remove(pendingKey);
        }

        // A reversed recorded source route is preferred over a fresh search.
        if (TryPrepareReversedSourceReturnCursor(
            state,
            npc,
            anchorLocation,
            anchorTile,
            landing,
            pendingKey,
            fingerprint))
        {
            return true;
        }

        // The target may be any reachable tile within 4 tiles of the anchor. Point.Zero means none
        // was found.
        Point routeTarget = ResolveReachableTargetNear(anchorLocation, landing, anchorTile, npc, 4, searchLimit);
        if (routeTarget == Point.Zero)
        {
            return false;
        }

        // A prepared path for this exact leg is reused when present. The prepared slot is cleared
        // either way so a later leg cannot pick it up.
        if (!TryGetPreparedRoutePath(anchorLocation, landing, routeTarget, out Stack<Point>? prepared))
        {
            prepared = TryFindCustomerPath(anchorLocation, landing, routeTarget, npc, searchLimit, state.Id);
        }
        ClearPreparedRoutePath();

        if (prepared == null || prepared.Count == 0)
        {
            return false;
        }

        // The landing tile is trimmed from the path and then added once at the front, so the nodes
        // start on the landing without a duplicate.
        TrimCurrentTileFromPath(prepared, landing);
        List<Point> nodes = new(1 + prepared.Count) { landing };
        nodes.AddRange(prepared);
        pendingRouteCursors[pendingKey] = new PendingRouteCursor(
            MirrorCustomerPhase.ReturningToRealNpc,
            anchorLocation.NameOrUniqueName,
            landing,
            routeTarget,
            fingerprint,
            nodes,
            $"return-anchor-prewarm anchor={anchorTile}");

        services.Monitor.Log($"COS customer return anchor cursor prewarmed: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, from={npc.currentLocation.NameOrUniqueName}@{npc.TilePoint}, next={anchorLocation.NameOrUniqueName}@{landing}, target={routeTarget}, anchor={anchorTile}, count={Math.Max(0, nodes.Count - 1)}", LogLevel.Trace);
        return true;
    }

    /// <summary>
    /// Builds the anchor-map cursor by reversing the route the customer took out of that map. The
    /// recorded nodes are joined at the first tile near the landing. If none is near, a fresh
    /// bridge path to the recorded exit approach is used first. The cursor is stored only if every
    /// step is adjacent and the route ends within one tile of the anchor.
    /// </summary>
    private bool TryPrepareReversedSourceReturnCursor(
        MirrorCustomerState state,
        NPC npc,
        GameLocation anchorLocation,
        Point anchorTile,
        Point landing,
        string pendingKey,
        ulong topologyFingerprint)
    {
        // The plan must be for this map, match the current topology, end within one tile of the
        // anchor, and hold at least two nodes.
        if (!returnSourceRoutePlans.TryGetValue(state.Id, out ReturnSourceRoutePlan? plan)
            || !plan.LocationName.Equals(anchorLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || plan.TopologyFingerprint != topologyFingerprint
            || Distance(plan.Target, anchorTile) > 1
            || plan.Nodes.Count < 2)
        {
            return false;
        }

        List<Point> nodes = plan.Nodes.Reverse().ToList();
        // The reversed route is joined at the first node within a tile of the landing, and the
        // customer walks from there.
        int sourceIndex = nodes.FindIndex(tile => Distance(tile, landing) <= 1);
        List<Point> projectedNodes = new(1 + Math.Max(0, nodes.Count)) { landing };
        bool usedVanillaBridge = false;

        if (sourceIndex < 0)
        {
            // Without a nearby node, a bridge is tried only when the exit approach is within 8
            // tiles of the landing.
            if (Distance(plan.ExitApproach, landing) > 8)
            {
                return false;
            }

            // Walk from the landing tile to the recorded exit approach before
            // following the recorded path, so the customer doesn't jump to the
            // first recorded node.
            Stack<Point>? bridge = TryFindCustomerPath(
                anchorLocation,
                landing,
                plan.ExitApproach,
                npc,
                GetCustomerPathSearchLimit(state, MirrorCustomerPhase.ReturningToRealNpc),
                state.Id,
                allowBlockedFallback: true,
                plannedLocations: null,
                plannerReason: "return-source-bridge");
            if (bridge == null || bridge.Count == 0)
            {
                return false;
            }

            TrimCurrentTileFromPath(bridge, landing);
            projectedNodes.AddRange(bridge);
            // The bridge must end exactly on the exit approach so the recorded nodes continue from
            // the same tile.
            if (projectedNodes[projectedNodes.Count - 1] != plan.ExitApproach)
            {
                return false;
            }

            sourceIndex = nodes.FindIndex(tile => tile == plan.ExitApproach);
            if (sourceIndex < 0)
            {
                return false;
            }
            usedVanillaBridge = true;
        }

        // Consecutive duplicates are skipped. For example, a list ending at (5,5) followed by
        // nodes (5,5), (5,6) gains only (5,6).
        for (int i = sourceIndex; i < nodes.Count; i++)
        {
            Point node = nodes[i];
            if (projectedNodes[projectedNodes.Count - 1] != node)
            {
                projectedNodes.Add(node);
            }
        }

        // The final node is the route's target, which may differ from the anchor by one tile.
        if (projectedNodes.Count < 2 || Distance(projectedNodes[projectedNodes.Count - 1], anchorTile) > 1)
        {
            return false;
        }

        for (int i = 1; i < projectedNodes.Count; i++)
        {
            if (Distance(projectedNodes[i - 1], projectedNodes[i]) > 1)
            {
                return false;
            }
        }

        pendingRouteCursors[pendingKey] = new PendingRouteCursor(
            MirrorCustomerPhase.ReturningToRealNpc,
            anchorLocation.NameOrUniqueName,
            landing,
            projectedNodes[projectedNodes.Count - 1],
            topologyFingerprint,
            projectedNodes,
            usedVanillaBridge
                ? "return-anchor-prewarm reversed-source-path bridge=vanilla"
                : "return-anchor-prewarm reversed-source-path");
        services.Monitor.Log($"COS customer return source path reversed: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, loc={anchorLocation.NameOrUniqueName}, landing={landing}, exitApproach={plan.ExitApproach}, bridge={(usedVanillaBridge ? "vanilla" : "adjacent")}, target={projectedNodes[projectedNodes.Count - 1]}, anchor={anchorTile}, count={projectedNodes.Count - 1}", LogLevel.Trace);
        return true;
    }

    /// <summary>
    /// The out tile is always set to the stored anchor tile, even when false is returned. The
    /// location is set only when the named location exists.
    /// </summary>
    private bool TryGetReturnAnchor(MirrorCustomerState state, out GameLocation? location, out Point tile)
    {
        location = null;
        tile = state.ReturnAnchorTile;
        if (string.IsNullOrWhiteSpace(state.ReturnAnchorLocationName))
        {
            return false;
        }

        GameLocation? anchorLocation = Game1.getLocationFromName(state.ReturnAnchorLocationName);
        if (anchorLocation == null)
        {
            return false;
        }

        location = anchorLocation;
        return true;
    }
}
