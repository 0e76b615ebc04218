/*
 * Plans a real NPC's route from where it stands to a store's outdoor door in small per-tick
 * slices, and caches the result so a customer can later spawn or start walking without a fresh
 * pathfind. Requests are keyed by NPC, source map and tile, and store door.
 * EnqueueSourceRoutePrewarm queues them and wakes the scheduler,
 * ScheduleNextSourceRoutePrewarmWork picks the next work tick, and ProcessNextSourceRoutePrewarm
 * runs one due request through a resumable per-key probe cursor. A found route goes into
 * sourceRouteCache together with any matching prepared path; an unreachable route is recorded as a
 * failure; deferred or blocked probes are requeued. Cached entries are validated by
 * TryGetCachedSourceRoute, reused as offscreen paths or return plans, and expired by
 * CleanupSourceRouteCache.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using System.Diagnostics;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// True when a debug spawn request is pending or any queued prewarm is marked "spawn-deferred",
    /// compared case-insensitively; ScheduleNextSourceRoutePrewarmWork uses this to choose the
    /// shorter fallback delay.
    /// </summary>
    private bool HasDeferredSourceRoutePrewarmRequest()
    {
        if (pendingDebugSpawnRequests.Count > 0)
            return true;

        foreach (var request in sourceRoutePrewarmQueue.Values)
        {
            if (request.PriorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the outdoor map holding a warp into the store, plus the door tile and, on the farm, an
    /// entry tile. A store name that doesn't resolve falls back to the current location, and the
    /// result is cached for one in-game day per store key.
    /// </summary>
    private bool TryGetStoreRouteAnchor(string storeLocationName, out StoreRouteAnchor routeAnchor)
    {
        // Assigned first so the out parameter is set on every false return.
        routeAnchor = default!;
        if (string.IsNullOrWhiteSpace(storeLocationName))
            return false;

        var storeLocation = Game1.getLocationFromName(storeLocationName);
        storeLocation ??= Game1.currentLocation;
        if (storeLocation == null)
            return false;

        // This name is used both for the cache comparison and for the warp lookup, so when the
        // fallback location is used, its name is what gets matched.
        string storeLocationKey = storeLocation.NameOrUniqueName;
        if (storeRouteAnchorCache.HasValue &&
            storeRouteAnchorCache.Value.Day == Game1.Date.TotalDays &&
            storeRouteAnchorCache.Value.StoreLocationName.Equals(storeLocationKey, StringComparison.OrdinalIgnoreCase))
        {
            // The cache keeps only the exterior's name, so the map is looked up again; if that
            // lookup fails, the cache is ignored and the full search below runs.
            var cachedExterior = Game1.getLocationFromName(storeRouteAnchorCache.Value.ExteriorLocationName);
            if (cachedExterior != null)
            {
                routeAnchor = new StoreRouteAnchor(
                    cachedExterior,
                    storeRouteAnchorCache.Value.StoreExteriorDoor,
                    storeRouteAnchorCache.Value.FarmEntry);
                return true;
            }
        }

        // The farm comes first, so it wins when it and another outdoor map both warp into the
        // store; Distinct removes the second copy when Game1.locations also holds the farm. Indoor
        // maps are never searched.
        foreach (var candidate in new[] { Game1.getFarm() }.Concat(Game1.locations).Where(l => l.IsOutdoors).Distinct())
        {
            Point door = candidate.getWarpPointTo(storeLocationKey);
            // A Point.Zero result from getWarpPointTo is treated as meaning this map has no warp
            // into the store.
            if (door == Point.Zero)
                continue;

            // A farm door is only usable with an entry tile, so a farm without one is skipped
            // rather than accepted; every other map keeps Point.Zero here.
            Point farmEntry = candidate is Farm ? GetFarmEntryTile(door) : Point.Zero;
            if (candidate is Farm && farmEntry == Point.Zero)
                continue;

            routeAnchor = new StoreRouteAnchor(candidate, door, farmEntry);
            // This single entry is overwritten each time, so only the most recently resolved store
            // is remembered.
            storeRouteAnchorCache = new StoreRouteAnchorCacheEntry(
                Game1.Date.TotalDays,
                storeLocationKey,
                candidate.NameOrUniqueName,
                door,
                farmEntry);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds a prewarm request unless one already exists for the same key. A duplicate
    /// "spawn-deferred" call upgrades a lower-priority entry and makes it due now; every other
    /// duplicate is ignored, so a request's priority reason is never downgraded.
    /// </summary>
    private void EnqueueSourceRoutePrewarm(NPC realNpc, StoreRouteAnchor routeAnchor, string priorityReason)
    {
        // Both the request key and the stored request need the source location's name.
        if (realNpc.currentLocation == null)
            return;

        string requestKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        if (sourceRoutePrewarmQueue.TryGetValue(requestKey, out var existing))
        {
            if (priorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase) &&
                !existing.PriorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase))
            {
                // Math.Min only pulls the attempt earlier; a request that is already due keeps its
                // earlier tick.
                sourceRoutePrewarmQueue[requestKey] = existing with
                {
                    PriorityReason = priorityReason,
                    NextAttemptTick = Math.Min(existing.NextAttemptTick, services.WorldSimulationClock.Tick)
                };
                WakeSourceRoutePrewarmScheduler();
            }

            return;
        }

        // EnqueuedTick and NextAttemptTick both start at the current tick, so the request is due
        // at once, and EnqueuedTick later breaks ties during selection. The anchor's SpawnTile is
        // stored in the slot that ProcessNextSourceRoutePrewarm reads back as FarmEntryTile.
        sourceRoutePrewarmQueue[requestKey] = new SourceRoutePrewarmRequest(
            realNpc.Name,
            realNpc.currentLocation.NameOrUniqueName,
            realNpc.TilePoint,
            routeAnchor.ExteriorLocation.NameOrUniqueName,
            routeAnchor.StoreExteriorDoor,
            routeAnchor.SpawnTile,
            services.WorldSimulationClock.Tick,
            services.WorldSimulationClock.Tick,
            priorityReason);
        WakeSourceRoutePrewarmScheduler();
    }

    /// <summary>
    /// Only moves the next work tick earlier, to the current tick; a negative value means nothing
    /// is scheduled and is replaced as well.
    /// </summary>
    private void WakeSourceRoutePrewarmScheduler()
    {
        int currentTick = services.WorldSimulationClock.Tick;
        if (nextSourceRoutePrewarmWorkTick < 0 || nextSourceRoutePrewarmWorkTick > currentTick)
            nextSourceRoutePrewarmWorkTick = currentTick;
    }

    /// <summary>
    /// The next work tick is the earliest of a fallback delay and every queued request's due tick.
    /// The fallback is SourceRouteDeferredRetryTicks when deferred work exists and 45 ticks
    /// otherwise. A request that is already due counts as the next tick, not the current one.
    /// Example: at tick 100 with nothing deferred, requests due at 90 and 130 give candidates 145,
    /// 101 and 130, so the result is 101.
    /// </summary>
    private void ScheduleNextSourceRoutePrewarmWork(bool hadDeferredSpawnRequest)
    {
        int currentTick = services.WorldSimulationClock.Tick;
        bool hasDeferredRequest = hadDeferredSpawnRequest || HasDeferredSourceRoutePrewarmRequest();
        int nextTick = currentTick + (hasDeferredRequest ? SourceRouteDeferredRetryTicks : 45);
        foreach (var request in sourceRoutePrewarmQueue.Values)
        {
            int candidateTick = request.NextAttemptTick <= currentTick
                ? currentTick + 1
                : request.NextAttemptTick;
            nextTick = Math.Min(nextTick, candidateTick);
        }

        nextSourceRoutePrewarmWorkTick = nextTick;
    }

    /// <summary>
    /// Probes at most one request per call. Among due requests, "spawn-deferred" ones come first,
    /// then the smaller map distance from the player's current map (0, 1 or 2), then the earlier
    /// EnqueuedTick.
    /// </summary>
    private void ProcessNextSourceRoutePrewarm(Stopwatch workBudget)
    {
        if (sourceRoutePrewarmQueue.Count == 0)
            return;

        // The per-tick build allowance is spent before selection, so a call that finds nothing due
        // still uses up that tick's single build.
        if (!TrySpendSourceRoutePrewarmBudget())
            return;

        SourceRoutePrewarmRequest? request = null;
        int requestMapDistance = int.MaxValue;
        foreach (var candidate in sourceRoutePrewarmQueue.Values)
        {
            if (services.WorldSimulationClock.Tick < candidate.NextAttemptTick)
                continue;

            int candidateDistance = GetSourceRouteMapDistance(candidate);
            bool candidateIsSpawnDeferred = candidate.PriorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase);
            bool selectedIsSpawnDeferred = request.HasValue &&
                request.Value.PriorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase);

            // keepSelected is true when the current choice outranks the candidate. That holds when
            // only the current choice is deferred, when both share a class and the candidate is
            // farther, or when the distance is also equal and the candidate was enqueued no
            // earlier. Example: a deferred choice at distance 2 is kept over a non-deferred
            // candidate at distance 0.
            bool keepSelected = request.HasValue &&
                (candidateIsSpawnDeferred, selectedIsSpawnDeferred) is var priority &&
                ((!priority.Item1 && priority.Item2) ||
                 (priority.Item1 == priority.Item2 && candidateDistance > requestMapDistance) ||
                 (priority.Item1 == priority.Item2 && candidateDistance == requestMapDistance && candidate.EnqueuedTick >= request.Value.EnqueuedTick));

            if (!keepSelected)
            {
                request = candidate;
                requestMapDistance = candidateDistance;
            }

            // The scan stops once the shared work stopwatch reaches 4 ms, keeping the best request
            // found so far.
            if (workBudget.ElapsedMilliseconds >= 4)
                break;
        }

        // Past that 4 ms budget, only a "spawn-deferred" request is still probed in this call;
        // other requests wait for a later call.
        if (!request.HasValue || (workBudget.ElapsedMilliseconds >= 4 && !request.Value.PriorityReason.Equals("spawn-deferred", StringComparison.OrdinalIgnoreCase)))
            return;

        var value = request.Value;
        string requestKey = GetSourceRouteRequestKey(value);
        var realNpc = Game1.getCharacterFromName(value.RealNpcName, true, false);
        // A request is only valid while the NPC stands exactly where it did when the request was
        // queued. If the NPC is gone or has changed map or tile, the request and its cursor are
        // dropped without a retry.
        if (realNpc?.currentLocation == null ||
            !string.Equals(realNpc.currentLocation.NameOrUniqueName, value.SourceLocationName, StringComparison.OrdinalIgnoreCase) ||
            realNpc.TilePoint != value.SourceTile)
        {
            sourceRoutePrewarmQueue.Remove(requestKey);
            sourceRouteProbeCursors.Remove(requestKey);
            return;
        }

        var exterior = Game1.getLocationFromName(value.StoreExteriorLocationName);
        // When the exterior map can't be found, the request stays queued but its cursor is
        // discarded, and the next attempt waits SourceRoutePrewarmRetryTicks.
        if (exterior == null)
        {
            sourceRouteProbeCursors.Remove(requestKey);
            sourceRoutePrewarmQueue[requestKey] = value with { NextAttemptTick = services.WorldSimulationClock.Tick + SourceRoutePrewarmRetryTicks };
            return;
        }

        var routeAnchor = new StoreRouteAnchor(exterior, value.StoreExteriorDoor, value.FarmEntryTile);
        // The probe NPC starts from the real NPC's position and targets the anchor's spawn tile on
        // the exterior map.
        var routeProbe = CreateRuntimeCustomerProbe(realNpc, routeAnchor.ExteriorLocation.NameOrUniqueName, routeAnchor.SpawnTile);

        var probeStopwatch = Stopwatch.StartNew();
        var probeResult = ProbeCustomerRouteSourceSlice(requestKey, value, realNpc, routeProbe, routeAnchor);
        probeStopwatch.Stop();

        // A deferred slice keeps its cursor so the next slice continues the search. The retry
        // waits for the larger of SourceRouteDeferredRetryTicks and the delay the cursor suggests.
        if (probeResult.Status == SourceRouteProbeStatus.Deferred)
        {
            // The prepared path is only copied into the cache for a found route, so it is cleared
            // on every outcome that doesn't cache.
            ClearPreparedRoutePath();
            int retryDelayTicks = Math.Max(SourceRouteDeferredRetryTicks, probeResult.RetryAfterTicks);
            sourceRoutePrewarmQueue[requestKey] = value with
            {
                NextAttemptTick = services.WorldSimulationClock.Tick + retryDelayTicks
            };
            services.Monitor.Log($"COS customer source route prewarm deferred: routeWork=source-chain, lod={GetSourceRouteLod(realNpc)}, realNpc={realNpc.Name}, source={realNpc.currentLocation.NameOrUniqueName}@{realNpc.TilePoint}, elapsedMs={probeStopwatch.ElapsedMilliseconds}, reason={probeResult.Reason}", LogLevel.Trace);
            return;
        }

        // A transient block keeps its cursor and retries after twice the deferred delay, or after
        // at least one tick.
        if (probeResult.Status == SourceRouteProbeStatus.TransientlyBlocked)
        {
            ClearPreparedRoutePath();
            sourceRoutePrewarmQueue[requestKey] = value with
            {
                NextAttemptTick = services.WorldSimulationClock.Tick + Math.Max(1, SourceRouteDeferredRetryTicks * 2)
            };
            services.Monitor.Log($"COS customer source route prewarm temporarily blocked: routeWork=source-chain, lod={GetSourceRouteLod(realNpc)}, realNpc={realNpc.Name}, source={realNpc.currentLocation.NameOrUniqueName}@{realNpc.TilePoint}, elapsedMs={probeStopwatch.ElapsedMilliseconds}, reason={probeResult.Reason}", LogLevel.Trace);
            return;
        }

        // A Found result with a null route source is handled like Unreachable. The request leaves
        // the queue, and a failure with its tick is recorded for
        // TryConsumeSourceRoutePrewarmFailure.
        if (probeResult.Status == SourceRouteProbeStatus.Unreachable || probeResult.RouteSource == null)
        {
            ClearPreparedRoutePath();
            sourceRouteProbeCursors.Remove(requestKey);
            sourceRoutePrewarmQueue.Remove(requestKey);
            sourceRoutePrewarmFailures[requestKey] = new SourceRoutePrewarmFailure(
                services.WorldSimulationClock.Tick,
                probeResult.Reason);
            services.Monitor.Log($"COS customer source route prewarm failed: routeWork=source-chain, lod={GetSourceRouteLod(realNpc)}, realNpc={realNpc.Name}, source={realNpc.currentLocation.NameOrUniqueName}@{realNpc.TilePoint}, elapsedMs={probeStopwatch.ElapsedMilliseconds}, reason={probeResult.Reason}", LogLevel.Trace);
            return;
        }

        // Success clears the queue entry, the cursor and any older failure. The prepared path left
        // by the probe is still in place here, so CacheSourceRoute can copy it.
        sourceRoutePrewarmQueue.Remove(requestKey);
        sourceRouteProbeCursors.Remove(requestKey);
        sourceRoutePrewarmFailures.Remove(requestKey);
        CacheSourceRoute(realNpc, routeAnchor, probeResult.RouteSource.Value, $"prewarm:{value.PriorityReason}");
        // The message is raised to a warning only when the slice took at least
        // SourceRouteSlowWarningMs.
        LogLevel prewarmLevel = probeStopwatch.ElapsedMilliseconds >= SourceRouteSlowWarningMs ? LogLevel.Warn : LogLevel.Trace;
        services.Monitor.Log($"COS customer source route prewarmed: routeWork=source-chain, lod={GetSourceRouteLod(realNpc)}, realNpc={realNpc.Name}, source={realNpc.currentLocation.NameOrUniqueName}@{realNpc.TilePoint}, spawn={probeResult.RouteSource.Value.Location.NameOrUniqueName}@{probeResult.RouteSource.Value.Tile}, reason={probeResult.RouteSource.Value.Reason}, elapsedMs={probeStopwatch.ElapsedMilliseconds}", prewarmLevel);
    }

    /// <summary>
    /// Gate that must be passed before a probe runs; a successful call uses up the single
    /// source-chain build allowed in this tick.
    /// </summary>
    private bool TrySpendSourceRoutePrewarmBudget()
    {
        UpdateRouteWorkFrame();
        // Avoid running the expensive source-side pathfind while the player is
        // still settling into the new area.
        if (services.WorldSimulationClock.Tick - routeWorkPlayerLocationEnteredTick < 45)
            return false;

        // Source-chain discovery may call the game pathfinder, so at most one
        // build runs per tick.
        if (routeWorkSourceChainBuildsThisTick >= 1)
            return false;

        routeWorkSourceChainBuildsThisTick++;
        return true;
    }

    /// <summary>
    /// Runs one resumable slice of route-source resolution. The cursor is kept per request key and
    /// tied to a signature built from the key and both maps' topology fingerprints. If either
    /// fingerprint changes, the old cursor's diagnostics are stopped and a fresh cursor starts the
    /// search over.
    /// </summary>
    private SourceRouteProbeResult ProbeCustomerRouteSourceSlice(
        string requestKey,
        SourceRoutePrewarmRequest request,
        NPC realNpc,
        NPC routeProbe,
        StoreRouteAnchor routeAnchor)
    {
        // Clearing first means any prepared path left after the resolve call comes from this
        // slice.
        ClearPreparedRoutePath();
        string topologySignature = GetSourceRouteProbeSignature(request, realNpc.currentLocation!, routeAnchor.ExteriorLocation);
        if (!sourceRouteProbeCursors.TryGetValue(requestKey, out var cursor) ||
            !cursor.Signature.Equals(topologySignature, StringComparison.Ordinal))
        {
            cursor?.Diagnostics.Stop();
            cursor = new SourceRouteProbeCursor(
                topologySignature,
                new CustomerSourceRouteDiagnostics(realNpc, routeAnchor.StoreExteriorDoor));
            sourceRouteProbeCursors[requestKey] = cursor;
        }

        cursor.BeginSlice();
        // The field is set only while the resolve call runs; the finally block resets it on every
        // exit, including an exception.
        activeSourceRouteProbeCursor = cursor;
        try
        {
            var routeSource = ResolveCustomerRouteSource(realNpc, routeProbe, routeAnchor, cursor.Diagnostics);
            if (routeSource != null)
            {
                cursor.Diagnostics.Stop();
                return new SourceRouteProbeResult(
                    SourceRouteProbeStatus.Found,
                    routeSource,
                    cursor.Diagnostics.GetSummary(),
                    0);
            }

            // A deferred slice is reported before a transient block. Diagnostics keep running in
            // both cases because the cursor continues on a later slice; only Found and Unreachable
            // stop them.
            if (cursor.SliceDeferred)
            {
                return new SourceRouteProbeResult(
                    SourceRouteProbeStatus.Deferred,
                    null,
                    cursor.GetSummary(),
                    cursor.GetRecommendedRetryTicks());
            }

            if (cursor.SawTransientBlock)
            {
                return new SourceRouteProbeResult(
                    SourceRouteProbeStatus.TransientlyBlocked,
                    null,
                    cursor.GetSummary(),
                    0);
            }

            cursor.Diagnostics.Stop();
            return new SourceRouteProbeResult(
                SourceRouteProbeStatus.Unreachable,
                null,
                cursor.GetSummary(),
                0);
        }
        finally
        {
            activeSourceRouteProbeCursor = null;
        }
    }

    /// <summary>
    /// Same key with changed map topology yields a different signature, which forces a fresh
    /// cursor; each fingerprint is written as 16 hex digits.
    /// </summary>
    private string GetSourceRouteProbeSignature(
        SourceRoutePrewarmRequest request,
        GameLocation source,
        GameLocation exterior)
    {
        ulong sourceTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(source);
        ulong exteriorTopology = services.RuntimeRoutes.GetRouteTopologyFingerprint(exterior);
        return $"{GetSourceRouteRequestKey(request)}:topology={sourceTopology:X16}-{exteriorTopology:X16}";
    }

    /// <summary>
    /// Stores a found route under the request key, together with the NPC's source position, the
    /// store door, both topology fingerprints and the cache tick, which TryGetCachedSourceRoute
    /// later checks. The prepared path is kept only if it is non-empty, lies on the route source's
    /// map and starts on its tile; otherwise empty path fields with Point.Zero markers are stored.
    /// </summary>
    private void CacheSourceRoute(NPC realNpc, StoreRouteAnchor routeAnchor, CustomerRouteSource routeSource, string reason)
    {
        if (realNpc.currentLocation == null)
            return;

        string pathLocationName = string.Empty;
        Point pathStart = Point.Zero;
        Point pathTarget = Point.Zero;
        IReadOnlyList<Point> pathNodes = Array.Empty<Point>();
        RouteStepState? firstSegmentStep = null;

        var preparedPath = preparedRoutePath;
        if (preparedPath != null &&
            preparedPath.Count > 0 &&
            preparedRoutePathLocationName!.Equals(routeSource.Location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
            preparedRoutePathStart == routeSource.Tile)
        {
            pathLocationName = preparedRoutePathLocationName!;
            pathStart = preparedRoutePathStart;
            pathTarget = preparedRoutePathTarget;
            // A copy of the list, so later changes to the prepared list don't reach the cached
            // nodes.
            pathNodes = preparedPath.ToList();
            firstSegmentStep = preparedRouteStep;
        }

        string cacheKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        sourceRouteCache[cacheKey] = new SourceRouteCacheEntry(
            routeSource,
            realNpc.currentLocation.NameOrUniqueName,
            realNpc.TilePoint,
            routeAnchor.ExteriorLocation.NameOrUniqueName,
            routeAnchor.StoreExteriorDoor,
            services.RuntimeRoutes.GetRouteTopologyFingerprint(routeSource.Location),
            services.RuntimeRoutes.GetRouteTopologyFingerprint(routeAnchor.ExteriorLocation),
            services.WorldSimulationClock.Tick,
            reason,
            pathLocationName,
            pathStart,
            pathTarget,
            pathNodes,
            firstSegmentStep);

        // Cleared once the path is cached, whether or not it was copied.
        ClearPreparedRoutePath();
    }

    /// <summary>
    /// Builds a return plan from the cached first segment when it lies on the return anchor's map
    /// and starts within a distance of 1 of the return anchor tile. The nodes are the segment
    /// start, then the cached nodes with consecutive repeats dropped, then the target if it isn't
    /// already last.
    /// </summary>
    private void CaptureReturnSourceRoutePlan(NPC realNpc, StoreRouteAnchor routeAnchor, MirrorCustomerState state)
    {
        string requestKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        if (!sourceRouteCache.TryGetValue(requestKey, out var cached) ||
            cached.FirstSegmentNodes.Count == 0 ||
            !cached.FirstSegmentLocationName.Equals(state.ReturnAnchorLocationName, StringComparison.OrdinalIgnoreCase) ||
            Distance(cached.FirstSegmentStart, state.ReturnAnchorTile) > 1 ||
            cached.FirstSegmentTarget == Point.Zero)
        {
            return;
        }

        // Prepend the committed departure anchor to the cached first-segment
        // path so the return trip can reuse it.
        var nodes = new List<Point> { cached.FirstSegmentStart };
        foreach (var node in cached.FirstSegmentNodes)
        {
            // Only back-to-back repeats are skipped; for example, start (5,5) followed by nodes
            // (5,5),(5,6) yields (5,5),(5,6).
            if (nodes[^1] != node)
                nodes.Add(node);
        }

        if (nodes[^1] != cached.FirstSegmentTarget)
            nodes.Add(cached.FirstSegmentTarget);

        // Fewer than two nodes means the start is the target, so there is nothing to walk.
        if (nodes.Count < 2)
            return;

        for (int i = 1; i < nodes.Count; i++)
        {
            if (Distance(nodes[i - 1], nodes[i]) > 1)
                return; // A non-adjacent join would be a teleport, never a transferable plan.
        }

        // Keyed by customer id and replacing any earlier plan; only the first-segment fields are
        // filled here.
        returnSourceRoutePlans[state.Id] = new ReturnSourceRoutePlan(
            cached.FirstSegmentLocationName,
            cached.FirstSegmentStart,
            cached.FirstSegmentTarget,
            nodes,
            cached.RouteSourceTopologyFingerprint,
            string.Empty,
            Point.Zero,
            Point.Zero,
            Array.Empty<Point>(),
            0);
    }

    /// <summary>
    /// Starts an offscreen walk directly from the cached first segment instead of pathfinding. This
    /// only happens when no farmer is on the runtime NPC's map, the phase allows a long offscreen
    /// shortcut, and the NPC stands exactly on the segment start.
    /// </summary>
    private bool TryStartCachedSourceOffscreenRoute(
        NPC realNpc,
        StoreRouteAnchor routeAnchor,
        MirrorCustomerState state,
        NPC runtimeNpc)
    {
        if (runtimeNpc.currentLocation == null ||
            runtimeNpc.currentLocation.farmers.Any() ||
            !CanShortcutLongOffscreenRoute(state.Phase))
        {
            return false;
        }

        string requestKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        if (!sourceRouteCache.TryGetValue(requestKey, out var cached) ||
            cached.FirstSegmentNodes.Count == 0 ||
            !cached.FirstSegmentLocationName.Equals(runtimeNpc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            cached.FirstSegmentStart != runtimeNpc.TilePoint ||
            cached.FirstSegmentTarget == Point.Zero)
        {
            return false;
        }

        var remaining = cached.FirstSegmentNodes.ToList();
        // Leading nodes equal to the current tile are dropped so the path doesn't open with a
        // zero-length step; if none remain, the segment offers no movement and the shortcut is
        // refused.
        while (remaining.Count > 0 && remaining[0] == runtimeNpc.TilePoint)
            remaining.RemoveAt(0);
        if (remaining.Count == 0)
            return false;

        // The path is the current tile followed by the remaining nodes, so PathNodeIndex 0 refers
        // to where the NPC already stands.
        var pathNodes = new List<Point> { runtimeNpc.TilePoint };
        pathNodes.AddRange(remaining);

        var manager = services.CustomerPaths.ForLocation(runtimeNpc.currentLocation);
        state.PathPlanId = Guid.NewGuid().ToString("N");
        state.PathSegmentKind = $"{manager.Domain}:{state.Phase}:source-prewarm";
        state.PathNodes = pathNodes;
        state.PathNodeIndex = 0;
        state.PathBlockedTicks = 0;
        state.PathReplanCount++;
        state.RouteIntent = $"domain={manager.Domain};target={cached.FirstSegmentTarget};resolved={cached.FirstSegmentTarget};driver=source-prewarm-cursor;reason=cached-source-first-segment";

        string pathKey = GetPathKey(state, state.Phase);
        // All three active-path maps share the key GetPathKey returns for this phase, and each
        // entry is overwritten for this route.
        activePathTargets[pathKey] = cached.FirstSegmentTarget;
        activePathLocations[pathKey] = runtimeNpc.currentLocation.NameOrUniqueName;
        activePathReasons[pathKey] = $"source-prewarm-cursor target={cached.FirstSegmentTarget} count={remaining.Count}";
        // A route step is installed only when the cache captured one alongside the path.
        if (cached.FirstSegmentStep != null)
        {
            string stepKey = GetActiveRouteStepKey(state, state.Phase, runtimeNpc.currentLocation, routeAnchor.ExteriorLocation);
            activeRouteSteps[stepKey] = cached.FirstSegmentStep.Value;
        }

        StartOffscreenProtectedRoute(
            state,
            runtimeNpc,
            runtimeNpc.currentLocation,
            runtimeNpc.TilePoint,
            cached.FirstSegmentTarget,
            remaining.Count,
            pathNodes);
        state.OffscreenRouteStartedTick = services.WorldSimulationClock.Tick + 1;
        ResetRouteStall(state);
        // The id is cut to at most 8 characters for the log; shorter ids are printed whole.
        services.Monitor.Log(
            $"COS cached source path applied to offscreen customer: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, loc={runtimeNpc.currentLocation.NameOrUniqueName}, from={runtimeNpc.TilePoint}, target={cached.FirstSegmentTarget}, pathCount={remaining.Count}, durationTicks={state.OffscreenRouteDurationTicks}",
            LogLevel.Trace);
        return true;
    }

    /// <summary>
    /// Returns a cached route only if it is no more than 3600 ticks old, the NPC is still on the
    /// same map and tile, the store exterior and door match, and both topology fingerprints are
    /// unchanged. Any mismatch removes the entry. Example: an entry cached at tick 1000 and read at
    /// tick 4601 is 3601 ticks old, so it is removed.
    /// </summary>
    private bool TryGetCachedSourceRoute(NPC realNpc, StoreRouteAnchor routeAnchor, out CustomerRouteSource routeSource)
    {
        routeSource = default!;
        if (realNpc.currentLocation == null)
            return false;

        string requestKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        if (!sourceRouteCache.TryGetValue(requestKey, out var cached))
            return false;

        if (services.WorldSimulationClock.Tick - cached.CachedTick > 3600 ||
            !cached.SourceLocationName.Equals(realNpc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            cached.SourceTile != realNpc.TilePoint ||
            !cached.StoreExteriorLocationName.Equals(routeAnchor.ExteriorLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            cached.StoreExteriorDoor != routeAnchor.StoreExteriorDoor ||
            cached.RouteSourceTopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(cached.RouteSource.Location) ||
            cached.StoreExteriorTopologyFingerprint != services.RuntimeRoutes.GetRouteTopologyFingerprint(routeAnchor.ExteriorLocation))
        {
            sourceRouteCache.Remove(requestKey);
            return false;
        }

        routeSource = cached.RouteSource;
        return true;
    }

    private void CleanupSourceRouteCache()
    {
        // Keys are collected with ToList before removal because a dictionary can't be changed
        // while it is being enumerated. Cache entries expire after 3600 ticks and failures after
        // 900 ticks.
        foreach (string key in sourceRouteCache
                     .Where(pair => services.WorldSimulationClock.Tick - pair.Value.CachedTick > 3600)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            sourceRouteCache.Remove(key);
        }

        foreach (string key in sourceRoutePrewarmFailures
                     .Where(pair => services.WorldSimulationClock.Tick - pair.Value.FailedTick > 900)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            sourceRoutePrewarmFailures.Remove(key);
        }
    }

    /// <summary>
    /// Reading a failure also removes it, so each failure is reported at most once; a failure older
    /// than 900 ticks is removed as well but returns false.
    /// </summary>
    private bool TryConsumeSourceRoutePrewarmFailure(NPC realNpc, StoreRouteAnchor routeAnchor, out SourceRoutePrewarmFailure failure)
    {
        failure = default;
        string requestKey = GetSourceRouteRequestKey(realNpc, routeAnchor);
        if (!sourceRoutePrewarmFailures.TryGetValue(requestKey, out var existing))
            return false;

        sourceRoutePrewarmFailures.Remove(requestKey);
        if (services.WorldSimulationClock.Tick - existing.FailedTick > 900)
            return false;

        failure = existing;
        return true;
    }

    /// <summary>
    /// The key joins the NPC name, the source map ("null" when there is none), the tile, the
    /// exterior map and the door. It must stay identical to the request overload below, because
    /// entries created from an NPC are later looked up from the stored request.
    /// </summary>
    private string GetSourceRouteRequestKey(NPC realNpc, StoreRouteAnchor routeAnchor)
    {
        string sourceName = realNpc.currentLocation?.NameOrUniqueName ?? "null";
        return $"{realNpc.Name}:{sourceName}:{realNpc.TilePoint.X},{realNpc.TilePoint.Y}:store={routeAnchor.ExteriorLocation.NameOrUniqueName}@{routeAnchor.StoreExteriorDoor.X},{routeAnchor.StoreExteriorDoor.Y}";
    }

    private string GetSourceRouteRequestKey(SourceRoutePrewarmRequest request)
    {
        return $"{request.RealNpcName}:{request.SourceLocationName}:{request.SourceTile.X},{request.SourceTile.Y}:store={request.StoreExteriorLocationName}@{request.StoreExteriorDoor.X},{request.StoreExteriorDoor.Y}";
    }

    /// <summary>
    /// Distance rank used for selection: 0 when on the player's current map, 1 when
    /// AreRouteMapsAdjacent holds, and 2 otherwise or when any lookup fails.
    /// </summary>
    private int GetSourceRouteMapDistance(SourceRoutePrewarmRequest request)
    {
        var sourceLocation = Game1.getLocationFromName(request.SourceLocationName);
        var currentLocation = Game1.currentLocation;
        if (sourceLocation == null || currentLocation == null)
            return 2;

        if (sourceLocation.NameOrUniqueName.Equals(currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            return 0;

        var realNpc = Game1.getCharacterFromName(request.RealNpcName, true, false);
        return realNpc != null && AreRouteMapsAdjacent(currentLocation, sourceLocation, realNpc) ? 1 : 2;
    }
}
