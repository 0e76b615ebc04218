/*
 * Moves mirror customers between game locations along a route. It picks the next exit step, walks
 * to a reachable tile beside it, warps through the vanilla warp there, and keeps the customer from
 * bouncing back through the warp it just used. TryWarpCustomerThroughExit records each completed
 * warp in lastCustomerWarpTransitions, and TryAvoidReciprocalCustomerWarp later reads that record
 * to detect a step that would undo it. Rejected steps are stored per route context in
 * rejectedCustomerRouteStepIdentities and feed the next FindNextRouteStep search. Found steps go
 * into routeStepCache under topology-fingerprinted keys. A pending route cursor stored for a
 * target location is taken and applied once the customer lands there.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Pathfinding;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Returns null when the selected step is not reciprocal, or after recording rejections so the
    /// caller takes that step once. Returns Deferred when another step was chosen or the search is
    /// still building. A step is reciprocal when its exit and landing match, within radius 2, the
    /// reverse of the last warp recorded for this customer, phase and destination.
    /// </summary>
    private CustomerRouteAttemptResult? TryAvoidReciprocalCustomerWarp(
        MirrorCustomerState state,
        NPC npc,
        MirrorCustomerPhase routePhase,
        GameLocation current,
        GameLocation destination,
        string activeStepKey,
        RouteStepState selectedStep)
    {
        // Without a recorded transition or a resolvable warp on the selected exit there is nothing
        // to compare, so the method returns null and the caller keeps its step.
        string transitionKey = GetCustomerRouteContextKey(state, routePhase, destination);
        if (!lastCustomerWarpTransitions.TryGetValue(transitionKey, out CustomerWarpTransition previousTransition)
            || !TryResolveCustomerRouteWarp(state, npc, current, selectedStep.ExitTile, out GameLocation selectedTargetLocation, out Point selectedLandingTile)
            || !NpcRoutingAlgorithms.IsReciprocalWarpTransition(
                current.NameOrUniqueName,
                selectedStep.ExitTile.X,
                selectedStep.ExitTile.Y,
                selectedTargetLocation.NameOrUniqueName,
                selectedLandingTile.X,
                selectedLandingTile.Y,
                previousTransition.FromLocationName,
                previousTransition.FromExitTile.X,
                previousTransition.FromExitTile.Y,
                previousTransition.ToLocationName,
                previousTransition.ToLandingTile.X,
                previousTransition.ToLandingTile.Y,
                radius: 2))
        {
            return null;
        }

        // The current path is dropped before re-searching, because it led toward the rejected
        // exit.
        ClearPathForPhase(state, routePhase, preserveArrival: false);
        HashSet<string> rejectedSteps = GetRejectedCustomerRouteSteps(state, routePhase, current, destination);
        // The stored rejection set is copied rather than extended, so the extra rejections below
        // apply only to this one search and are not saved for the current location.
        HashSet<string> repairRejectedSteps = rejectedSteps is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(rejectedSteps, StringComparer.OrdinalIgnoreCase);
        // Other exits in this location can also lead straight back through the recorded warp, so
        // every adjacent step that is reciprocal is excluded too, not only the selected one.
        foreach (RouteStepState adjacentStep in GetValidAdjacentRouteSteps(current, npc))
        {
            if (TryResolveCustomerRouteWarp(state, npc, current, adjacentStep.ExitTile, out GameLocation adjacentTargetLocation, out Point adjacentLandingTile)
                && NpcRoutingAlgorithms.IsReciprocalWarpTransition(
                    current.NameOrUniqueName,
                    adjacentStep.ExitTile.X,
                    adjacentStep.ExitTile.Y,
                    adjacentTargetLocation.NameOrUniqueName,
                    adjacentLandingTile.X,
                    adjacentLandingTile.Y,
                    previousTransition.FromLocationName,
                    previousTransition.FromExitTile.X,
                    previousTransition.FromExitTile.Y,
                    previousTransition.ToLocationName,
                    previousTransition.ToLandingTile.X,
                    previousTransition.ToLandingTile.Y,
                    radius: 2))
            {
                repairRejectedSteps.Add(GetRouteStepIdentity(adjacentStep.NextLocationName, adjacentStep.ExitTile));
            }
        }

        repairRejectedSteps.Add(GetRouteStepIdentity(selectedStep.NextLocationName, selectedStep.ExitTile));

        // Only while walking to the store door, and only when a return anchor is set and the
        // customer is not already in it, the search may aim at the anchor location instead.
        string? reverseTargetName = routePhase == MirrorCustomerPhase.WalkingToStoreDoor
            && !string.IsNullOrWhiteSpace(state.ReturnAnchorLocationName)
            && !current.NameOrUniqueName.Equals(state.ReturnAnchorLocationName, StringComparison.OrdinalIgnoreCase)
                ? state.ReturnAnchorLocationName
                : null;

        // The flag is reset here so that afterwards it reflects only this FindNextRouteStep call,
        // letting a deferred search be told apart from a real failure.
        lastRoutePathBuildDeferred = false;
        RouteStepState? reverseStep = FindNextRouteStep(
            current,
            destination,
            npc,
            reverseTargetName,
            GetCustomerPathSearchLimit(state, routePhase),
            repairRejectedSteps);
        if (reverseStep.HasValue)
        {
            // The replacement step overwrites the active step for this key. The caller gets
            // Deferred and picks it up on a later update instead of warping now.
            activeRouteSteps[activeStepKey] = reverseStep.Value;
            services.Monitor.Log(
                $"COS customer reciprocal route avoided: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={routePhase}, location={current.NameOrUniqueName}, rejectedExit={selectedStep.ExitTile}, rejectedNext={selectedStep.NextLocationName}, action=continue-current, nextExit={reverseStep.Value.ExitTile}, next={reverseStep.Value.NextLocationName}",
                LogLevel.Info);
            return CustomerRouteAttemptResult.Deferred;
        }

        if (lastRoutePathBuildDeferred)
        {
            return CustomerRouteAttemptResult.Deferred;
        }

        // This context is keyed with the selected target as its "from" location. The rejections
        // gathered below therefore take effect once the customer has crossed into that location,
        // not here.
        string repairContextKey = GetRejectedCustomerRouteContextKey(
            state,
            routePhase,
            selectedTargetLocation,
            destination);
        if (!rejectedCustomerRouteStepIdentities.TryGetValue(repairContextKey, out HashSet<string>? repairedRejectedSteps))
        {
            repairedRejectedSteps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            rejectedCustomerRouteStepIdentities[repairContextKey] = repairedRejectedSteps;
        }

        // A reciprocal rejection is a transition, not the current stable node.
        // Re-rank the reverse candidate from the confirmed node instead of
        // cancelling the whole departure. If no valid child remains, only then
        // try one reverse from the source. This prevents two warps from
        // cyclically rejecting each other and leaving a new customer pinball-
        // bounced between the same two buildings.
        foreach (RouteStepState repairStep in GetValidAdjacentRouteSteps(selectedTargetLocation, npc))
        {
            // Steps out of the target location that belong to the same warp cluster as the
            // recorded transition would lead back into it, so they are rejected in the stored,
            // persistent set.
            if (TryResolveCustomerRouteWarp(state, npc, selectedTargetLocation, repairStep.ExitTile, out GameLocation repairTargetLocation, out Point repairLandingTile)
                && NpcRoutingAlgorithms.IsSameWarpTransitionCluster(
                    selectedTargetLocation.NameOrUniqueName,
                    repairStep.ExitTile.X,
                    repairStep.ExitTile.Y,
                    repairTargetLocation.NameOrUniqueName,
                    repairLandingTile.X,
                    repairLandingTile.Y,
                    previousTransition.FromLocationName,
                    previousTransition.FromExitTile.X,
                    previousTransition.FromExitTile.Y,
                    previousTransition.ToLocationName,
                    previousTransition.ToLandingTile.X,
                    previousTransition.ToLandingTile.Y,
                    radius: 2))
            {
                repairedRejectedSteps.Add(
                    GetRouteStepIdentity(repairStep.NextLocationName, repairStep.ExitTile));
            }
        }

        // An identity built from the recorded transition's destination name and its exit tile is
        // also added to the stored set.
        repairedRejectedSteps.Add(
            GetRouteStepIdentity(previousTransition.ToLocationName, previousTransition.FromExitTile));

        // The cached step for the target location from the landing tile is dropped. Otherwise
        // ResolveRouteStep would return the old step after the warp and ignore the new rejections,
        // since after warping the NPC stands on that tile and the cache key matches.
        routeStepCache.Remove(GetRouteStepCacheKey(selectedTargetLocation, destination, selectedLandingTile));

        services.Monitor.Log(
            $"COS customer reciprocal route recovery: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={routePhase}, from={current.NameOrUniqueName}, reverseExit={selectedStep.ExitTile}, to={selectedTargetLocation.NameOrUniqueName}, action=reverse-once-and-reject-reciprocal-cluster, rejectedCount={repairedRejectedSteps.Count}, rejectedOriginal={previousTransition.FromLocationName}@{previousTransition.FromExitTile}->{previousTransition.ToLocationName}",
            LogLevel.Warn);

        // Returning null lets the caller go through the selected exit this one time.
        return null;
    }

    /// <summary>
    /// Resolves where going through exitTile would place the NPC, returning false when there is no
    /// warp on that tile, no location by the warp's target name, or no landing tile. Point.Zero is
    /// used as the "no tile" value, so tile (0,0) never counts as a landing.
    /// </summary>
    private bool TryResolveCustomerRouteWarp(
        MirrorCustomerState state,
        NPC npc,
        GameLocation current,
        Point exitTile,
        out GameLocation? targetLocation,
        out Point targetTile)
    {
        targetLocation = null;
        targetTile = Point.Zero;
        // The warp test works in pixels. With the usual tile size of 64, exit tile (3,5) becomes
        // the 64×64 rectangle at (192,320).
        Rectangle exitArea = new(exitTile.X * Game1.tileSize, exitTile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        Warp? warp = current.isCollidingWithWarpOrDoor(exitArea, npc);
        if (warp is null)
        {
            return false;
        }

        GameLocation? candidate = Game1.getLocationFromName(warp.TargetName);
        if (candidate is null)
        {
            return false;
        }

        targetLocation = candidate;
        targetTile = ResolveWarpLandingTile(current, targetLocation, warp, npc);
        if (targetTile == Point.Zero)
        {
            return false;
        }

        targetTile = ResolveCustomerWarpLandingTile(state, current, targetLocation, warp, targetTile, npc);
        return targetTile != Point.Zero;
    }

    /// <summary>
    /// Returns the live stored set for this customer, phase, destination and current location, or
    /// null if none was recorded. Callers that add to it change the stored rejections.
    /// </summary>
    private HashSet<string>? GetRejectedCustomerRouteSteps(
        MirrorCustomerState state,
        MirrorCustomerPhase routePhase,
        GameLocation current,
        GameLocation destination)
    {
        string rejectedKey = GetRejectedCustomerRouteContextKey(state, routePhase, current, destination);
        return rejectedCustomerRouteStepIdentities.TryGetValue(rejectedKey, out HashSet<string>? rejectedSteps)
            ? rejectedSteps
            : null;
    }

    private string GetCustomerRouteContextKey(
        MirrorCustomerState state,
        MirrorCustomerPhase routePhase,
        GameLocation destination)
    {
        // Keys by customer id, phase and destination, for example
        // "abc123:WalkingToStoreDoor:destination=Town". The same customer heading elsewhere or in
        // another phase gets a separate transition record.
        return $"{state.Id}:{routePhase}:destination={destination.NameOrUniqueName}";
    }

    private string GetRejectedCustomerRouteContextKey(
        MirrorCustomerState state,
        MirrorCustomerPhase routePhase,
        GameLocation current,
        GameLocation destination)
    {
        // Adds the current location to the route context, for example
        // "...:destination=Town:from=Farm". Rejections are therefore scoped to the location where
        // the step would be taken.
        return $"{GetCustomerRouteContextKey(state, routePhase, destination)}:from={current.NameOrUniqueName}";
    }

    private static string GetRouteStepIdentity(string nextLocationName, Point exitTile)
    {
        // Produces identities such as "Town@12,40". Sets holding them use an ordinal ignore-case
        // comparer, so location name case does not matter.
        return $"{nextLocationName}@{exitTile.X},{exitTile.Y}";
    }

    /// <summary>
    /// Returns true when an existing path can carry on toward the exit instead of being rebuilt.
    /// That requires a path key with a non-zero target in this same location, lying within distance
    /// 4 of exitTile.
    /// </summary>
    private bool TryContinueActiveRouteStepPath(
        MirrorCustomerState state,
        NPC npc,
        MirrorCustomerPhase routePhase,
        GameLocation location,
        Point exitTile)
    {
        string pathKey = GetPathKey(state, routePhase);
        if (!activePathTargets.TryGetValue(pathKey, out Point activeTarget) ||
            !activePathLocations.TryGetValue(pathKey, out string? activeLocationName) ||
            !activeLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            activeTarget == Point.Zero ||
            Distance(activeTarget, exitTile) > 4)
        {
            return false;
        }

        // Offscreen routes have no live walking controller to check, so a matching target is
        // enough.
        if (state.OffscreenRouteActive)
        {
            return true;
        }

        // Onscreen, the path is only alive if the NPC has a controller or a manual outdoor path is
        // active. Otherwise the caller must build a new one.
        if (npc.controller is null && !HasActiveManualOutdoorPath(state, npc, routePhase))
        {
            return false;
        }

        KeepPathActive(state, npc);
        return true;
    }

    /// <summary>
    /// Finds a tile near an exit that the NPC can actually path to from start, and stores the found
    /// path so later movement can reuse it. It tries defaultApproachTile first, then rings of
    /// radius 1 to 4 around exitTile. It returns Point.Zero when nothing is reachable or when a
    /// path build was deferred.
    /// </summary>
    private Point ResolveReachableRouteApproachTile(
        GameLocation location,
        Point start,
        Point exitTile,
        Point defaultApproachTile,
        NPC npc,
        CustomerSourceRouteDiagnostics? diagnostics = null,
        string diagnosticStage = "",
        int searchLimit = MaxPathSearchIterations)
    {
        string routeStage = string.IsNullOrWhiteSpace(diagnosticStage) ? "route-approach" : diagnosticStage;
        if (defaultApproachTile != Point.Zero &&
            IsSafePathEndpoint(location, defaultApproachTile, npc))
        {
            // A path already prepared for this start and tile makes a new search unnecessary.
            if (TryGetPreparedRoutePath(location, start, defaultApproachTile, out _))
            {
                return defaultApproachTile;
            }

            Stack<Point>? approachPath = TryFindCustomerPath(
                location,
                start,
                defaultApproachTile,
                npc,
                searchLimit,
                null,
                false,
                diagnostics,
                routeStage + ":default");
            if (approachPath is not null)
            {
                StorePreparedRoutePath(location, start, defaultApproachTile, approachPath);
                return defaultApproachTile;
            }

            // A deferred search is not a failure. Returning Zero here makes the caller retry later
            // instead of settling for a ring tile while the default may still be reachable.
            if (lastRoutePathBuildDeferred)
            {
                return Point.Zero;
            }
        }

        // Within each radius, candidates are scanned by x then y, and the first one with a found
        // path is returned. Tiles passing the distance filter at a smaller radius are also tested
        // again at each larger radius.
        for (int radius = 1; radius <= 4; radius++)
        {
            for (int x = exitTile.X - radius; x <= exitTile.X + radius; x++)
            {
                for (int y = exitTile.Y - radius; y <= exitTile.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, exitTile) > radius ||
                        !IsSafePathEndpoint(location, candidate, npc))
                    {
                        continue;
                    }

                    diagnostics?.RecordCandidate(
                        $"{routeStage}:exit-radius-{radius}",
                        candidate);
                    Stack<Point>? approachPath = TryFindCustomerPath(
                        location,
                        start,
                        candidate,
                        npc,
                        searchLimit,
                        null,
                        false,
                        diagnostics,
                        $"{routeStage}:exit-radius-{radius}");
                    if (approachPath is null)
                    {
                        // As with the default tile, a deferred search stops the whole scan so the
                        // result is not a tile chosen only because another search was postponed.
                        if (lastRoutePathBuildDeferred)
                        {
                            return Point.Zero;
                        }

                        continue;
                    }

                    StorePreparedRoutePath(location, start, candidate, approachPath);
                    return candidate;
                }
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Returns the next step from current toward destination, cached per start tile and route
    /// topology. After a failed search, lookups for the same key return null until the world tick
    /// reaches the retry tick set by CacheFailedRouteStep.
    /// </summary>
    private RouteStepState? ResolveRouteStep(
        GameLocation current,
        GameLocation destination,
        NPC npc,
        int searchLimit = MaxPathSearchIterations)
    {
        // The NPC's tile is part of the key, so customers standing at different spots in the same
        // location resolve steps separately.
        string cacheKey = GetRouteStepCacheKey(current, destination, npc.TilePoint);
        if (routeStepCache.TryGetValue(cacheKey, out RouteStepState cachedStep))
        {
            return cachedStep;
        }

        if (routeStepFailureRetryTicks.TryGetValue(cacheKey, out int retryTick) &&
            services.WorldSimulationClock.Tick < retryTick)
        {
            return null;
        }

        RouteStepState? routeStep = FindNextRouteStep(current, destination, npc, null, searchLimit);
        if (routeStep is null)
        {
            // A deferred path build is not recorded as a failure, so the retry delay and failure
            // count are left untouched.
            if (lastRoutePathBuildDeferred)
            {
                return null;
            }

            CacheFailedRouteStep(cacheKey);
            return null;
        }

        // On success the failure bookkeeping for this key is cleared, so later failures start
        // counting from scratch.
        routeStepCache[cacheKey] = routeStep.Value;
        routeStepFailureRetryTicks.Remove(cacheKey);
        routeStepFailureCounts.Remove(cacheKey);
        return routeStep;
    }

    private string GetRouteStepCacheKey(
        GameLocation current,
        GameLocation destination,
        Point? startTile = null)
    {
        // Both locations' topology fingerprints are in the key, written as 16 hex digits each. A
        // change in either location's routes produces a new key, and cached steps for the old
        // topology are no longer hit.
        ulong currentFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(current);
        ulong destinationFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(destination);
        string startKey = startTile is null ? "" : $":start={startTile.Value.X},{startTile.Value.Y}";
        // A resulting key looks like "Farm->Town:topology=<16 hex>-<16 hex>:start=64,15". Without
        // a start tile the ":start=" part is omitted.
        return $"{current.NameOrUniqueName}->{destination.NameOrUniqueName}:topology={currentFingerprint:X16}-{destinationFingerprint:X16}{startKey}";
    }

    /// <summary>
    /// Warps the customer through the vanilla warp on exitTile and records the transition for
    /// reciprocal detection. It returns false without moving the NPC when there is no warp, no
    /// target location or no landing tile. The finally block reports the elapsed time with the
    /// result text set by whichever branch ran.
    /// </summary>
    private bool TryWarpCustomerThroughExit(
        MirrorCustomerState state,
        NPC npc,
        GameLocation current,
        Point exitTile,
        string fallbackTargetName,
        MirrorCustomerPhase routePhase,
        GameLocation routeDestination)
    {
        Stopwatch operationTimer = Stopwatch.StartNew();
        string result = "unknown";
        try
        {

        Rectangle exitArea = new(exitTile.X * Game1.tileSize, exitTile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        Warp? warp = current.isCollidingWithWarpOrDoor(exitArea, npc);
        string? targetName = warp?.TargetName;
        if (warp is null)
        {
            result = "no-warp";
            // With no warp on the exit, the cached step toward the fallback location from the
            // NPC's tile is dropped, so the next ResolveRouteStep searches again instead of
            // returning the same blocked step.
            GameLocation? fallbackLocation = Game1.getLocationFromName(fallbackTargetName);
            if (fallbackLocation is not null)
            {
                routeStepCache.Remove(GetRouteStepCacheKey(current, fallbackLocation, npc.TilePoint));
            }

            services.Monitor.Log($"COS customer route blocked: no vanilla warp at {current.NameOrUniqueName}@{exitTile} toward {fallbackTargetName}", LogLevel.Warn);
            return false;
        }

        GameLocation? targetLocation = Game1.getLocationFromName(targetName);
        if (targetLocation is null)
        {
            result = $"missing-target {targetName}";
            return false;
        }

        Point targetTile = ResolveWarpLandingTile(current, targetLocation, warp, npc);
        if (targetTile == Point.Zero)
        {
            result = $"zero-landing {targetName}";
            return false;
        }

        targetTile = ResolveCustomerWarpLandingTile(state, current, targetLocation, warp, targetTile, npc);
        // Landing on the outdoor store exterior while heading to the store door records that
        // landing as the return release point, with the store-exit flag cleared.
        if (state.Phase == MirrorCustomerPhase.WalkingToStoreDoor &&
            targetLocation.NameOrUniqueName.Equals(state.StoreExteriorLocationName, StringComparison.OrdinalIgnoreCase) &&
            targetLocation.IsOutdoors)
        {
            state.ReturnReleaseLocationName = targetLocation.NameOrUniqueName;
            state.ReturnReleaseTile = targetTile;
            state.ReturnReleaseIsStoreExit = false;
        }

        // The pending cursor for the target location is taken before the active steps and path are
        // cleared and before the warp, then applied after the NPC is placed.
        PendingRouteCursor? handoffCursor = TakePendingRouteCursor(state, targetLocation);
        ClearActiveRouteSteps(state);
        ClearPath(state, preserveArrival: false);
        // The NPC is warped, its tile is set explicitly, and it is registered in the target
        // location before any path is applied there.
        Game1.warpCharacter(npc, targetLocation, targetTile.ToVector2());
        npc.setTileLocation(targetTile.ToVector2());
        EnsureCharacterRegistered(npc, targetLocation);
        npc.willDestroyObjectsUnderfoot = false;

        if (handoffCursor is PendingRouteCursor pendingCursor)
        {
            ApplyPendingRouteCursor(state, npc, targetLocation, targetTile, pendingCursor);
        }

        // The record is keyed by routePhase and routeDestination, which
        // TryAvoidReciprocalCustomerWarp reads on the next step decision. The pending cursor and
        // log use state.Phase instead.
        lastCustomerWarpTransitions[GetCustomerRouteContextKey(state, routePhase, routeDestination)] =
            new CustomerWarpTransition(current.NameOrUniqueName, exitTile, targetLocation.NameOrUniqueName, targetTile);

        TrackCustomerRoutePosition(state, npc);
        result = $"warped to={targetLocation.NameOrUniqueName}@{targetTile}";
        services.Monitor.Log($"COS customer route warp: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, from={current.NameOrUniqueName}, exit={exitTile}, to={targetLocation.NameOrUniqueName}, tile={targetTile}", LogLevel.Info);
        return true;
        }
        finally
        {
            LogCustomerOperationIfSlow(
                "customer-route-warp",
                operationTimer,
                $"id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, from={current.NameOrUniqueName}@{npc.TilePoint}, exit={exitTile}, fallback={fallbackTargetName}, result={result}");
        }
    }

    /// <summary>
    /// Removes the cursor as it is returned, so each stored cursor is handed out at most once,
    /// whether or not it is later accepted.
    /// </summary>
    private PendingRouteCursor? TakePendingRouteCursor(
        MirrorCustomerState state,
        GameLocation location)
    {
        string key = GetPendingRouteCursorKey(state, state.Phase, location);
        if (!pendingRouteCursors.TryGetValue(key, out PendingRouteCursor cursor))
        {
            return null;
        }

        pendingRouteCursors.Remove(key);
        return cursor;
    }

    /// <summary>
    /// Installs a precomputed node path for the landing location as the customer's active path, but
    /// only if it still fits. The cursor must match this location, phase and current topology
    /// fingerprint. Start, target and nodes must be set, the first node and landing must be within
    /// 1 of start, and the last node must equal the target.
    /// </summary>
    private void ApplyPendingRouteCursor(
        MirrorCustomerState state,
        NPC npc,
        GameLocation location,
        Point landingTile,
        PendingRouteCursor cursor)
    {
        if (!cursor.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            cursor.Phase != state.Phase ||
            cursor.TopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(location) ||
            cursor.Start == Point.Zero ||
            cursor.Target == Point.Zero ||
            cursor.Nodes.Count == 0 ||
            Distance(cursor.Nodes[0], cursor.Start) > 1 ||
            Distance(landingTile, cursor.Start) > 1 ||
            cursor.Nodes[^1] != cursor.Target)
        {
            return;
        }

        List<Point> nodes = cursor.Nodes.ToList();
        // The landing tile is prepended when it differs from the first node. For example, landing
        // (10,5), start (10,6) and first node (10,7) all pass the checks above, but the prepended
        // landing is 2 from (10,7). The continuity loop below then rejects that cursor.
        if (nodes[0] != landingTile)
        {
            nodes.Insert(0, landingTile);
        }

        // Every node must be on the map and each one within distance 1 of the one before it. Any
        // gap leaves the existing state unchanged.
        for (int i = 0; i < nodes.Count; i++)
        {
            if (!location.isTileOnMap(nodes[i].ToVector2()) ||
                (i > 0 && Distance(nodes[i - 1], nodes[i]) > 1))
            {
                return;
            }
        }

        string pathKey = GetPathKey(state, state.Phase);
        CustomerRouteManager routes = services.CustomerPaths.ForLocation(location);
        // A new plan id and node index 0 start the path fresh. The blocked-tick counter is reset,
        // and the replan count grows by one.
        state.PathPlanId = System.Guid.NewGuid().ToString("N");
        state.PathSegmentKind = $"{routes.Domain}:{state.Phase}:pending-cursor";
        state.PathNodes = nodes;
        state.PathNodeIndex = 0;
        state.PathBlockedTicks = 0;
        state.PathReplanCount++;
        state.RouteIntent = $"domain={routes.Domain};target={cursor.Target};resolved={cursor.Target};driver=pending-route-cursor;reason={cursor.Reason}";
        activePathTargets[pathKey] = cursor.Target;
        activePathLocations[pathKey] = location.NameOrUniqueName;
        // The logged count excludes the landing or start node, so 5 nodes report count=4. Math.Max
        // keeps it from going negative.
        activePathReasons[pathKey] = $"pending-route-cursor target={cursor.Target} count={Math.Max(0, nodes.Count - 1)} reason={cursor.Reason}";
        ResetRouteStall(state);
        // For a return-anchor prewarm cursor while returning, the return plan is marked ready 3
        // ticks from now.
        if (state.Phase == MirrorCustomerPhase.ReturningToRealNpc &&
            cursor.Reason.Contains("return-anchor-prewarm", StringComparison.OrdinalIgnoreCase))
        {
            returnRoutePlanReadyTicks[state.Id] = services.WorldSimulationClock.Tick + 3;
        }
        services.Monitor.Log(
            $"COS pending customer route cursor applied: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, phase={state.Phase}, loc={location.NameOrUniqueName}, landing={landingTile}, target={cursor.Target}, count={Math.Max(0, nodes.Count - 1)}, reason={cursor.Reason}",
            LogLevel.Trace);
    }

    private string GetPendingRouteCursorKey(
        MirrorCustomerState state,
        MirrorCustomerPhase phase,
        GameLocation location)
    {
        // Keys cursors by customer id, phase and location name, for example
        // "abc123:ReturningToRealNpc:Town".
        return $"{state.Id}:{phase}:{location.NameOrUniqueName}";
    }

    /// <summary>
    /// Returns targetTile as given. The other parameters are discarded and do not affect the
    /// result.
    /// </summary>
    private Point ResolveCustomerWarpLandingTile(
        MirrorCustomerState state,
        GameLocation current,
        GameLocation targetLocation,
        Warp warp,
        Point targetTile,
        NPC npc)
    {
        _ = state;
        _ = current;
        _ = targetLocation;
        _ = warp;
        _ = npc;
        return targetTile;
    }

    private bool CanReachStoreExteriorFromFarm(
        Farm farm,
        Point start,
        Point storeDoor,
        NPC npc,
        CustomerSourceRouteDiagnostics? diagnostics = null,
        string diagnosticStage = "")
    {
        return CanReachStoreExteriorFromAnchor(farm, start, storeDoor, npc, diagnostics, diagnosticStage);
    }

    /// <summary>
    /// Checks that the store door's approach tile can be reached on foot from start. It returns
    /// false for a zero start or approach, or a start tile where the NPC cannot be placed or begin
    /// moving. On success the found path is stored, so a later route from start to that approach
    /// can reuse it.
    /// </summary>
    private bool CanReachStoreExteriorFromAnchor(
        GameLocation exterior,
        Point start,
        Point storeDoor,
        NPC npc,
        CustomerSourceRouteDiagnostics? diagnostics = null,
        string diagnosticStage = "")
    {
        Point doorApproach = ResolveStoreExteriorApproachTile(exterior, storeDoor, npc);
        if (start == Point.Zero ||
            doorApproach == Point.Zero ||
            !IsSafePlacementTile(exterior, start, npc) ||
            !CanStartMovingFromTile(exterior, start, npc))
        {
            return false;
        }

        Stack<Point>? path = TryFindCustomerPath(
            exterior,
            start,
            doorApproach,
            npc,
            diagnostics: diagnostics,
            diagnosticStage: string.IsNullOrWhiteSpace(diagnosticStage) ? "store-exterior-door" : diagnosticStage);
        if (path is null)
        {
            return false;
        }

        StorePreparedRoutePath(exterior, start, doorApproach, path);
        return true;
    }

    private Point ResolveFarmStoreExteriorApproachTile(Farm farm, Point storeDoor, Character character)
    {
        return ResolveStoreExteriorApproachTile(farm, storeDoor, character);
    }

    /// <summary>
    /// Picks where a customer should stand outside the store door, or Point.Zero for a zero door.
    /// It tries the tile directly south first, then the sides, north and the two south diagonals.
    /// If none of these qualifies, it searches for a nearby walkable, unoccupied tile around the
    /// south tile.
    /// </summary>
    private Point ResolveStoreExteriorApproachTile(GameLocation exterior, Point storeDoor, Character character)
    {
        if (storeDoor == Point.Zero)
        {
            return Point.Zero;
        }

        Point directSouth = new(storeDoor.X, storeDoor.Y + 1);
        if (IsSafePlacementTile(exterior, directSouth, character) && CanStartMovingFromTile(exterior, directSouth, character))
        {
            return directSouth;
        }

        Point[] candidates =
        [
            new(storeDoor.X, storeDoor.Y + 1),
            new(storeDoor.X - 1, storeDoor.Y),
            new(storeDoor.X + 1, storeDoor.Y),
            new(storeDoor.X, storeDoor.Y - 1),
            new(storeDoor.X - 1, storeDoor.Y + 1),
            new(storeDoor.X + 1, storeDoor.Y + 1)
        ];

        // The candidate list repeats the south tile already tested above; Distinct drops that
        // duplicate.
        foreach (Point candidate in candidates.Distinct())
        {
            if (IsSafePlacementTile(exterior, candidate, character) && CanStartMovingFromTile(exterior, candidate, character))
            {
                return candidate;
            }
        }

        return FindNearbyWalkableUnoccupiedWithMovement(exterior, directSouth, character);
    }

    /// <summary>
    /// With a warp, the route-tuned target tile is snapped to a nearby walkable tile in the target
    /// location, passing 5 to the strict search. Without one, the target location's own warp point
    /// back to current is used. A zero result stays zero.
    /// </summary>
    private Point ResolveWarpLandingTile(GameLocation current, GameLocation targetLocation, Warp? warp, NPC npc)
    {
        if (warp is not null)
        {
            Point tunedTarget = services.RuntimeRoutes.ResolveVanillaWarpTargetTile(current, targetLocation, warp);
            return FindNearbyWalkableStrict(targetLocation, tunedTarget, npc, 5);
        }

        Point fallback = targetLocation.getWarpPointTo(current.NameOrUniqueName, npc);
        return fallback == Point.Zero ? Point.Zero : FindNearbyWalkableStrict(targetLocation, fallback, npc, 5);
    }

    /// <summary>
    /// Scans every tile of the first map layer and returns the safe placement tile nearest the map
    /// centre. Because only a strictly smaller distance replaces the best, ties keep the earliest
    /// tile in x-then-y order. With no safe tile it returns Point.Zero.
    /// </summary>
    private Point FindAnyWalkableTile(GameLocation location, Character character)
    {
        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        Point center = new(width / 2, height / 2);
        Point best = Point.Zero;
        int bestDistance = int.MaxValue;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                Point candidate = new(x, y);
                if (!IsSafePlacementTile(location, candidate, character))
                {
                    continue;
                }

                int distance = Distance(candidate, center);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
        }

        return best;
    }
}
