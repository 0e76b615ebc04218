/*
 * Routes the mod's runtime NPCs, whose names start with COS_NPC_ or COS_EMP_, through game
 * locations. It builds and caches paths from the vanilla path finder, answers whether a tile is
 * walkable and unreserved, and keeps each NPC instance in only one location. Path and reachability
 * caches are keyed by a per-location topology fingerprint, so the epoch or revision bump in
 * InvalidateRouteTopology is what makes stale entries stop matching. Tile reservations from
 * mirrored customers, active employees and live runtime NPCs are rebuilt into a per-location index
 * at most once per game tick, on the first query of that tick. Static reachability is a
 * breadth-first flood fill that runs under a per-tick node and time budget and can answer Deferred
 * until it finishes. Path builds can also be gated by a shared simulation budget domain, while
 * every walkability decision goes through the store service.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.GameData.Locations;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using xTile.Layers;

namespace CommercializationOfStardewValley.Services;

public sealed class RuntimeNpcRouteService
{
    /// <summary>
    /// Default node limit passed to PathFindController.findPath; every search clamps whatever limit
    /// it is given to at least 1.
    /// </summary>
    private const int DefaultPathSearchLimit = 10000;
    /// <summary>
    /// Path searches by COS_EMP_ NPCs that take at least this many milliseconds are logged as
    /// warnings.
    /// </summary>
    private const int RuntimeEmployeePathSearchSlowWarningMs = 25;
    /// <summary>
    /// Registration and removal sweeps that take at least this many milliseconds are logged with
    /// their scan counts.
    /// </summary>
    private const int RegistrationSlowWarningMs = 50;
    /// <summary>
    /// A cached topology fingerprint is trusted for up to 60 ticks before it is rehashed, even when
    /// none of the counts it checks has changed.
    /// </summary>
    private const int TopologyValidationCadenceTicks = 60;
    /// <summary>
    /// The flood fill may classify at most 96 neighbour tiles per game tick, shared by all probes
    /// in that tick. It stops earlier once 1 ms of that tick's budget has elapsed.
    /// </summary>
    private const int StaticReachabilityMaxNodesPerTick = 96;
    private const int StaticReachabilityBudgetMilliseconds = 1;
    /// <summary>
    /// Each routed NPC has the next nodes of its path checked once every 8 ticks, in a slot chosen
    /// from its name; the horizon below caps how many nodes ahead are checked.
    /// </summary>
    private const int ActiveRouteValidationCadenceTicks = 8;
    private const int ActiveRouteValidationHorizonNodes = 3;
    /// <summary>
    /// Found paths are reused for 120 ticks and failures for 90 ticks, counted from the tick they
    /// were stored.
    /// </summary>
    private const int SuccessfulPathCacheTicks = 120;
    private const int FailedPathCacheTicks = 90;
    private readonly ServiceHub services;
    /// <summary>
    /// Raised by a whole-world invalidation and hashed into every fingerprint, so all
    /// fingerprint-keyed entries stop matching at once.
    /// </summary>
    private long topologyRevisionEpoch;
    /// <summary>
    /// Count of tiles classified in the current budget tick; the timestamp below is when that
    /// tick's budget started.
    /// </summary>
    private int staticReachabilityNodesThisTick;
    private long staticReachabilityStartedTimestamp;
    /// <summary>
    /// Per location name, compared case-insensitively: the last fingerprint and the values it was
    /// checked against.
    /// </summary>
    private readonly Dictionary<string, TopologyFingerprintCacheEntry> topologyFingerprintCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-location revision counters raised by targeted invalidation; a location that was never
    /// invalidated reads as 0.
    /// </summary>
    private readonly Dictionary<string, long> locationTopologyRevisions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by 'location|collision profile'. Each list holds flood fills seeded from different
    /// start tiles, because one fill only covers the region connected to its seed.
    /// </summary>
    private readonly Dictionary<string, List<StaticReachabilityIndex>> staticReachabilityIndexes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Successful and failed path searches, keyed by location, fingerprint, profile, start and
    /// target.
    /// </summary>
    private readonly Dictionary<VanillaPathCacheKey, VanillaPathCacheEntry> vanillaPathCache = new();
    /// <summary>
    /// Reservation index mapping location name to tile to the reservations on that tile;
    /// EnsureReservationIndex rebuilds it per tick.
    /// </summary>
    private readonly Dictionary<string, Dictionary<Point, List<RuntimeNpcTileReservation>>> reservationsByLocation =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Emptied bucket lists kept for reuse on the next rebuild instead of allocating new ones.
    /// </summary>
    private readonly Stack<List<RuntimeNpcTileReservation>> reservationBucketPool = new();
    /// <summary>
    /// Locations whose live runtime NPC positions have already been added to the index this tick.
    /// </summary>
    private readonly HashSet<string> occupancyLoadedLocations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by NPC instance, so an entry goes away when the NPC object is collected, and two NPCs
    /// sharing a name get separate entries.
    /// </summary>
    private readonly ConditionalWeakTable<NPC, RuntimeNpcRegistrationState> registrationStates = new();
    /// <summary>
    /// Tick the reservation index was last built for; -1 forces a rebuild on the next query.
    /// </summary>
    private int reservationIndexTick = -1;
    /// <summary>
    /// Tick whose reachability budget is being counted; -1 makes the next probe start a fresh
    /// budget.
    /// </summary>
    private int staticReachabilityBudgetTick = -1;

    public RuntimeNpcRouteService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// A null or blank name invalidates everything; any other name drops only that location's
    /// entries.
    /// </summary>
    public void InvalidateRouteTopology(string? locationName = null)
    {
        if (string.IsNullOrWhiteSpace(locationName))
        {
            // The epoch bump changes every future fingerprint. Registration states are cleared as
            // well, so the next RegisterUnique for any NPC does a full sweep instead of taking its
            // fast path. ClearReservationIndex also empties the bucket pool.
            topologyRevisionEpoch++;
            locationTopologyRevisions.Clear();
            topologyFingerprintCache.Clear();
            staticReachabilityIndexes.Clear();
            vanillaPathCache.Clear();
            registrationStates.Clear();
            ClearReservationIndex();
            return;
        }

        // Raising the revision alters this location's fingerprint even when its warps, doors and
        // buildings look the same; the first invalidation moves it from 0 to 1.
        locationTopologyRevisions[locationName] = locationTopologyRevisions.GetValueOrDefault(locationName) + 1;
        topologyFingerprintCache.Remove(locationName);
        // Reachability keys are 'name|profile', so the '|' suffix stops 'Town' from also matching
        // 'Town2|...'. ToArray snapshots the matching keys so the dictionary is not changed while
        // it is being enumerated.
        foreach (string key in staticReachabilityIndexes.Keys
            .Where(key => key.StartsWith(locationName + "|", StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            staticReachabilityIndexes.Remove(key);
        }

        // The revision bump alone already makes these paths miss, since the fingerprint is part of
        // the key; removing them here takes them out of the dictionary.
        foreach (VanillaPathCacheKey key in vanillaPathCache.Keys
            .Where(key => key.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .ToArray())
            vanillaPathCache.Remove(key);
        // Reservations are only marked stale here, so the index rebuilds on its next query.
        InvalidateReservations();
    }

    /// <summary>
    /// Hashes the parts of a location that shape routes: name, map size, epoch, revision, every
    /// warp and door, and each building's human door with its interior's name.
    /// </summary>
    public ulong GetRouteTopologyFingerprint(GameLocation location)
    {
        // A missing map, or a map with no layers, hashes as 0 by 0.
        int width = location.map?.Layers.Count > 0 ? location.map.Layers[0].LayerWidth : 0;
        int height = location.map?.Layers.Count > 0 ? location.map.Layers[0].LayerHeight : 0;
        int doorCount = location.doors.Pairs.Count();
        var locationName = location.NameOrUniqueName;
        long locationRevision = locationTopologyRevisions.GetValueOrDefault(locationName);
        // A cache hit needs the same map object, the same size and counts, the same epoch and
        // revision, and a tick before NextValidationTick. A warp moved without changing the warp
        // count is therefore picked up only when the 60-tick window lapses.
        if (topologyFingerprintCache.TryGetValue(locationName, out TopologyFingerprintCacheEntry cached) &&
            ReferenceEquals(cached.Map, location.map) &&
            cached.Width == width &&
            cached.Height == height &&
            cached.WarpCount == location.warps.Count &&
            cached.DoorCount == doorCount &&
            cached.BuildingCount == location.buildings.Count &&
            cached.Epoch == topologyRevisionEpoch &&
            cached.LocationRevision == locationRevision &&
            Game1.ticks < cached.NextValidationTick)
        {
            return cached.Fingerprint;
        }

        // FNV-1a style 64-bit hashing: each Add call folds bytes or characters in with XOR and
        // then a multiply by the prime.
        ulong fingerprint = 14695981039346656037UL;
        AddString(ref fingerprint, locationName);
        AddInt(ref fingerprint, width);
        AddInt(ref fingerprint, height);
        AddLong(ref fingerprint, topologyRevisionEpoch);
        AddLong(ref fingerprint, locationRevision);
        // Order matters, so the same warps in a different list order give a different fingerprint.
        foreach (var warp in location.warps)
        {
            AddInt(ref fingerprint, warp.X);
            AddInt(ref fingerprint, warp.Y);
            AddInt(ref fingerprint, warp.TargetX);
            AddInt(ref fingerprint, warp.TargetY);
            AddString(ref fingerprint, warp.TargetName);
        }

        foreach (var door in location.doors.Pairs)
        {
            AddInt(ref fingerprint, door.Key.X);
            AddInt(ref fingerprint, door.Key.Y);
            AddString(ref fingerprint, door.Value);
        }

        foreach (var building in location.buildings)
        {
            var humanDoor = building.getPointForHumanDoor();
            AddInt(ref fingerprint, humanDoor.X);
            AddInt(ref fingerprint, humanDoor.Y);
            // A building with no interior adds an empty string, which still contributes the 255
            // terminator.
            AddString(ref fingerprint, building.GetIndoors()?.NameOrUniqueName ?? "");
        }

        // Stored even when the fingerprint did not change, which pushes the next rehash 60 ticks
        // out; for example, a fingerprint computed at tick 1000 is reused through tick 1059.
        topologyFingerprintCache[locationName] = new TopologyFingerprintCacheEntry(
            location.map,
            width,
            height,
            location.warps.Count,
            doorCount,
            location.buildings.Count,
            topologyRevisionEpoch,
            locationRevision,
            Game1.ticks + TopologyValidationCadenceTicks,
            fingerprint);
        return fingerprint;
    }

    /// <summary>
    /// Answers whether target is connected to start by walkable tiles, ignoring reservations.
    /// Reachable and Unreachable are settled answers. Deferred means the fill ran out of this
    /// tick's budget, and later calls continue the fill where it stopped.
    /// </summary>
    public StaticRouteReachability ProbeStaticReachability(
        NPC npc,
        GameLocation location,
        Point start,
        Point target)
    {
        // Point.Zero is treated as no target, as in the other methods that return or reject that
        // tile.
        if (target == Point.Zero ||
            !location.isTileOnMap(start.ToVector2()) ||
            !location.isTileOnMap(target.ToVector2()))
        {
            return StaticRouteReachability.Unreachable;
        }

        // The same tile counts as reachable before any walkability test, so an NPC standing on a
        // blocked tile can still reach its own tile.
        if (start == target)
            return StaticRouteReachability.Reachable;
        // Rejecting a blocked target first avoids a full flood fill that could never mark that
        // tile Reachable.
        if (!IsNpcPathTileWalkable(location, target, npc))
            return StaticRouteReachability.Unreachable;

        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        ulong topology = GetRouteTopologyFingerprint(location);
        string profile = GetStaticCollisionProfile(npc);
        string profileKey = location.NameOrUniqueName + "|" + profile;
        // Any stale index (another location instance, another map object, another size or
        // fingerprint) discards the whole list for this profile, since all fills in it share one
        // key.
        if (!staticReachabilityIndexes.TryGetValue(profileKey, out List<StaticReachabilityIndex>? indexes) ||
            indexes.Count == 0 ||
            indexes.Any(index => !ReferenceEquals(index.Location, location) ||
                !ReferenceEquals(index.Map, location.map) ||
                index.Width != width ||
                index.Height != height ||
                index.TopologyFingerprint != topology))
        {
            indexes = new();
            staticReachabilityIndexes[profileKey] = indexes;
        }

        // Prefer a fill that already covers start, because its region answers the question.
        // Otherwise continue any unfinished fill, and seed a new fill from start only when every
        // existing fill is complete and misses start.
        StaticReachabilityIndex? index = indexes.FirstOrDefault(candidate =>
            candidate.GetState(start) == StaticReachabilityTileState.Reachable);
        index ??= indexes.FirstOrDefault(candidate => !candidate.Complete);
        if (index is null)
        {
            index = new StaticReachabilityIndex(
                location,
                location.map,
                width,
                height,
                topology,
                start);
            indexes.Add(index);
        }

        // Fast answer from state that has already been explored.
        if (index.GetState(start) == StaticReachabilityTileState.Reachable &&
            index.GetState(target) == StaticReachabilityTileState.Reachable)
        {
            return StaticRouteReachability.Reachable;
        }
        // A finished fill that contains start has found every tile connected to it, so a target it
        // did not mark Reachable cannot be reached.
        if (index.Complete && index.GetState(start) == StaticReachabilityTileState.Reachable)
            return StaticRouteReachability.Unreachable;

        // Starts a new budget only on the first probe of a tick; later probes in the same tick
        // spend whatever is left.
        BeginStaticReachabilityFrame();
        while (!index.Complete && CanAdvanceStaticReachability())
        {
            // An empty frontier means the flood fill is finished.
            if (!index.TryDequeue(out Point current))
            {
                index.Complete = true;
                break;
            }

            bool paused = false;
            // Only neighbours that are still unknown are classified, so each tile is
            // walkability-checked once per fill.
            foreach (Point direction in CardinalDirections)
            {
                Point adjacent = new(current.X + direction.X, current.Y + direction.Y);
                if (!location.isTileOnMap(adjacent.ToVector2()) ||
                    index.GetState(adjacent) != StaticReachabilityTileState.Unknown)
                    continue;

                // The budget ran out partway through this tile's neighbours, so the tile goes back
                // on the queue. Its remaining neighbours are checked on a later call, and the ones
                // already classified are skipped then.
                if (!CanAdvanceStaticReachability())
                {
                    index.Requeue(current);
                    paused = true;
                    break;
                }

                // Each tile test counts against the per-tick limit of 96.
                staticReachabilityNodesThisTick++;
                if (IsNpcPathTileWalkable(location, adjacent, npc))
                    index.MarkReachable(adjacent);
                else
                    index.MarkBlocked(adjacent);
            }

            if (paused)
                break;
            // Checked after every expanded tile so the probe can return as soon as both ends are
            // marked.
            if (index.GetState(start) == StaticReachabilityTileState.Reachable &&
                index.GetState(target) == StaticReachabilityTileState.Reachable)
            {
                return StaticRouteReachability.Reachable;
            }
        }

        // A fill that paused exactly when its queue emptied is closed here.
        if (!index.Complete && index.QueueCount == 0)
            index.Complete = true;
        // The fill that was used was seeded elsewhere and finished without reaching start. A new
        // fill seeded at start is added and Deferred is returned. The next call selects the new
        // fill first, because its seed makes start Reachable in it.
        if (index.Complete && index.GetState(start) != StaticReachabilityTileState.Reachable)
        {
            StaticReachabilityIndex axisInvariantFallback = new(
                location,
                location.map,
                width,
                height,
                topology,
                start);
            indexes.Add(axisInvariantFallback);
            return StaticRouteReachability.Deferred;
        }
        // If the fill is not finished, the answer is Deferred. If it is finished with start
        // covered but target unmarked, the answer is Unreachable.
        if (index.GetState(start) != StaticReachabilityTileState.Reachable ||
            index.GetState(target) != StaticReachabilityTileState.Reachable)
        {
            if (!index.Complete)
                return StaticRouteReachability.Deferred;
            return StaticRouteReachability.Unreachable;
        }

        return StaticRouteReachability.Reachable;
    }

    /// <summary>
    /// Checks up to the next 3 nodes of the NPC's current controller path for tiles that have
    /// become unwalkable, on the NPC's 8-tick slot. It returns NotApplicable when there is no
    /// current location, no non-empty path, or the controller belongs to another location.
    /// </summary>
    public ActiveRouteValidationResult ValidateActiveController(
        NPC npc,
        out Point blockedTile)
    {
        blockedTile = Point.Zero;
        if (npc.currentLocation is null ||
            npc.controller?.pathToEndPoint is not { Count: > 0 } path ||
            npc.controller.location != npc.currentLocation)
        {
            return ActiveRouteValidationResult.NotApplicable;
        }

        // For example, a slot of 3 makes validation run on ticks 5, 13, 21 and so on, when ticks +
        // 3 is divisible by 8. Different names spread this work across ticks.
        int validationSlot = GetStableRouteValidationSlot(npc.Name);
        if ((Game1.ticks + validationSlot) % ActiveRouteValidationCadenceTicks != 0)
            return ActiveRouteValidationResult.NotDue;

        int validated = 0;
        foreach (Point node in path)
        {
            // The tile the NPC stands on is skipped and does not count toward the horizon.
            if (node == npc.TilePoint)
                continue;
            validated++;
            // An off-map node counts as blocked too.
            if (!npc.currentLocation.isTileOnMap(node.ToVector2()) ||
                !IsNpcPathTileWalkable(npc.currentLocation, node, npc))
            {
                blockedTile = node;
                // While the NPC is moving or off the tile grid, dropping its controller would
                // leave it between tiles, so the caller is told to wait until it rests on a tile
                // boundary.
                if (npc.isMoving() || !IsPixelAlignedToCurrentTile(npc))
                    return ActiveRouteValidationResult.StaticBlockWaitingForBoundary;
                // Clears both controllers and the force-update timer, and Halt stops movement,
                // leaving the NPC standing with no route.
                npc.controller = null;
                npc.temporaryController = null;
                npc.forceUpdateTimer = 0;
                npc.willDestroyObjectsUnderfoot = false;
                npc.Halt();
                return ActiveRouteValidationResult.InvalidatedForStaticBlock;
            }
            // For example, with path nodes A (the NPC's own tile), B, C, D and E, A is skipped, B,
            // C and D are checked, and E is not.
            if (validated >= ActiveRouteValidationHorizonNodes)
                break;
        }

        return ActiveRouteValidationResult.Clear;
    }

    /// <summary>
    /// Resets the shared node count and start time once per game tick; repeated calls within the
    /// same tick keep the running budget.
    /// </summary>
    private void BeginStaticReachabilityFrame()
    {
        if (staticReachabilityBudgetTick == Game1.ticks)
            return;
        staticReachabilityBudgetTick = Game1.ticks;
        staticReachabilityNodesThisTick = 0;
        staticReachabilityStartedTimestamp = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Stops on either limit: 96 nodes counted this tick, or 1 ms elapsed since
    /// BeginStaticReachabilityFrame set the start timestamp. Time is measured from the first probe
    /// of the tick, so time spent in other code between probes also uses up the budget.
    /// </summary>
    private bool CanAdvanceStaticReachability()
    {
        if (staticReachabilityNodesThisTick >= StaticReachabilityMaxNodesPerTick)
            return false;
        long elapsed = Math.Max(0, Stopwatch.GetTimestamp() - staticReachabilityStartedTimestamp);
        // Converts milliseconds to Stopwatch ticks; for example, a Frequency of 10,000,000 gives
        // 10,000 per millisecond. The floor of 1 keeps a low-resolution timer from giving a zero
        // budget.
        long budget = Math.Max(
            1,
            Stopwatch.Frequency / 1000 * StaticReachabilityBudgetMilliseconds);
        return elapsed < budget;
    }

    /// <summary>
    /// Returns the tile a warp actually lands on; warps into anything other than the Farm keep
    /// their explicit target.
    /// </summary>
    public Point ResolveVanillaWarpTargetTile(GameLocation source, GameLocation target, Warp warp)
    {
        Point explicitTile = new(warp.TargetX, warp.TargetY);
        if (target is not Farm farm)
            return explicitTile;

        // Only four source and tile pairs are remapped, and each one names a Farm map property
        // that can override the landing tile.
        string? entryProperty = null;
        if (source.NameOrUniqueName.Equals("FarmCave", StringComparison.OrdinalIgnoreCase) &&
            explicitTile == new Point(34, 6))
        {
            entryProperty = "FarmCaveEntry";
        }
        else if (source.NameOrUniqueName.Equals("Forest", StringComparison.OrdinalIgnoreCase) &&
            explicitTile == new Point(41, 64))
        {
            entryProperty = "ForestEntry";
        }
        else if (source.NameOrUniqueName.Equals("BusStop", StringComparison.OrdinalIgnoreCase) &&
            explicitTile == new Point(79, 17))
        {
            entryProperty = "BusStopEntry";
        }
        else if (source.NameOrUniqueName.Equals("Backwoods", StringComparison.OrdinalIgnoreCase) &&
            explicitTile == new Point(40, 0))
        {
            entryProperty = "BackwoodsEntry";
        }

        if (entryProperty is null)
            return explicitTile;
        // When the Farm map defines the property as a point, that point is used.
        if (farm.TryGetMapPropertyAs(entryProperty, out Point vanillaWorldEntry, required: false))
            return vanillaWorldEntry;

        // Without the property, FarmCave and Forest entries use fixed tiles for whichFarm 5 and 6.
        // Every other farm, and the BusStop and Backwoods entries, keep the warp's own target.
        if (source.NameOrUniqueName.Equals("FarmCave", StringComparison.OrdinalIgnoreCase))
        {
            return Game1.whichFarm switch
            {
                5 => new Point(30, 36),
                6 => new Point(34, 16),
                _ => explicitTile,
            };
        }

        if (source.NameOrUniqueName.Equals("Forest", StringComparison.OrdinalIgnoreCase))
        {
            return Game1.whichFarm switch
            {
                5 => new Point(40, 64),
                6 => new Point(82, 103),
                _ => explicitTile,
            };
        }

        return explicitTile;
    }

    /// <summary>
    /// Only marks the index stale; the next IsRuntimeNpcTileReserved call rebuilds it.
    /// </summary>
    public void InvalidateReservations()
    {
        reservationIndexTick = -1;
    }

    /// <summary>
    /// Full teardown used by whole-world invalidation. Unlike a per-tick rebuild, the cleared
    /// buckets are dropped along with the pool instead of being kept for reuse.
    /// </summary>
    private void ClearReservationIndex()
    {
        foreach (Dictionary<Point, List<RuntimeNpcTileReservation>> locationBuckets in reservationsByLocation.Values)
        {
            foreach (List<RuntimeNpcTileReservation> bucket in locationBuckets.Values)
                bucket.Clear();
            locationBuckets.Clear();
        }

        reservationsByLocation.Clear();
        reservationBucketPool.Clear();
        occupancyLoadedLocations.Clear();
        reservationIndexTick = -1;
    }

    /// <summary>
    /// Runtime NPCs never destroy objects underfoot and let the farmer pass through. An existing
    /// controller is also made non-destructive and schedule-style, matching CreateController.
    /// </summary>
    public void ConfigureRuntimeNpc(NPC npc)
    {
        npc.willDestroyObjectsUnderfoot = false;
        npc.farmerPassesThrough = true;
        if (npc.controller is not null)
        {
            npc.controller.nonDestructivePathing = true;
            npc.controller.NPCSchedule = true;
        }
    }

    /// <summary>
    /// Makes sure this NPC instance sits in location once, and that no other character with the
    /// same name (compared case-insensitively) remains in any location.
    /// </summary>
    public void RegisterUnique(NPC npc, GameLocation location)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        RuntimeNpcRegistrationState state = registrationStates.GetOrCreateValue(npc);
        bool hasExactInstance = false;
        bool hasDuplicateName = false;
        // One pass over the target location notes whether this instance is already there and
        // whether another character shares its name.
        for (int index = 0; index < location.characters.Count; index++)
        {
            NPC character = location.characters[index];
            if (ReferenceEquals(character, npc))
                hasExactInstance = true;
            else if (character.Name.Equals(npc.Name, StringComparison.OrdinalIgnoreCase))
                hasDuplicateName = true;
        }

        // Fast path: the NPC is already registered here, has no duplicate, and was audited at this
        // location, so only its flags are refreshed. Skipping the world-wide sweep is what keeps
        // repeat calls cheap.
        if (ReferenceEquals(npc.currentLocation, location) &&
            hasExactInstance &&
            !hasDuplicateName &&
            ReferenceEquals(state.LastAuditedLocation, location))
        {
            ConfigureRuntimeNpc(npc);
            return;
        }

        int locationsScanned = 0;
        int charactersScanned = 0;
        int removed = 0;
        // If RemoveFromAllLocationsBatch already swept this NPC this tick and neither it nor a
        // namesake has reappeared here, the sweep is skipped. Finding either of them here still
        // forces the sweep.
        bool alreadyRemovedThisTick =
            state.GloballyRemovedTick == Game1.ticks &&
            !hasExactInstance &&
            !hasDuplicateName;
        if (!alreadyRemovedThisTick)
        {
            Utility.ForEachLocation(candidateLocation =>
            {
                locationsScanned++;
                // Iterating backwards lets RemoveAt run without skipping the next character. The
                // instance itself is removed too, so addCharacter below adds it exactly once.
                for (int index = candidateLocation.characters.Count - 1; index >= 0; index--)
                {
                    charactersScanned++;
                    NPC character = candidateLocation.characters[index];
                    if (ReferenceEquals(character, npc) ||
                        character.Name.Equals(npc.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        candidateLocation.characters.RemoveAt(index);
                        removed++;
                    }
                }

                return true;
            }, true, true);
        }

        // The audit marks this location so the next call can take the fast path.
        // GloballyRemovedTick is reset so that a later removal in the same tick is not skipped.
        npc.currentLocation = location;
        ConfigureRuntimeNpc(npc);
        location.addCharacter(npc);
        state.LastAuditedLocation = location;
        state.GloballyRemovedTick = -1;
        stopwatch.Stop();
        // Warns with the scan counts when the call took 50 ms or more.
        if (stopwatch.ElapsedMilliseconds >= RegistrationSlowWarningMs)
        {
            services.Monitor.Log(
                $"COS runtime npc register slow: npc={npc.Name}, target={location.NameOrUniqueName}, elapsedMs={stopwatch.ElapsedMilliseconds}, locations={locationsScanned}, characters={charactersScanned}, removed={removed}",
                StardewModdingAPI.LogLevel.Warn);
        }
    }

    /// <summary>
    /// Single-NPC form of the batch removal.
    /// </summary>
    public void RemoveFromAllLocations(NPC npc)
    {
        RemoveFromAllLocationsBatch([npc]);
    }

    /// <summary>
    /// Removes every character whose name matches any of the given NPCs' names from all locations,
    /// then marks those NPCs as removed this tick.
    /// </summary>
    public void RemoveFromAllLocationsBatch(IReadOnlyCollection<NPC> npcs)
    {
        if (npcs.Count == 0)
            return;

        // Null and blank-named entries are dropped, and names are compared case-insensitively, so
        // 'COS_EMP_1' and 'cos_emp_1' count once; only the first of such instances gets its state
        // updated below.
        NPC[] runtimeNpcs = npcs
            .Where(npc => npc is not null && !string.IsNullOrWhiteSpace(npc.Name))
            .DistinctBy(npc => npc.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (runtimeNpcs.Length == 0)
            return;

        HashSet<string> targetNames = runtimeNpcs
            .Select(npc => npc.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If every NPC was already swept this tick, the call does nothing. GetOrCreateValue
        // creates a state for NPCs seen for the first time.
        bool allAlreadyRemovedThisTick = runtimeNpcs.All(npc =>
            registrationStates.GetOrCreateValue(npc).GloballyRemovedTick == Game1.ticks);
        if (allAlreadyRemovedThisTick)
            return;

        Stopwatch stopwatch = Stopwatch.StartNew();
        int locationsScanned = 0;
        int charactersScanned = 0;
        int removed = 0;
        Utility.ForEachLocation(location =>
        {
            locationsScanned++;
            for (int index = location.characters.Count - 1; index >= 0; index--)
            {
                charactersScanned++;
                NPC character = location.characters[index];
                // Matching is by name only, so any instance that shares one of these names is
                // removed as well.
                if (!targetNames.Contains(character.Name))
                    continue;
                location.characters.RemoveAt(index);
                removed++;
            }

            return true;
        }, true, true);
        // Clearing LastAuditedLocation stops RegisterUnique from taking its fast path, and the
        // tick stamp lets RegisterUnique skip its own sweep during this tick.
        foreach (NPC npc in runtimeNpcs)
        {
            RuntimeNpcRegistrationState state = registrationStates.GetOrCreateValue(npc);
            state.LastAuditedLocation = null;
            state.GloballyRemovedTick = Game1.ticks;
        }

        stopwatch.Stop();
        if (stopwatch.ElapsedMilliseconds >= RegistrationSlowWarningMs)
        {
            services.Monitor.Log(
                $"COS runtime npc remove slow: npcs={runtimeNpcs.Length}, elapsedMs={stopwatch.ElapsedMilliseconds}, locations={locationsScanned}, characters={charactersScanned}, removed={removed}",
                StardewModdingAPI.LogLevel.Warn);
        }
    }

    /// <summary>
    /// Searches rings of increasing Manhattan distance around the target, checking x first and then
    /// y within each ring. The target must be walkable and not reserved (the character's own and the
    /// given employee's reservations aside). It returns Point.Zero when
    /// nothing within maxRadius qualifies. For example, radius 6 checks up to 84 ring tiles plus
    /// the centre.
    /// </summary>
    public Point FindNearbyWalkable(GameLocation location, Point target, Character character, int maxRadius = 6, string? exceptEmployeeId = null)
    {
        // The target itself is tried first, as radius 0.
        if (IsRuntimeNpcTileAvailable(location, target, character, exceptEmployeeId: exceptEmployeeId))
            return target;

        for (int radius = 1; radius <= maxRadius; radius++)
        {
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point tile = new(x, y);
                    // The square loop visits every tile within the Manhattan radius, inner tiles
                    // included, and returns the first available one in x-then-y order.
                    if (Math.Abs(tile.X - target.X) + Math.Abs(tile.Y - target.Y) > radius)
                        continue;
                    if (IsRuntimeNpcTileAvailable(location, tile, character, exceptEmployeeId: exceptEmployeeId))
                        return tile;
                }
            }
        }

        // Point.Zero means no tile was found, which matches how the other methods treat that tile
        // as no target.
        return Point.Zero;
    }

    /// <summary>
    /// Unbudgeted form: there is no budget domain, path building is always allowed, and the work
    /// record is discarded.
    /// </summary>
    public bool TryCreateController(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false)
    {
        return TryCreateControllerCore(
            npc,
            location,
            target,
            finalFacingDirection,
            out controller,
            out failureReason,
            out RuntimePathWork _,
            budgetDomain: null,
            true,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    /// <summary>
    /// Budgeted form: building a path needs the domain's admission, and pathWork reports to the
    /// caller what happened.
    /// </summary>
    public bool TryCreateBudgetedController(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain budgetDomain,
        bool allowPathBuild = true,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false,
        int? maximumSearchNodes = null, string? ownerServiceLabel = null, string? employeeId = null, bool npcSchedule = true)
    {
        // Other names callers use: maximumSearchNodes for searchLimit; employeeId or ownerServiceLabel (the employee asking) for
        // exceptEmployeeId.
        searchLimit = maximumSearchNodes ?? searchLimit;
        // An explicit exceptEmployeeId takes precedence over employeeId, which takes precedence
        // over ownerServiceLabel.
        exceptEmployeeId ??= employeeId ?? ownerServiceLabel;
        bool created = TryCreateControllerCore(
            npc,
            location,
            target,
            finalFacingDirection,
            out controller,
            out failureReason,
            out pathWork,
            budgetDomain,
            allowPathBuild,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
        // npcSchedule: false makes a plain walk instead of a schedule-style one.
        if (controller is not null)
            controller.NPCSchedule = npcSchedule;
        return created;
    }

    /// <summary>
    /// For targets an NPC may stand beside even though the tile check rejects the target tile
    /// itself; this form runs without a budget domain.
    /// </summary>
    public bool TryCreateControllerWithCharacterBoundsEndpoint(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false)
    {
        return TryCreateControllerWithCharacterBoundsEndpointCore(
            npc,
            location,
            target,
            finalFacingDirection,
            out controller,
            out failureReason,
            out RuntimePathWork _,
            budgetDomain: null,
            true,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    public bool TryCreateBudgetedControllerWithCharacterBoundsEndpoint(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain budgetDomain,
        bool allowPathBuild = true,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false,
        int? maximumSearchNodes = null, string? ownerServiceLabel = null)
    {
        // maximumSearchNodes is another name for searchLimit; ownerServiceLabel (the employee asking) for exceptEmployeeId.
        searchLimit = maximumSearchNodes ?? searchLimit;
        // An explicit exceptEmployeeId is kept; ownerServiceLabel only fills it when it is null.
        exceptEmployeeId ??= ownerServiceLabel;
        return TryCreateControllerWithCharacterBoundsEndpointCore(
            npc,
            location,
            target,
            finalFacingDirection,
            out controller,
            out failureReason,
            out pathWork,
            budgetDomain,
            allowPathBuild,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    /// <summary>
    /// Searches from the NPC's current tile and wraps the path in a controller; no controller is
    /// created when the search fails.
    /// </summary>
    private bool TryCreateControllerCore(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain? budgetDomain,
        bool allowPathBuild,
        int searchLimit,
        string? exceptCustomerId,
        string? exceptEmployeeId,
        bool requireUnreservedTarget,
        bool ignoreCustomerReservations)
    {
        controller = null;
        if (!TryFindVanillaPathFromCore(
            npc,
            location,
            npc.TilePoint,
            target,
            out Stack<Point>? path,
            out failureReason,
            out pathWork,
            budgetDomain,
            allowPathBuild,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations) ||
            path is null)
        {
            return false;
        }

        // CreateController also reapplies ConfigureRuntimeNpc to the NPC.
        controller = CreateController(npc, location, target, finalFacingDirection, path);
        return true;
    }

    private bool TryCreateControllerWithCharacterBoundsEndpointCore(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain? budgetDomain,
        bool allowPathBuild,
        int searchLimit,
        string? exceptCustomerId,
        string? exceptEmployeeId,
        bool requireUnreservedTarget,
        bool ignoreCustomerReservations)
    {
        // When the target tile is walkable, or the NPC already stands on it, the normal search is
        // used. Otherwise the NPC's box centred on the target must be clear, and the search ends
        // on a tile next to the target, with the target added as the last step.
        if (IsNpcPathTileWalkable(location, target, npc) || npc.TilePoint == target)
        {
            return TryCreateControllerCore(
                npc,
                location,
                target,
                finalFacingDirection,
                out controller,
                out failureReason,
                out pathWork,
                budgetDomain,
                allowPathBuild,
                searchLimit,
                exceptCustomerId,
                exceptEmployeeId,
                requireUnreservedTarget,
                ignoreCustomerReservations);
        }

        // The checks below follow TryFindVanillaPathFromCore but test character bounds instead of
        // tile walkability.
        controller = null;
        failureReason = "";
        pathWork = default;
        if (target == Point.Zero)
        {
            failureReason = "target-zero";
            return false;
        }
        if (!location.isTileOnMap(target.ToVector2()))
        {
            failureReason = $"target-off-map {target}";
            return false;
        }
        if (!location.isTileOnMap(npc.TilePoint.ToVector2()))
        {
            failureReason = $"start-off-map {npc.TilePoint}";
            return false;
        }
        if (!IsCharacterBoundsWalkableAtTile(location, target, npc))
        {
            failureReason = $"target-character-bounds-blocked {target} collision={DescribeTileCollision(location, target, npc)}";
            return false;
        }
        // The reservation check runs only when asked for, with the NPC's own name excluded.
        if (requireUnreservedTarget &&
            IsRuntimeNpcTileReserved(
                location.NameOrUniqueName,
                target,
                npc.Name,
                exceptCustomerId,
                exceptEmployeeId,
                ignoreCustomerReservations))
        {
            failureReason = $"target-reserved {target}";
            return false;
        }
        // Budget admission comes after the cheap checks, so requests rejected by them do not spend
        // a budget slot.
        if (!TryAdmitPathBuild(budgetDomain, allowPathBuild, out failureReason, out pathWork))
            return false;

        // Only COS_EMP_ NPCs are timed for the slow-search log, but startedTimestamp is always
        // taken for budget accounting.
        Stopwatch? stopwatch = npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase)
            ? Stopwatch.StartNew()
            : null;
        long startedTimestamp = Stopwatch.GetTimestamp();
        Stack<Point>? path;
        try
        {
            // The end predicate accepts any node at Manhattan distance 1 from the target, so the
            // search stops beside the target instead of on it. This path is not cached.
            path = PathFindController.findPath(
                npc.TilePoint,
                target,
                (node, endPoint, _, _) => Math.Abs(node.x - endPoint.X) + Math.Abs(node.y - endPoint.Y) == 1,
                location,
                npc,
                Math.Max(1, searchLimit));
        }
        finally
        {
            // Runs in finally so a search that throws still records its elapsed time.
            pathWork = CompletePathBuild(budgetDomain, startedTimestamp);
        }
        stopwatch?.Stop();

        if (path is null || path.Count <= 0)
        {
            failureReason = $"approach-path-failed from={npc.TilePoint} target={target}";
            LogRuntimeEmployeePathSearchIfSlow(
                npc,
                location,
                target,
                searchLimit,
                stopwatch,
                path,
                failureReason);
            return false;
        }

        // Enumerating a Stack goes from top to bottom, so index 0 is the first step and the last
        // element is where the search stopped.
        List<Point> nodesFromStart = path.ToList();
        Point approach = nodesFromStart[^1];
        // Rejects any path whose last node is not adjacent to the target.
        if (Math.Abs(approach.X - target.X) + Math.Abs(approach.Y - target.Y) != 1)
        {
            failureReason = $"approach-path-invalid end={approach} target={target}";
            return false;
        }

        // For example, steps S, A, B with B beside target T become the list S, A, B, T. Reversed
        // to T, B, A, S and pushed in that order, S ends on top, so S is popped first and T last.
        nodesFromStart.Add(target);
        Stack<Point> nodesFromTarget = new(nodesFromStart.AsEnumerable().Reverse());
        controller = CreateController(
            npc,
            location,
            target,
            finalFacingDirection,
            nodesFromTarget);
        LogRuntimeEmployeePathSearchIfSlow(
            npc,
            location,
            target,
            searchLimit,
            stopwatch,
            nodesFromTarget,
            $"ok character-bounds-endpoint approach={approach}");
        // On success failureReason carries a diagnostic string instead of staying empty.
        failureReason = $"ok character-bounds-endpoint approach={approach} count={nodesFromTarget.Count}";
        return true;
    }

    private PathFindController CreateController(
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        Stack<Point> path)
    {
        // Every controller built here is non-destructive and schedule-style; the budgeted entry
        // point may change NPCSchedule afterwards.
        var controller = new PathFindController(path, location, npc, target)
        {
            nonDestructivePathing = true,
            NPCSchedule = true,
            finalFacingDirection = finalFacingDirection,
        };
        ConfigureRuntimeNpc(npc);
        return controller;
    }

    /// <summary>
    /// Searches from the NPC's own tile without a budget domain.
    /// </summary>
    public bool TryFindVanillaPath(
        NPC npc,
        GameLocation location,
        Point target,
        out Stack<Point>? path,
        out string failureReason,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false,
        bool dynamicChecks = true)
    {
        // dynamicChecks: false leaves out the live reservation check on the target.
        requireUnreservedTarget &= dynamicChecks;
        return TryFindVanillaPathFrom(
            npc,
            location,
            npc.TilePoint,
            target,
            out path,
            out failureReason,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    /// <summary>
    /// Unbudgeted search from any start tile; path building is always allowed here.
    /// </summary>
    public bool TryFindVanillaPathFrom(
        NPC npc,
        GameLocation location,
        Point start,
        Point target,
        out Stack<Point>? path,
        out string failureReason,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false)
    {
        return TryFindVanillaPathFromCore(
            npc,
            location,
            start,
            target,
            out path,
            out failureReason,
            out RuntimePathWork _,
            budgetDomain: null,
            true,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    public bool TryFindBudgetedVanillaPath(
        NPC npc,
        GameLocation location,
        Point target,
        out Stack<Point>? path,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain budgetDomain,
        bool allowPathBuild = true,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false,
        bool dynamicChecks = true, int? maximumSearchNodes = null, string? ownerServiceLabel = null)
    {
        // dynamicChecks: false leaves out the live reservation check on the target; maximumSearchNodes is another name for
        // searchLimit, and ownerServiceLabel (the employee asking) for exceptEmployeeId.
        requireUnreservedTarget &= dynamicChecks;
        // An explicit searchLimit is overridden by maximumSearchNodes when that is given, while an
        // explicit exceptEmployeeId is kept.
        searchLimit = maximumSearchNodes ?? searchLimit;
        exceptEmployeeId ??= ownerServiceLabel;
        return TryFindBudgetedVanillaPathFrom(
            npc,
            location,
            npc.TilePoint,
            target,
            out path,
            out failureReason,
            out pathWork,
            budgetDomain,
            allowPathBuild,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    public bool TryFindBudgetedVanillaPathFrom(
        NPC npc,
        GameLocation location,
        Point start,
        Point target,
        out Stack<Point>? path,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain budgetDomain,
        bool allowPathBuild = true,
        int searchLimit = DefaultPathSearchLimit,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool requireUnreservedTarget = false,
        bool ignoreCustomerReservations = false,
        string? employeeId = null)
    {
        // employeeId is another name for exceptEmployeeId.
        exceptEmployeeId ??= employeeId;
        return TryFindVanillaPathFromCore(
            npc,
            location,
            start,
            target,
            out path,
            out failureReason,
            out pathWork,
            budgetDomain,
            allowPathBuild,
            searchLimit,
            exceptCustomerId,
            exceptEmployeeId,
            requireUnreservedTarget,
            ignoreCustomerReservations);
    }

    /// <summary>
    /// Validates the request, answers from the path cache when it can, and otherwise runs the
    /// vanilla search and caches what it found.
    /// </summary>
    private bool TryFindVanillaPathFromCore(
        NPC npc,
        GameLocation location,
        Point start,
        Point target,
        out Stack<Point>? path,
        out string failureReason,
        out RuntimePathWork pathWork,
        SharedSimulationBudgetDomain? budgetDomain,
        bool allowPathBuild,
        int searchLimit,
        string? exceptCustomerId,
        string? exceptEmployeeId,
        bool requireUnreservedTarget,
        bool ignoreCustomerReservations)
    {
        path = null;
        failureReason = "";
        pathWork = default;
        // Rejection order is zero target, off-map target, off-map start, blocked target, then
        // reserved target; each one sets a failureReason prefix that callers can log.
        if (target == Point.Zero)
        {
            failureReason = "target-zero";
            return false;
        }
        if (!location.isTileOnMap(target.ToVector2()))
        {
            failureReason = $"target-off-map {target}";
            return false;
        }
        if (!location.isTileOnMap(start.ToVector2()))
        {
            failureReason = $"start-off-map {start}";
            return false;
        }
        // A blocked target is allowed only when start already equals it.
        if (!IsNpcPathTileWalkable(location, target, npc) && start != target)
        {
            failureReason = $"target-blocked {target} collision={DescribeTileCollision(location, target, npc)}";
            return false;
        }
        if (requireUnreservedTarget &&
            start != target &&
            IsRuntimeNpcTileReserved(
                location.NameOrUniqueName,
                target,
                npc.Name,
                exceptCustomerId,
                exceptEmployeeId,
                ignoreCustomerReservations))
        {
            failureReason = $"target-reserved {target}";
            return false;
        }

        // When start equals target, a one-node path is returned without touching the cache or the
        // budget.
        if (start == target)
        {
            path = new Stack<Point>();
            path.Push(target);
            return true;
        }

        int effectiveSearchLimit = Math.Max(1, searchLimit);
        // Because the key holds the fingerprint, a topology change makes old entries miss even
        // before they expire. The profile groups NPCs with the same body, so a path found for one
        // customer is reused by other customers of the same type.
        var cacheKey = new VanillaPathCacheKey(
            location.NameOrUniqueName,
            GetRouteTopologyFingerprint(location),
            GetStaticCollisionProfile(npc),
            start,
            target);
        bool cachedNegativeResult = false;
        if (vanillaPathCache.TryGetValue(cacheKey, out VanillaPathCacheEntry cachedPath))
        {
            if (Game1.ticks < cachedPath.ExpiresAtTick)
            {
                // A stored path is returned as a fresh stack copy, since a controller pops nodes
                // from the stack it is given.
                if (cachedPath.PathNodes is not null)
                {
                    path = CreatePathStack(cachedPath.PathNodes);
                    pathWork = new RuntimePathWork(false, false, 0L, true);
                    return path.Count > 0;
                }
                cachedNegativeResult = true;
                // A cached failure only answers requests whose limit is no larger than the biggest
                // limit that failed. For example, after a failure at 10,000 nodes, a request at
                // 5,000 gets the cached failure, but a request at 20,000 searches again.
                if (effectiveSearchLimit <= cachedPath.MaxFailedSearchLimit)
                {
                    failureReason = cachedPath.FailureReason;
                    pathWork = new RuntimePathWork(false, false, 0L, true);
                    return false;
                }
            }
            else
            {
                // Expired entries are removed when looked up; an entry that is never looked up
                // again stays until an invalidation removes it.
                vanillaPathCache.Remove(cacheKey);
            }
        }

        // Admission comes after the cache check, so cache hits cost no budget.
        if (!TryAdmitPathBuild(budgetDomain, allowPathBuild, out failureReason, out pathWork))
            return false;

        Stopwatch? stopwatch = npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase)
            ? Stopwatch.StartNew()
            : null;
        long startedTimestamp = Stopwatch.GetTimestamp();
        try
        {
            path = PathFindController.findPath(
                start,
                target,
                PathFindController.isAtEndPoint,
                location,
                npc,
                effectiveSearchLimit);
        }
        finally
        {
            pathWork = CompletePathBuild(budgetDomain, startedTimestamp);
        }
        stopwatch?.Stop();
        if (path is null || path.Count == 0)
        {
            failureReason = $"path-failed from={start} target={target}";
            // The stored limit is the larger of this limit and the earlier failure's limit, so
            // after failures at 10,000 and then 20,000 it keeps 20,000. cachedPath is only
            // meaningful when cachedNegativeResult is set, hence the 0 otherwise.
            vanillaPathCache[cacheKey] = new VanillaPathCacheEntry(
                null,
                failureReason,
                Game1.ticks + FailedPathCacheTicks,
                Math.Max(
                    cachedNegativeResult ? cachedPath.MaxFailedSearchLimit : 0,
                    effectiveSearchLimit));
            LogRuntimeEmployeePathSearchIfSlow(npc, location, target, searchLimit, stopwatch, path, failureReason, start);
            return false;
        }

        // Stack.ToArray lists nodes from the top first, and CreatePathStack pushes them back in
        // reverse to rebuild the same order. The caller receives the stack from the search itself,
        // and the cache keeps the array.
        vanillaPathCache[cacheKey] = new VanillaPathCacheEntry(
            path.ToArray(),
            "",
            Game1.ticks + SuccessfulPathCacheTicks,
            MaxFailedSearchLimit: 0);
        LogRuntimeEmployeePathSearchIfSlow(npc, location, target, searchLimit, stopwatch, path, "ok", start);
        return true;
    }

    /// <summary>
    /// Refuses when the caller disallows building or when the domain has no capacity at the current
    /// simulation tick; both cases return 'budget-deferred' with the same work record. With no
    /// domain and building allowed, it always admits.
    /// </summary>
    private bool TryAdmitPathBuild(
        SharedSimulationBudgetDomain? budgetDomain,
        bool allowPathBuild,
        out string failureReason,
        out RuntimePathWork pathWork)
    {
        failureReason = "";
        pathWork = default;
        if (!allowPathBuild)
        {
            failureReason = "budget-deferred";
            pathWork = new RuntimePathWork(false, true, 0L, false);
            return false;
        }

        if (budgetDomain is { } domain &&
            !services.SimulationBudget.TryBeginPathBuild(services.WorldSimulationClock.Tick, domain))
        {
            failureReason = "budget-deferred";
            pathWork = new RuntimePathWork(false, true, 0L, false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The returned record carries the elapsed Stopwatch ticks, while the domain is given the start
    /// timestamp for its own accounting.
    /// </summary>
    private RuntimePathWork CompletePathBuild(
        SharedSimulationBudgetDomain? budgetDomain,
        long startedTimestamp)
    {
        long elapsed = Math.Max(0, Stopwatch.GetTimestamp() - startedTimestamp);
        if (budgetDomain is { } domain)
        {
            services.SimulationBudget.RecordPathBuildElapsed(
                services.WorldSimulationClock.Tick,
                domain,
                startedTimestamp);
        }

        return new RuntimePathWork(true, false, elapsed, false);
    }

    /// <summary>
    /// Logs only when a stopwatch was started, which happens for COS_EMP_ NPCs, and it reached 25
    /// ms; the message uses the NPC's tile when no start is given.
    /// </summary>
    private void LogRuntimeEmployeePathSearchIfSlow(
        NPC npc,
        GameLocation location,
        Point target,
        int searchLimit,
        Stopwatch? stopwatch,
        Stack<Point>? path,
        string result,
        Point? start = null)
    {
        if (stopwatch is null || stopwatch.ElapsedMilliseconds < RuntimeEmployeePathSearchSlowWarningMs)
            return;

        services.Monitor.Log(
            $"COS employee path search slow: npc={npc.Name}, loc={location.NameOrUniqueName}, from={start ?? npc.TilePoint}, target={target}, elapsedMs={stopwatch.ElapsedMilliseconds}, pathCount={path?.Count.ToString() ?? "null"}, limit={Math.Max(1, searchLimit)}, result={result}",
            StardewModdingAPI.LogLevel.Warn);
    }

    public bool IsRuntimeNpcTileAvailable(
        GameLocation location,
        Point tile,
        Character character,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool ignoreCustomerReservations = false,
        string? employeeId = null, bool skipEmployeeOccupancyCheck = false)
    {
        // employeeId is another name for exceptEmployeeId; skipEmployeeOccupancyCheck leaves out the reservation and occupancy
        // check, so only walkability counts.
        exceptEmployeeId ??= employeeId;
        // The tile must be walkable and, unless skipEmployeeOccupancyCheck is set, not reserved by
        // anyone except this character's name and the excepted customer and employee.
        return IsNpcPathTileWalkable(location, tile, character)
            && (skipEmployeeOccupancyCheck || !IsRuntimeNpcTileReserved(
                location.NameOrUniqueName,
                tile,
                character.Name,
                exceptCustomerId,
                exceptEmployeeId,
                ignoreCustomerReservations));
    }

    public bool IsRuntimeNpcTileReserved(
        string locationName,
        Point tile,
        string? exceptRuntimeName = null,
        string? exceptCustomerId = null,
        string? exceptEmployeeId = null,
        bool ignoreCustomerReservations = false,
        string? employeeId = null)
    {
        // employeeId is another name for exceptEmployeeId.
        exceptEmployeeId ??= employeeId;
        // Point.Zero is never reserved, and AddReservation never stores it either.
        if (tile == Point.Zero)
            return false;

        // The order matters: EnsureReservationIndex may clear the occupancy set, so this
        // location's live NPCs must be added after it runs.
        EnsureReservationIndex();
        EnsureLocationOccupancyIndexed(locationName);
        if (!reservationsByLocation.TryGetValue(locationName, out Dictionary<Point, List<RuntimeNpcTileReservation>>? locationBuckets) ||
            !locationBuckets.TryGetValue(tile, out List<RuntimeNpcTileReservation>? reservations))
        {
            return false;
        }

        foreach (RuntimeNpcTileReservation reservation in reservations)
        {
            // This flag skips customer reservations and live COS_NPC_ occupancy, which leaves
            // employee reservations and COS_EMP_ occupancy in force.
            if (ignoreCustomerReservations &&
                (!string.IsNullOrWhiteSpace(reservation.CustomerId) ||
                 reservation.RuntimeName.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Ownership is matched by NpcRoutingAlgorithms against the excepted name, customer and
            // employee.
            if (NpcRoutingAlgorithms.IsReservationOwnerExcluded(
                reservation.RuntimeName,
                reservation.CustomerId,
                reservation.EmployeeId,
                exceptRuntimeName,
                exceptCustomerId,
                exceptEmployeeId))
            {
                continue;
            }

            // The first reservation that passes both filters makes the tile reserved.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the reservation index at most once per game tick. Old buckets go back to the pool,
    /// live occupancy is reset so it loads lazily per location, and customer and employee target
    /// tiles are added again from save and employee state.
    /// </summary>
    private void EnsureReservationIndex()
    {
        if (reservationIndexTick == Game1.ticks)
            return;
        reservationIndexTick = Game1.ticks;
        foreach (Dictionary<Point, List<RuntimeNpcTileReservation>> locationBuckets in reservationsByLocation.Values)
        {
            foreach (List<RuntimeNpcTileReservation> bucket in locationBuckets.Values)
            {
                bucket.Clear();
                reservationBucketPool.Push(bucket);
            }

            locationBuckets.Clear();
        }
        occupancyLoadedLocations.Clear();

        // Each customer phase reserves the tile the customer is heading to or waiting at; a shelf
        // customer whose reserved stand differs from the shelf stand holds both tiles.
        foreach (MirrorCustomerState customer in services.Save.Current.MirrorCustomers)
        {
            if (customer.Phase is MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.InspectingShelf)
            {
                AddCustomerReservation(customer, customer.TargetShelfStandTile);
                if (customer.ReservedStandTile != customer.TargetShelfStandTile)
                    AddCustomerReservation(customer, customer.ReservedStandTile);
            }
            if (customer.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout)
                AddCustomerReservation(customer, customer.RegisterQueueTile);
            if (customer.Phase is MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WaitingToOrder)
                AddCustomerReservation(customer, customer.RestaurantOrder.OrderQueueTile);
            if (customer.Phase == MirrorCustomerPhase.WaitingForPickupPosition)
            {
                // A customer waiting for a pickup spot reserves the pickup route tile, or the
                // order queue tile when no pickup tile is set.
                Point pickupStand = customer.RestaurantOrder.PickupRouteTile != Point.Zero
                    ? customer.RestaurantOrder.PickupRouteTile
                    : customer.RestaurantOrder.OrderQueueTile;
                AddCustomerReservation(customer, pickupStand);
            }
            if (customer.Phase is MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForMeal or MirrorCustomerPhase.RestaurantTasting)
                AddCustomerReservation(customer, customer.RestaurantOrder.PickupRouteTile);
        }

        IEnumerable<EmployeeState> activeEmployees = services.Employees.GetActiveEmployeesWithRuntime()
            .Select(pair => pair.Item1);
        foreach (EmployeeState employee in activeEmployees)
        {
            // Employees that have quit or have no target tile hold nothing, and only the listed
            // phases reserve the target tile.
            bool retired = employee.HasQuit || employee.TargetTile == Point.Zero;
            bool relevant = employee.Phase is
                "walking_work" or "cashiering" or "commenting" or "restocking" or "walking_shelf" or "walking_warehouse" or
                "eating" or "sleeping" or "chatting" or "wandering" or "helping_customer" or "returning_home";
            if (retired || !relevant)
                continue;

            var reservation = new RuntimeNpcTileReservation("", "", employee.Id);
            AddReservation(employee.WorkLocationName, employee.TargetTile, reservation);
            // The target tile is reserved in both the work location and the route location when
            // they differ, at the same point.
            if (!employee.RouteLocationName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase))
                AddReservation(employee.RouteLocationName, employee.TargetTile, reservation);
        }

    }

    /// <summary>
    /// Same two-location rule for customers; the reservation carries only the customer id.
    /// </summary>
    private void AddCustomerReservation(MirrorCustomerState customer, Point tile)
    {
        var reservation = new RuntimeNpcTileReservation("", customer.Id, "");
        AddReservation(customer.LocationName, tile, reservation);
        if (!customer.RouteLocationName.Equals(customer.LocationName, StringComparison.OrdinalIgnoreCase))
            AddReservation(customer.RouteLocationName, tile, reservation);
    }

    /// <summary>
    /// Adds the live positions of runtime NPCs in one location the first time that location is
    /// queried in a tick; Add returning false means it was already loaded.
    /// </summary>
    private void EnsureLocationOccupancyIndexed(string locationName)
    {
        if (!occupancyLoadedLocations.Add(locationName))
            return;

        // The current location is matched first and is otherwise looked up by name; an unknown
        // name adds nothing but stays marked as loaded for the tick.
        GameLocation? location = Game1.currentLocation is not null &&
            Game1.currentLocation.NameOrUniqueName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            ? Game1.currentLocation
            : Game1.getLocationFromName(locationName);
        if (location is null)
            return;

        foreach (NPC npc in location.characters)
        {
            if (!IsRuntimeNpcName(npc.Name))
                continue;
            // The reservation carries the NPC's name, so exceptRuntimeName excludes a character
            // from its own occupancy.
            AddReservation(locationName, npc.TilePoint, new RuntimeNpcTileReservation(npc.Name, "", ""));
        }
    }

    /// <summary>
    /// Blank location names and Point.Zero tiles are ignored, and a new bucket comes from the pool
    /// when one is free.
    /// </summary>
    private void AddReservation(string locationName, Point tile, RuntimeNpcTileReservation reservation)
    {
        if (string.IsNullOrWhiteSpace(locationName) || tile == Point.Zero)
            return;
        if (!reservationsByLocation.TryGetValue(locationName, out Dictionary<Point, List<RuntimeNpcTileReservation>>? locationBuckets))
        {
            locationBuckets = new Dictionary<Point, List<RuntimeNpcTileReservation>>();
            reservationsByLocation[locationName] = locationBuckets;
        }
        if (!locationBuckets.TryGetValue(tile, out List<RuntimeNpcTileReservation>? bucket))
        {
            bucket = reservationBucketPool.Count > 0 ? reservationBucketPool.Pop() : new();
            locationBuckets[tile] = bucket;
        }
        bucket.Add(reservation);
    }

    /// <summary>
    /// Checks both prefixes, ignoring case.
    /// </summary>
    public static bool IsRuntimeNpcName(string name)
    {
        return name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds diagnostic text for failure reasons. It tests the inset tile box and the character
    /// box, each with the pathfinding flags and with plain movement flags, and adds map layers,
    /// overlapping objects and furniture, and the store's package and shelf checks.
    /// </summary>
    public string DescribeTileCollision(GameLocation location, Point tile, Character character)
    {
        if (!location.isTileOnMap(tile.ToVector2()))
            return "off-map";

        // Inset by one pixel on each side; with a 64-pixel tile, tile (2, 3) gives x 129, y 193,
        // size 62 by 62.
        Rectangle fullTileBounds = new(tile.X * Game1.tileSize + 1, tile.Y * Game1.tileSize + 1, Game1.tileSize - 2, Game1.tileSize - 2);
        Rectangle characterBounds = GetCharacterBoundsAtTile(character, tile);
        bool collidersOnPath = location.isCollidingPosition(
            fullTileBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character,
            pathfinding: true,
            projectile: false,
            ignoreCharacterRequirement: false,
            skipCollisionEffects: true);
        bool collidersOnMovement = location.isCollidingPosition(
            fullTileBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character);
        bool characterCollidersOnPath = location.isCollidingPosition(
            characterBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character,
            pathfinding: true,
            projectile: false,
            ignoreCharacterRequirement: false,
            skipCollisionEffects: true);
        bool characterCollidersOnMovement = location.isCollidingPosition(
            characterBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character);
        string objectBlockers = string.Join(
            ",",
            location.objects.Pairs
                .Where(pair => pair.Value is not null && pair.Value.GetBoundingBox().Intersects(fullTileBounds))
                .Select(pair => $"{pair.Key.X:0},{pair.Key.Y:0}:{pair.Value.ItemId}"));
        string furnitureBlockers = string.Join(
            ",",
            location.furniture
                .Where(item => item.IntersectsForCollision(fullTileBounds))
                .Select(item => $"{item.TileLocation.X:0},{item.TileLocation.Y:0}:{item.ItemId}"));
        bool packageBlocks = services.Store.CollidesWithDeliveryPackage(location, fullTileBounds);
        bool shelfBlocks = services.Store.CollidesWithPlacedShelf(location, fullTileBounds);
        string backLayer = DescribeMapTile(location, "Back", tile);
        string buildingsLayer = DescribeMapTile(location, "Buildings", tile);
        return $"full(path={collidersOnPath},move={collidersOnMovement},bounds={fullTileBounds});" +
            $"character(path={characterCollidersOnPath},move={characterCollidersOnMovement},bounds={characterBounds});" +
            $"map(back={backLayer},buildings={buildingsLayer});objects=[{objectBlockers}];furniture=[{furnitureBlockers}];cos(package={packageBlocks},shelf={shelfBlocks})";
    }

    /// <summary>
    /// Tests the character's box centred on the tile with the pathfinding collision flags; an empty
    /// box counts as not walkable.
    /// </summary>
    public bool IsCharacterBoundsWalkableAtTile(GameLocation location, Point tile, Character character)
    {
        if (!location.isTileOnMap(tile.ToVector2()))
            return false;

        Rectangle characterBounds = GetCharacterBoundsAtTile(character, tile);
        return characterBounds.Width > 0 && characterBounds.Height > 0 && !location.isCollidingPosition(
            characterBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character,
            pathfinding: true,
            projectile: false,
            ignoreCharacterRequirement: false,
            skipCollisionEffects: true);
    }

    /// <summary>
    /// Keeps the current box size but centres the box on the tile. For example, a 32 by 16 box at
    /// tile (10, 5) with 64-pixel tiles is placed at x 656, y 344. A zero-size box gives
    /// Rectangle.Empty.
    /// </summary>
    private static Rectangle GetCharacterBoundsAtTile(Character character, Point tile)
    {
        Rectangle current = character.GetBoundingBox();
        if (current.Width <= 0 || current.Height <= 0)
            return Rectangle.Empty;

        int centerX = tile.X * Game1.tileSize + Game1.tileSize / 2;
        int centerY = tile.Y * Game1.tileSize + Game1.tileSize / 2;
        return new Rectangle(
            centerX - current.Width / 2,
            centerY - current.Height / 2,
            current.Width,
            current.Height);
    }

    /// <summary>
    /// Returns 'missing' when there is no layer or the tile is out of range, and 'empty' when there
    /// is no tile. Otherwise it returns the tile index and the property names from both property
    /// sets, merged, de-duplicated and sorted ignoring case.
    /// </summary>
    private static string DescribeMapTile(GameLocation location, string layerName, Point tile)
    {
        Layer? layer = location.map?.GetLayer(layerName);
        if (layer is null || tile.X < 0 || tile.Y < 0 || tile.X >= layer.LayerWidth || tile.Y >= layer.LayerHeight)
            return "missing";
        xTile.Tiles.Tile? mapTile = layer.Tiles[tile.X, tile.Y];
        if (mapTile is null)
            return "empty";
        var propertyNames = mapTile.TileIndexProperties.Keys
            .Concat(mapTile.Properties.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        return $"index={mapTile.TileIndex},props={string.Join("|", propertyNames)}";
    }

    /// <summary>
    /// Every walkability decision in this class goes through the store service.
    /// </summary>
    private bool IsNpcPathTileWalkable(GameLocation location, Point tile, Character character)
    {
        return services.Store.IsNpcPathTileWalkable(location, tile, character);
    }

    /// <summary>
    /// Input is top first, as Stack.ToArray produces it. Pushing from the end back makes element 0
    /// the top again, so [A, B, C] pops as A, B, C.
    /// </summary>
    private static Stack<Point> CreatePathStack(IReadOnlyList<Point> nodesFromTop)
    {
        Stack<Point> copy = new(nodesFromTop.Count);
        for (int index = nodesFromTop.Count - 1; index >= 0; index--)
            copy.Push(nodesFromTop[index]);
        return copy;
    }

    /// <summary>
    /// Customers share one profile and employees another within each runtime type, so caches are
    /// shared among them, while any other NPC gets a profile of its own name. For example, a plain
    /// NPC named COS_NPC_7 gives 'StardewValley.NPC:customer'.
    /// </summary>
    private static string GetStaticCollisionProfile(NPC npc)
    {
        string body = npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
            ? "customer"
            : npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase)
                ? "employee"
                : npc.Name;
        return (npc.GetType().FullName ?? npc.GetType().Name) + ":" + body;
    }

    /// <summary>
    /// 32-bit FNV-1a over upper-cased characters, so the letter case of a name does not change its
    /// slot.
    /// </summary>
    private static int GetStableRouteValidationSlot(string name)
    {
        uint hash = 2166136261;
        foreach (char character in name)
        {
            char normalized = char.ToUpperInvariant(character);
            hash ^= normalized;
            hash *= 16777619;
        }
        // The remainder maps any hash to a slot from 0 to 7.
        return (int)(hash % ActiveRouteValidationCadenceTicks);
    }

    /// <summary>
    /// True when the position is within one pixel of the tile's top-left corner on both axes.
    /// </summary>
    private static bool IsPixelAlignedToCurrentTile(NPC npc)
    {
        Vector2 tileOrigin = npc.TilePoint.ToVector2() * Game1.tileSize;
        return Math.Abs(npc.Position.X - tileOrigin.X) <= 1f
            && Math.Abs(npc.Position.Y - tileOrigin.Y) <= 1f;
    }

    private static void AddInt(ref ulong hash, int value)
    {
        // Ints are widened to long with sign extension, so -1 hashes as eight bytes of 255.
        AddLong(ref hash, value);
    }

    private static void AddLong(ref ulong hash, long value)
    {
        // Folds in the 8 bytes, lowest byte first.
        for (int shift = 0; shift < 64; shift += 8)
        {
            hash ^= (byte)(value >> shift);
            hash *= 1099511628211UL;
        }
    }

    private static void AddString(ref ulong hash, string? value)
    {
        // Characters are upper-cased so names that differ only in case hash alike, matching the
        // case-insensitive dictionaries.
        foreach (char character in value ?? "")
        {
            hash ^= char.ToUpperInvariant(character);
            hash *= 1099511628211UL;
        }
        // The trailing 255 separates fields, so 'ab' followed by 'c' hashes differently from 'a'
        // followed by 'bc'.
        hash ^= 255UL;
        hash *= 1099511628211UL;
    }

    /// <summary>
    /// Each producer fills exactly one of the three fields: live NPC name, customer id or employee
    /// id.
    /// </summary>
    private readonly record struct RuntimeNpcTileReservation(string RuntimeName, string CustomerId, string EmployeeId);
    /// <summary>
    /// The values a fingerprint was computed against; Map is compared by reference.
    /// </summary>
    private readonly record struct TopologyFingerprintCacheEntry(
        object Map,
        int Width,
        int Height,
        int WarpCount,
        int DoorCount,
        int BuildingCount,
        long Epoch,
        long LocationRevision,
        int NextValidationTick,
        ulong Fingerprint);
    private readonly record struct VanillaPathCacheKey(
        string LocationName,
        ulong TopologyFingerprint,
        string CollisionProfile,
        Point Start,
        Point Target);
    /// <summary>
    /// A null PathNodes marks a cached failure, and MaxFailedSearchLimit is the largest limit that
    /// failed, 0 for successes.
    /// </summary>
    private readonly record struct VanillaPathCacheEntry(
        Point[]? PathNodes,
        string FailureReason,
        int ExpiresAtTick,
        int MaxFailedSearchLimit);
    /// <summary>
    /// Breadth-first flood fill over one location's tiles from a seed tile, which can be resumed
    /// across calls through its queue.
    /// </summary>
    private sealed class StaticReachabilityIndex
    {
        /// <summary>
        /// One byte per tile, in row-major order. Zero means not yet marked, and MarkReachable and
        /// MarkBlocked only change zero bytes, so a tile's first classification is final.
        /// </summary>
        private readonly byte[] tileStates;
        private readonly Queue<Point> queue = new();

        public StaticReachabilityIndex(
            GameLocation location,
            object map,
            int width,
            int height,
            ulong topologyFingerprint,
            Point start)
        {
            Location = location;
            Map = map;
            Width = width;
            Height = height;
            TopologyFingerprint = topologyFingerprint;
            // A negative product gives an empty array, in which every tile is out of range.
            tileStates = new byte[Math.Max(0, width * height)];
            // The seed is marked and queued, so start is always Reachable in a new index.
            MarkReachable(start);
        }

        public GameLocation Location { get; }
        public object Map { get; }
        public int Width { get; }
        public int Height { get; }
        public ulong TopologyFingerprint { get; }
        public bool Complete { get; set; }
        public int QueueCount => queue.Count;

        public StaticReachabilityTileState GetState(Point tile)
        {
            // Tiles outside the grid read as Blocked. For example, with Width 50, tile (3, 2) is
            // byte 103.
            if (tile.X < 0 || tile.Y < 0 || tile.X >= Width || tile.Y >= Height)
                return StaticReachabilityTileState.Blocked;
            return (StaticReachabilityTileState)tileStates[tile.Y * Width + tile.X];
        }

        public void MarkReachable(Point tile)
        {
            int index = tile.Y * Width + tile.X;
            // Out-of-range or already marked tiles are neither changed nor queued, so marking
            // never queues a tile twice.
            if (index < 0 || index >= tileStates.Length || tileStates[index] != 0)
                return;
            tileStates[index] = (byte)StaticReachabilityTileState.Reachable;
            queue.Enqueue(tile);
        }

        public void MarkBlocked(Point tile)
        {
            int index = tile.Y * Width + tile.X;
            if (index >= 0 && index < tileStates.Length && tileStates[index] == 0)
                tileStates[index] = (byte)StaticReachabilityTileState.Blocked;
        }

        public bool TryDequeue(out Point tile)
        {
            return queue.TryDequeue(out tile);
        }

        public void Requeue(Point tile)
        {
            // Puts back a tile that was dequeued but not fully expanded; its state is not touched.
            queue.Enqueue(tile);
        }
    }
    /// <summary>
    /// Per-NPC bookkeeping for registration and removal: the last location audited and the tick of
    /// the last world-wide removal, -1 when none.
    /// </summary>
    private sealed class RuntimeNpcRegistrationState
    {
        public GameLocation? LastAuditedLocation { get; set; }
        public int GloballyRemovedTick { get; set; } = -1;
    }
    /// <summary>
    /// Left, right, down, up in tile coordinates; this order sets the order in which the flood fill
    /// visits neighbours.
    /// </summary>
    private static readonly Point[] CardinalDirections =
    [
        new(-1, 0),
        new(1, 0),
        new(0, 1),
        new(0, -1),
    ];
}
