/*
 * Runs a stall watchdog and on-demand log dumps for mirror customers, and handles their player
 * dialogue and multiplayer redirect messages. The watchdog keeps one CustomerPhaseWatchState per
 * customer id in customerPhaseWatches. It rebuilds that entry whenever the phase or map changes
 * and restarts its timer whenever a progress signal moves, so it warns only when a customer sits
 * still past a phase-specific limit. The diagnostic commands read the saved customer list plus the
 * shared lookups: runtimeCustomers keyed by customer id, and the path-key dictionaries for
 * targets, reasons, failure counts and retry ticks. Redirect requests from other players are
 * applied only on the main player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Compares the customer's current progress signals with the snapshot stored for it and logs a
    /// warning once they have stayed unchanged for longer than the threshold for its phase; all
    /// timing uses WorldSimulationClock ticks.
    /// </summary>
    private void ObserveCustomerBehaviorTimeout(MirrorCustomerState state, NPC npc)
    {
        // Pausing is a normal debug workflow (and can be long during log inspection). Freeze the
        // behavior watchdog while any game menu is open in single-player, including save/level-up/shop menus.
        if (Game1.activeClickableMenu is not null && !Game1.IsMultiplayer)
        {
            return;
        }

        // A customer no longer in the saved list loses its watch entry here, so
        // customerPhaseWatches does not keep entries for departed customers.
        if (!MirrorCustomersContainsId(state.Id))
        {
            customerPhaseWatches.Remove(state.Id);
            return;
        }

        // The "null" placeholder keeps the location comparison below working when the NPC has no
        // location; moving into or out of that state counts as a location change.
        string locationName = npc.currentLocation?.NameOrUniqueName ?? "null";
        // A missing entry, a new phase or a new map (compared case-insensitively) starts a fresh
        // baseline at the current tick and returns, so the stall timer restarts on every phase or
        // map transition.
        if (!customerPhaseWatches.TryGetValue(state.Id, out CustomerPhaseWatchState? watch) ||
            watch.Phase != state.Phase ||
            !watch.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
        {
            customerPhaseWatches[state.Id] = new CustomerPhaseWatchState(
                state.Phase,
                locationName,
                services.WorldSimulationClock.Tick)
            {
                LastTile = npc.TilePoint,
                LastCartRows = state.Cart.Count,
                LastCompletedPurchaseCount = state.Memory.CompletedPurchaseCount,
                LastQueueIndex = state.RegisterQueueIndex,
                LastTargetShelfId = state.TargetShelfInstanceId
            };
            return;
        }

        // Any change in tile, cart rows, completed purchases, queue index or target shelf counts
        // as progress: the timer restarts and the snapshot is refreshed, so only a customer with
        // no change in any of the five can time out.
        if (watch.LastTile != npc.TilePoint ||
            watch.LastCartRows != state.Cart.Count ||
            watch.LastCompletedPurchaseCount != state.Memory.CompletedPurchaseCount ||
            watch.LastQueueIndex != state.RegisterQueueIndex ||
            !watch.LastTargetShelfId.Equals(state.TargetShelfInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            watch.StartedTick = services.WorldSimulationClock.Tick;
            watch.LastTile = npc.TilePoint;
            watch.LastCartRows = state.Cart.Count;
            watch.LastCompletedPurchaseCount = state.Memory.CompletedPurchaseCount;
            watch.LastQueueIndex = state.RegisterQueueIndex;
            watch.LastTargetShelfId = state.TargetShelfInstanceId;
            return;
        }

        // Worked example for InspectingShelf: InspectTicks 200 gives max(120, 200) + 300 = 500,
        // and InspectTicks 50 gives 120 + 300 = 420; the result is never below MaxRouteStallTicks.
        // Phases not listed get int.MaxValue, which means they are not watched.
        int threshold = state.Phase switch
        {
            MirrorCustomerPhase.Spawning or MirrorCustomerPhase.EnteringStore => MaxRouteStallTicks,
            MirrorCustomerPhase.Wandering => MaxRouteStallTicks * 2,
            MirrorCustomerPhase.InspectingShelf => Math.Max(
                MaxRouteStallTicks,
                Math.Max(120, state.BehaviorSnapshot.InspectTicks)
                + 300),
            MirrorCustomerPhase.Leaving => MaxRouteStallTicks * 2,
            _ => int.MaxValue
        };
        if (threshold == int.MaxValue)
        {
            return;
        }

        // Clamped to zero in case the clock reads earlier than the recorded start tick.
        int elapsedTicks = Math.Max(0, services.WorldSimulationClock.Tick - watch.StartedTick);
        // Both gates must pass: the stall must exceed the threshold and the per-customer log
        // cooldown must have expired.
        if (elapsedTicks < threshold || services.WorldSimulationClock.Tick < watch.NextLogTick)
        {
            return;
        }

        // The stall timer is not reset after a warning, so a customer that stays stuck logs again
        // every 900 ticks rather than on every call.
        watch.NextLogTick = services.WorldSimulationClock.Tick + 900;
        string pathKey = GetPathKey(state, state.Phase);
        // Yields a default Point when no active target is recorded under this path key.
        Point activeTarget = activePathTargets.GetValueOrDefault(pathKey);
        // Prefers the controller's remaining stack; otherwise counts the manual nodes left after
        // PathNodeIndex, clamped at zero, e.g. 10 nodes at index 7 gives 3.
        int pathCount = npc.controller?.pathToEndPoint?.Count
            ?? Math.Max(0, state.PathNodes.Count - state.PathNodeIndex);
        // Peek reads the controller's next step without consuming it; otherwise the manual node at
        // the current index is shown, or "none" when the index is past the end.
        string nextPoint = npc.controller?.pathToEndPoint is { Count: > 0 }
            ? npc.controller.pathToEndPoint.Peek().ToString()
            : state.PathNodes.Count > state.PathNodeIndex
                ? state.PathNodes[state.PathNodeIndex].ToString()
                : "none";
        // The id is cut to its first 8 characters, or kept whole when shorter.
        services.Monitor.Log(
            $"COS customer behavior timeout: id={state.Id[..Math.Min(8, state.Id.Length)]}, "
            + $"realNpc={state.RealNpcName}, display={state.DisplayName}, runtime={npc.Name}, phase={state.Phase}, "
            + $"elapsedTicks={elapsedTicks}, thresholdTicks={threshold}, time={Game1.timeOfDay}, "
            + $"loc={locationName}@{npc.TilePoint}, pixel={npc.Position}, moving={npc.isMoving()}, "
            + $"controller={(npc.controller is null ? "none" : "active")}, "
            + $"tempController={(npc.temporaryController is null ? "none" : "active")}, pathCount={pathCount}, "
            + $"next={nextPoint}, activeTarget={activeTarget}, routeIntent={state.RouteIntent}, "
            + $"queue={state.RegisterQueueIndex}@{state.RegisterQueueTile}, cartRows={state.Cart.Count}, "
            + $"bought={state.Memory.CompletedPurchaseCount}, targetShelf={state.TargetShelfInstanceId}, "
            + $"stand={state.TargetShelfStandTile}, inspectStart={state.ShelfArrivalTick}, "
            + $"lastDecision={state.LastDecisionReason}, routeFailure={state.LastRouteFailureReason}, "
            + $"block={DescribeActiveMovementBlock(state, npc)}",
            LogLevel.Warn);
    }

    public void DrawOrderBubbles(SpriteBatch b)
    {
    }

    public void DrawCheckoutHud(SpriteBatch b)
    {
        CustomerCheckoutHud.Draw(b, services);
    }

    /// <summary>
    /// Returns the checkout HUD's own click result unchanged.
    /// </summary>
    public bool TryHandleCheckoutHudClick()
    {
        return CustomerCheckoutHud.TryHandleClick(services);
    }

    /// <summary>
    /// True only when the player is in an indoor location whose name matches the customer's
    /// recorded location and the customer is not walking to the door, walking out, returning to its
    /// real NPC or spawning.
    /// </summary>
    public bool IsCustomerInCurrentStoreLocation(MirrorCustomerState state)
    {
        GameLocation? location = Game1.currentLocation;
        if (location is null
            || location.IsOutdoors
            || !state.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || state.Phase
                is MirrorCustomerPhase.WalkingToStoreDoor
                or MirrorCustomerPhase.WalkingOutFarm
                or MirrorCustomerPhase.ReturningToRealNpc
                or MirrorCustomerPhase.Spawning)
        {
            return false;
        }

        // When no runtime NPC is cached, searches the location's characters by the runtime
        // internal name and caches any match, so this check can also repopulate runtimeCustomers.
        if (!runtimeCustomers.TryGetValue(state.Id, out NPC? npc))
        {
            npc = location.characters.FirstOrDefault(candidate =>
                candidate.Name.Equals(GetRuntimeCustomerInternalName(state), StringComparison.OrdinalIgnoreCase));
            if (npc is null)
            {
                return false;
            }

            runtimeCustomers[state.Id] = npc;
        }

        // A cached NPC may have moved or been removed, so both the location reference and
        // membership in the character list are checked.
        return ReferenceEquals(npc.currentLocation, location) && location.characters.Contains(npc);
    }

    /// <summary>
    /// Writes one Info line per saved customer that combines save state, runtime NPC state, traffic
    /// scores and path bookkeeping.
    /// </summary>
    public void LogCustomerDiagnostics()
    {
        if (services.Save.Current.MirrorCustomers.Count == 0)
        {
            services.Monitor.Log("COS customer diagnostics: no active customers.", LogLevel.Info);
            return;
        }

        foreach (MirrorCustomerState state in services.Save.Current.MirrorCustomers)
        {
            // The runtime NPC may be absent; the NPC fields in the log then print empty through
            // the null-conditional reads.
            NPC? npc = runtimeCustomers.TryGetValue(state.Id, out NPC? runtimeNpc) ? runtimeNpc : null;
            Point activeTarget = GetActivePathTarget(state);
            string pathKeyPrefix = state.Id + ":";
            string pathKey = GetPathKey(state, state.Phase);
            // Path location and replan reason are matched by the customer id followed by a colon
            // rather than by the exact path key, so whichever matching entry enumerates first is
            // reported, possibly from another phase.
            string activePathLocation = activePathLocations
                .FirstOrDefault(pair => pair.Key.StartsWith(pathKeyPrefix, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            string activeReason = activePathReasons
                .FirstOrDefault(pair => pair.Key.StartsWith(pathKeyPrefix, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            Stack<Point>? controllerPath = npc?.controller?.pathToEndPoint;
            string controllerNext = controllerPath is { Count: > 0 }
                ? controllerPath.Peek().ToString()
                : state.PathNodes.Count > state.PathNodeIndex
                    ? state.PathNodes[state.PathNodeIndex].ToString()
                    : "none";
            int pathCount = npc?.controller?.pathToEndPoint?.Count
                ?? Math.Max(0, state.PathNodes.Count - state.PathNodeIndex);
            int failures = pathFailureCounts.GetValueOrDefault(pathKey);
            // Ticks until the next path retry, or zero when none is scheduled or it is already
            // due, e.g. nextRetry 1200 at tick 1150 gives 50.
            int retryIn = nextPathRetryTicks.TryGetValue(pathKey, out int nextRetry)
                ? Math.Max(0, nextRetry - services.WorldSimulationClock.Tick)
                : 0;
            // True when the NPC's location holds no farmers.
            bool offscreenManual = npc?.currentLocation is not null && !npc.currentLocation.farmers.Any();
            string npcController = npc?.controller is null
                ? "none"
                : $"schedule={npc.controller.NPCSchedule},nonDestructive={npc.controller.nonDestructivePathing},finalFace={npc.controller.finalFacingDirection}";
            // Elapsed offscreen time is shown against the planned duration and clamped at zero.
            string offscreen = state.OffscreenRouteActive
                ? $"{state.OffscreenRouteLocationName}:{state.OffscreenRouteStartTile}->{state.OffscreenRouteTargetTile} elapsed={Math.Max(0, services.WorldSimulationClock.Tick - state.OffscreenRouteStartedTick)}/{state.OffscreenRouteDurationTicks} count={state.OffscreenRoutePathCount}"
                : "none";
            // A fresh CustomerTrafficState stands in when the save has none, so the traffic fields
            // print default values.
            CustomerTrafficState trafficState = services.Save.Current.CustomerTraffic ?? new CustomerTrafficState();

            services.Monitor.Log(
                $"COS customer diagnostics: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, display={state.DisplayName}, "
                + $"runtime={npc?.Name ?? GetRuntimeCustomerInternalName(state)}, phase={state.Phase}, behavior={state.BehaviorId}, "
                + $"order={state.Order?.TemplateId}, line={state.Order?.ActiveLineIndex}, maxBuy={state.MaxPurchaseCount}, lineBought={state.CurrentDemandPurchaseCount}, visitBought={state.Memory.CompletedPurchaseCount}/{GetCustomerPurchaseLimit(state)}, "
                + $"satisfaction={state.Satisfaction}, topScore={state.LastTopItemScore}, lastDecision={state.LastDecisionReason}, routeFailure={state.LastRouteFailureReason}, score={state.LastScoreSummary}, "
                + $"trafficFinal={trafficState.FinalScore}, trafficOutdoor={trafficState.OutdoorScore}, trafficShelf={trafficState.ShelfTrafficBonus}, "
                + $"trafficPoster={trafficState.PosterTrafficBonus}, trafficEffect={trafficState.EffectTrafficBonus}, trafficSkip={trafficState.LastSpawnSkipReason}, "
                + $"previousTraffic={trafficState.PreviousDayAverageTraffic}, "
                + $"orderCategory={state.Need.TargetCategory}, npcLoc={npc?.currentLocation?.NameOrUniqueName}, npcTile={npc?.TilePoint}, npcPixel={npc?.Position}, cart={state.Cart.Count}, visited={state.RouteMemory.VisitedShelfIds.Count}, "
                + $"targetArea={state.TargetAreaId}, targetShelf={state.TargetShelfInstanceId}, targetBatch={state.TargetBatchId}, targetItem={state.TargetItemId}, targetScore={state.TargetItemScore}, stand={state.TargetShelfStandTile}, "
                + $"interact={state.TargetShelfInteractTile}, arrivedStand={state.HasArrivedAtShelfStand}, queueIndex={state.RegisterQueueIndex}, queueTile={state.RegisterQueueTile}, "
                + $"activeTarget={activeTarget}, routeScore={state.LastRouteScore:0.00}, lastPathLength={state.LastPathLength}, "
                + $"pathLoc={activePathLocation}, pathCount={pathCount}, pathIndex={state.PathNodeIndex}, next={controllerNext}, "
                + $"stall={state.RouteMemory.RouteStallTicks}, failures={failures}, retryIn={retryIn}, offscreenManual={offscreenManual}, offscreen={offscreen}, controller={npcController}, replan={activeReason}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Writes one Info line per saved customer that focuses on routing: who drives movement,
    /// upcoming nodes, store exterior tiles and the return-route step.
    /// </summary>
    public void LogCustomerPathDiagnostics()
    {
        if (services.Save.Current.MirrorCustomers.Count == 0)
        {
            services.Monitor.Log("COS customer path: no active customers.", LogLevel.Info);
            return;
        }

        foreach (MirrorCustomerState state in services.Save.Current.MirrorCustomers)
        {
            NPC? npc = runtimeCustomers.TryGetValue(state.Id, out NPC? runtimeNpc) ? runtimeNpc : null;
            // Falls back to the player when no runtime NPC exists, because the exterior tile
            // resolvers below need some Character.
            Character actor = npc ?? (Character)Game1.player;
            Point activeTarget = GetActivePathTarget(state);
            string driver = GetRouteDriverLabel(state, npc);
            // Shows at most six upcoming nodes from PathNodeIndex on, joined by ">", e.g. 10 nodes
            // at index 7 shows the last 3.
            string nextNodes = state.PathNodes.Count == 0
                ? "none"
                : string.Join(">", state.PathNodes.Skip(Math.Max(0, state.PathNodeIndex)).Take(6));
            Point storeExteriorLanding = ResolveStoreExteriorLandingTile(state, actor);
            Point storeExteriorWalkStart = ResolveStoreExteriorWalkStartTile(state, actor);
            string activeBlock = DescribeActiveMovementBlock(state, npc);
            string returnStep = DescribeReturnRouteStep(state, npc);
            string pathKey = GetPathKey(state, state.Phase);
            // Unlike the general diagnostics, this looks up the exact path key for the current
            // phase and prints "none" when nothing is recorded.
            string activeReason = activePathReasons.GetValueOrDefault(pathKey, "none");
            int failureCount = pathFailureCounts.GetValueOrDefault(pathKey);
            int retryIn = nextPathRetryTicks.TryGetValue(pathKey, out int nextRetry)
                ? Math.Max(0, nextRetry - services.WorldSimulationClock.Tick)
                : 0;

            services.Monitor.Log(
                $"COS customer path: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, display={state.DisplayName}, "
                + $"runtime={npc?.Name ?? GetRuntimeCustomerInternalName(state)}, phase={state.Phase}, driver={driver}, segment={state.PathSegmentKind}, intent={state.RouteIntent}, "
                + $"loc={npc?.currentLocation?.NameOrUniqueName}, tile={npc?.TilePoint}, activeTarget={activeTarget}, "
                + $"nodes={state.PathNodes.Count}, next={nextNodes}, blockedTicks={state.PathBlockedTicks}, "
                + $"replans={state.PathReplanCount}, offscreenActive={state.OffscreenRouteActive}, offscreen={state.OffscreenRouteLocationName}:{state.OffscreenRouteStartTile}->{state.OffscreenRouteTargetTile} elapsed={Math.Max(0, services.WorldSimulationClock.Tick - state.OffscreenRouteStartedTick)}/{state.OffscreenRouteDurationTicks}, "
                + $"exteriorDoor={state.StoreExteriorDoorTile}, exteriorLanding={storeExteriorLanding}, exteriorStart={storeExteriorWalkStart}, returnStep={returnStep}, "
                + $"block={activeBlock}, routeFailure={state.LastRouteFailureReason}, activeReason={activeReason}, "
                + $"failureCount={failureCount}, retryIn={retryIn}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Describes the next hop of a customer returning to its real NPC. It returns "none" outside
    /// that phase or when the customer NPC has no location, and "missing-real" when the real NPC
    /// cannot be found or has no location.
    /// </summary>
    private string DescribeReturnRouteStep(MirrorCustomerState state, NPC? npc)
    {
        if (state.Phase != MirrorCustomerPhase.ReturningToRealNpc || npc?.currentLocation is null)
        {
            return "none";
        }

        // The real NPC is looked up by name each time.
        NPC? target = Game1.getCharacterFromName(state.RealNpcName);
        if (target?.currentLocation is null)
        {
            return "missing-real";
        }

        if (ReferenceEquals(npc.currentLocation, target.currentLocation))
        {
            return $"same-map real={target.currentLocation.NameOrUniqueName}@{target.TilePoint}";
        }

        // On different maps, asks the route resolver for the next hop from the customer's map
        // toward the real NPC's map, bounded by MaxPathSearchIterations.
        RouteStepState? step = ResolveRouteStep(
            npc.currentLocation,
            target.currentLocation,
            npc,
            MaxPathSearchIterations);
        return step is null
            ? "none from=" + npc.currentLocation.NameOrUniqueName + " to=" + target.currentLocation.NameOrUniqueName
            : $"to={step.Value.NextLocationName},exit={step.Value.ExitTile},approach={step.Value.ApproachTile},real={target.currentLocation.NameOrUniqueName}@{target.TilePoint}";
    }

    /// <summary>
    /// Logs one line per saved shelf with its slot's item, quantity and custom price.
    /// </summary>
    public void LogShelfStockDiagnostics()
    {
        foreach (ShelfState shelf in services.Save.Current.Shelves)
        {
            ShelfSlotState slot = services.Store.GetShelfSlot(shelf);
            services.Monitor.Log(
                $"COS shelf: id={shelf.InstanceId[..8]}, def={shelf.ShelfDefId}, loc={shelf.LocationName}, "
                + $"tile=({shelf.TileX},{shelf.TileY}), item={slot.ItemId}, qty={slot.Quantity}, price={slot.Price.CustomPrice}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Probes one tile in the current location using the first customer's runtime NPC, or the
    /// player when there is none, and logs at Warn when the tile is not walkable.
    /// </summary>
    public void LogPathProbe(int x, int y)
    {
        if (Game1.currentLocation is null)
        {
            services.Monitor.Log("COS path probe: no current location.", LogLevel.Warn);
            return;
        }

        MirrorCustomerState? firstState = GetFirstCustomer();
        Character actor = firstState is not null && runtimeCustomers.TryGetValue(firstState.Id, out NPC? npc)
            ? npc
            : Game1.player;
        Point target = new(x, y);
        // Walkability is tested only for tiles on the map, because of the short-circuit on exists.
        bool exists = Game1.currentLocation.isTileOnMap(target.ToVector2());
        bool pathWalkable = exists && services.Store.IsNpcPathTileWalkable(Game1.currentLocation, target, actor);
        // A path search runs only for an NPC actor, so with the player as actor the path length
        // prints "n/a".
        Stack<Point>? path = actor is NPC walkingNpc
            ? TryFindCustomerPath(
                Game1.currentLocation,
                walkingNpc.TilePoint,
                target,
                walkingNpc,
                MaxPathSearchIterations)
            : null;
        services.Monitor.Log(
            $"COS path probe: loc={Game1.currentLocation.NameOrUniqueName}, "
            + $"target={target}, onMap={exists}, pathWalkable={pathWalkable}, actor={actor.Name}, actorTile={actor.TilePoint}, "
            + $"pathLength={(path?.Count.ToString() ?? "n/a")}",
            pathWalkable ? LogLevel.Info : LogLevel.Warn);
    }

    /// <summary>
    /// Lists the stand tiles that each non-register shelf in the current location offers, logging
    /// at Warn for shelves with none.
    /// </summary>
    public void LogShelfStandDiagnostics()
    {
        if (Game1.currentLocation is null)
        {
            services.Monitor.Log("COS shelf stand diagnostics: no current location.", LogLevel.Warn);
            return;
        }

        MirrorCustomerState? probeState = GetFirstCustomer();
        // Without a runtime customer, a throwaway probe NPC is built at the player's tile (tile
        // times 64 gives pixels) so the stand resolver has an NPC to test walkability against.
        NPC probeNpc = probeState is not null && runtimeCustomers.TryGetValue(probeState.Id, out NPC? npc)
            ? npc
            : new NPC(new AnimatedSprite("Characters\\Alex", 0, CustomerSpawnStageWarningMs / 2, CustomerSpawnStageWarningMs), Game1.player.Tile * 64f, 2, "COS_NPC_PathProbe")
            {
                currentLocation = Game1.currentLocation,
                SimpleNonVillagerNPC = true,
                AllowDynamicAppearance = false,
                Portrait = Game1.content.Load<Texture2D>("Portraits\\Alex"),
                portraitOverridden = true,
                willDestroyObjectsUnderfoot = false
            };

        foreach (ShelfState shelf in services.Save.Current.Shelves.Where(shelf =>
                     shelf.LocationName.Equals(Game1.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                     && !IsRegister(shelf)))
        {
            IReadOnlyList<Point> stands = services.Store.GetShelfStandTiles(shelf, Game1.currentLocation, probeNpc);
            string points = stands.Count == 0
                ? "none"
                : string.Join("; ", stands.Select(point => point.ToString()));
            services.Monitor.Log(
                $"COS shelf stands: shelf={shelf.InstanceId[..8]}, def={shelf.ShelfDefId}, tile=({shelf.TileX},{shelf.TileY}), stands={points}",
                stands.Count > 0 ? LogLevel.Info : LogLevel.Warn);
        }
    }

    public void LogAreaDiagnostics()
    {
        if (Game1.currentLocation is null)
        {
            services.Monitor.Log("COS area diagnostics: no current location.", LogLevel.Warn);
            return;
        }

        // Logs each store area in the current location with its bounds and the truncated ids of
        // the shelves inside it.
        IReadOnlyList<StoreAreaState> areas = services.Store.GetStoreAreasForLocation(Game1.currentLocation.NameOrUniqueName);
        if (areas.Count == 0)
        {
            services.Monitor.Log("COS area diagnostics: no areas in " + Game1.currentLocation.NameOrUniqueName + ".", LogLevel.Info);
            return;
        }

        foreach (StoreAreaState area in areas)
        {
            IReadOnlyList<ShelfState> shelves = services.Store.GetShelvesInArea(area);
            services.Monitor.Log(
                $"COS area: id={area.Id[..Math.Min(8, area.Id.Length)]}, loc={area.LocationName}, group={area.DemandGroupId}, "
                + $"bounds=({area.X},{area.Y},{area.Width},{area.Height}), shelves={shelves.Count}:{string.Join(",", shelves.Select(shelf => shelf.InstanceId[..Math.Min(8, shelf.InstanceId.Length)]))}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Only the first saved customer is scored, and candidates are sorted by shelf id and then
    /// batch id, case-insensitively, so repeated runs list them in the same order.
    /// </summary>
    public void LogCustomerScoreDiagnostics()
    {
        MirrorCustomerState? state = services.Save.Current.MirrorCustomers.FirstOrDefault();
        if (state is null)
        {
            services.Monitor.Log("COS customer score diagnostics: no active customer.", LogLevel.Warn);
            return;
        }

        foreach (CustomerPurchaseCandidate candidate in EnumeratePurchaseCandidates(state)
            .OrderBy(candidate => candidate.Shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Batch.BatchId, StringComparer.OrdinalIgnoreCase))
        {
            services.Monitor.Log(
                $"COS customer purchase candidate: customer={state.Id[..Math.Min(8, state.Id.Length)]}, "
                + $"demand={state.DemandProfileId}/{state.DemandGroupId}, shelf={candidate.Shelf.InstanceId[..Math.Min(8, candidate.Shelf.InstanceId.Length)]}, item={candidate.Item.Id}, "
                + $"batch={candidate.Batch.BatchId[..Math.Min(8, candidate.Batch.BatchId.Length)]}, "
                + $"freshness={candidate.Freshness}, priceBand={candidate.Batch.Price.Band}, temp={candidate.Batch.StoredTemperature}, tags={string.Join(",", candidate.Batch.ValueTagIds)}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Returns false for NPCs that are not runtime customers so normal dialogue handling continues.
    /// A redirect request takes priority; otherwise the customer halts, the two face each other and
    /// its dialogue is shown.
    /// </summary>
    public bool TryHandleRuntimeCustomerDialogue(NPC runtimeNpc, Farmer who, GameLocation location)
    {
        if (!TryResolveRuntimeCustomerState(runtimeNpc, out MirrorCustomerState? state))
        {
            return false;
        }

        if (TryRequestCustomerRedirect(state, runtimeNpc, who))
        {
            return true;
        }

        runtimeNpc.Halt();
        runtimeNpc.faceTowardFarmerForPeriod(2500, 4, false, who);
        who.faceGeneralDirection(runtimeNpc.getStandingPosition(), 0, false, false);
        Game1.DrawDialogue(new Dialogue(runtimeNpc, null, GetRuntimeCustomerDialogueText(state)));
        return true;
    }

    /// <summary>
    /// Returns true for every message from this mod with the redirect type, even with an unreadable
    /// payload or on a non-main player, so true means "claimed" rather than "applied".
    /// </summary>
    public bool OnModMessageReceived(ModMessageReceivedEventArgs e)
    {
        if (!e.FromModID.Equals(services.Manifest.UniqueID, StringComparison.OrdinalIgnoreCase)
            || !e.Type.Equals(CustomerRedirectRequestMessageType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        CustomerRedirectRequest request;
        try
        {
            request = e.ReadAs<CustomerRedirectRequest>();
        }
        catch (Exception exception)
        {
            services.Monitor.Log(
                $"COS customer redirect request rejected: invalid payload from={e.FromPlayerID}, error={exception.Message}",
                LogLevel.Warn);
            return true;
        }

        // Only the main player applies the redirect; other players accept the message and do
        // nothing.
        if (Context.IsMainPlayer)
        {
            TryApplyCustomerRedirect(request.CustomerId, e.FromPlayerID);
        }

        return true;
    }
}
