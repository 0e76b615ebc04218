/*
 * Picks tiles, facings and outside anchors for shop employees as they move between a store
 * interior and the outdoor world, and queues background route "prewarm" jobs for their commutes.
 * Indoor tile searches scan rings or the whole map, and accept a tile only if it has floor, is not
 * a boundary tile and passes the pathing checks. Point.Zero doubles as "none found" in every
 * lookup here. Prewarm jobs go into employeeCommutePrewarmQueue under string keys that include the
 * location's route topology fingerprint. A temporary bypass table lets a caller use a freshly
 * resolved door approach directly instead of waiting for the queued job.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    private bool ShouldThrottleIndoorAmbientRoutine(GameLocation? location)
    {
        // Outdoor, missing or layerless maps are never throttled; the map size read below also
        // depends on layer 0 existing.
        if (location is null || location.IsOutdoors || location.map?.Layers is null || location.map.Layers.Count == 0)
        {
            return false;
        }

        // Counts only runtime employees whose current location is this same instance.
        int employeesInThisIndoorLocation = this.runtimeEmployees.Values.Count(npc => npc.currentLocation == location);
        if (employeesInThisIndoorLocation < CrowdedIndoorEmployeeThreshold)
        {
            return false;
        }

        // Width times height of the first layer stands in for room size.
        int estimatedTileCount = location.map.Layers[0].LayerWidth * location.map.Layers[0].LayerHeight;
        // A small room with enough employees is throttled, and any room with six or more is
        // throttled whatever its size.
        return estimatedTileCount <= CrowdedIndoorAreaTiles || employeesInThisIndoorLocation >= 6;
    }

    /// <summary>
    /// Outdoors defers to the generic search. Indoors it returns the closest acceptable tile by
    /// straight-line distance, skipping excludedTile when one is given.
    /// </summary>
    private Point FindNearbySafeIndoorWalkable(GameLocation location, Point origin, Character npc, Point excludedTile = default)
    {
        if (location.IsOutdoors)
        {
            return this.FindNearbyWalkable(location, origin, npc);
        }

        Point best = Point.Zero;
        double bestDistance = double.MaxValue;
        // Expanding square rings out to radius 8; radius 0 tests the origin itself.
        for (int radius = 0; radius <= 8; radius++)
        {
            for (int x = origin.X - radius; x <= origin.X + radius; x++)
            {
                for (int y = origin.Y - radius; y <= origin.Y + radius; y++)
                {
                    // Skips cells inside the square so each radius visits only its outer ring, and
                    // no tile is tested twice.
                    if (radius > 0 && x != origin.X - radius && x != origin.X + radius && y != origin.Y - radius && y != origin.Y + radius)
                    {
                        continue;
                    }

                    Point candidate = new(x, y);
                    if (excludedTile != Point.Zero && candidate == excludedTile)
                    {
                        continue;
                    }
                    // The map check sits after the boundary check, because ring tiles near an edge
                    // can fall off the map.
                    if (IsIndoorBoundaryTile(location, candidate) ||
                        !location.isTileOnMap(candidate.ToVector2()) ||
                        !HasIndoorFloorTile(location, candidate) ||
                        !IsIndoorEmployeeTileAvailable(null, npc, location, candidate))
                    {
                        continue;
                    }

                    // Squared distance ranks candidates the same as true distance and needs no
                    // square root.
                    double distance = Vector2.DistanceSquared(origin.ToVector2(), candidate.ToVector2());
                    if (distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            }

            // Stops at the first ring with any match and returns the closest tile found so far,
            // without searching farther rings.
            if (best != Point.Zero)
            {
                return best;
            }
        }

        // Full-map fallback when nothing lies within radius 8. The loops stay inside the layer
        // bounds, so no on-map check is needed.
        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                Point candidate = new(x, y);
                if (excludedTile != Point.Zero && candidate == excludedTile)
                {
                    continue;
                }
                if (IsIndoorBoundaryTile(location, candidate) ||
                    !HasIndoorFloorTile(location, candidate) ||
                    !IsIndoorEmployeeTileAvailable(null, npc, location, candidate))
                {
                    continue;
                }

                double distance = Vector2.DistanceSquared(origin.ToVector2(), candidate.ToVector2());
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Ends a move by stopping all motion, setting the facing, and recording where and on which
    /// simulation tick the route last settled.
    /// </summary>
    private void CompleteEmployeeMove(EmployeeState employee, NPC npc, Point target, int facing)
    {
        this.ClearEmployeeMovementController(npc);
        this.ForceEmployeeFacing(npc, facing);
        employee.RouteTile = target;
        // Keeps the previously recorded location name when the NPC currently has no location.
        employee.RouteLocationName = npc.currentLocation?.NameOrUniqueName ?? employee.RouteLocationName;
        employee.RouteUpdatedTick = this.services.WorldSimulationClock.Tick;
    }

    /// <summary>
    /// Drops both the normal and the temporary path controller and zeroes velocity before Halt, so
    /// nothing resumes moving the NPC on its next update.
    /// </summary>
    private void ClearEmployeeMovementController(NPC npc)
    {
        npc.controller = null;
        npc.temporaryController = null;
        npc.forceUpdateTimer = 0;
        npc.willDestroyObjectsUnderfoot = false;
        npc.xVelocity = 0f;
        npc.yVelocity = 0f;
        npc.Halt();
    }

    /// <summary>
    /// Sets facing in three places (property, net field and sprite frame) so the logic and the
    /// drawn frame agree.
    /// </summary>
    private void ForceEmployeeFacing(NPC npc, int facing)
    {
        npc.FacingDirection = facing;
        npc.facingDirection.Value = facing;
        npc.Sprite?.faceDirection(facing);
    }

    /// <summary>
    /// Returns a direction code of 0 up, 1 right, 2 down or 3 left. For example, from (5,5) to
    /// (8,6) gives dx=3, dy=1, so it faces right (1). A tie such as dx=2, dy=-2 falls to the
    /// vertical branch and faces up (0). A zero target or the same tile yields fallback.
    /// </summary>
    private int GetFacingToward(Point from, Point target, int fallback = 2)
    {
        if (target == Point.Zero || from == target)
        {
            return fallback;
        }

        int dx = target.X - from.X;
        int dy = target.Y - from.Y;
        if (Math.Abs(dx) > Math.Abs(dy))
        {
            return dx > 0 ? 1 : 3;
        }
        if (dy != 0)
        {
            return dy > 0 ? 2 : 0;
        }

        return fallback;
    }

    private int GetEmployeeRouteTransitionFacing(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point from,
        string destinationName)
    {
        // Stays Point.Zero when no transition tile is known, which makes GetFacingToward return
        // the default down (2).
        Point transitionTile = Point.Zero;
        if (location.NameOrUniqueName.Equals(destinationName, StringComparison.OrdinalIgnoreCase))
        {
            // Already at the destination: face the commute source when heading home, the interior
            // door when inside the work location, and otherwise the store's exterior door.
            transitionTile = employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)
                ? employee.CommuteSourceTile
                : location.NameOrUniqueName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase)
                    ? employee.StoreInteriorDoorTile
                    : employee.StoreExteriorDoorTile;
        }
        else if (Game1.getLocationFromName(destinationName) is GameLocation destination &&
            this.FindNextEmployeeRouteStep(location, destination, npc, null) is { } step)
        {
            // Elsewhere, face toward the approach tile of the next route step to the destination.
            transitionTile = step.ApproachTile;
        }

        return this.GetFacingToward(from, transitionTile, 2);
    }

    private void EnsureCharacterRegistered(NPC npc, GameLocation location)
    {
        // Registration goes through RuntimeRoutes under the name RegisterUnique.
        this.services.RuntimeRoutes.RegisterUnique(npc, location);
    }

    private Point GetStoreExteriorDoorTile(GameLocation store)
    {
        // Uses only the door tile from the anchor search; Point.Zero when no outdoor location
        // warps to the store.
        return this.TryGetStoreRouteAnchor(store, out _, out Point exteriorDoor)
            ? exteriorDoor
            : Point.Zero;
    }

    private GameLocation? GetStoreExteriorLocation(EmployeeState employee, GameLocation store)
    {
        // A cached exterior name wins as long as it still resolves to a location. In that case the
        // cached door tile is left unchanged.
        if (!string.IsNullOrWhiteSpace(employee.StoreExteriorLocationName) &&
            Game1.getLocationFromName(employee.StoreExteriorLocationName) is GameLocation cached)
        {
            return cached;
        }

        if (!this.TryGetStoreRouteAnchor(store, out GameLocation? exteriorLocation, out Point exteriorDoor) ||
            exteriorLocation is null)
        {
            return null;
        }

        // Caches both the location name and the door tile on the employee, so later calls skip the
        // location scan.
        employee.StoreExteriorLocationName = exteriorLocation.NameOrUniqueName;
        employee.StoreExteriorDoorTile = exteriorDoor;
        return exteriorLocation;
    }

    private bool TryGetStoreRouteAnchor(GameLocation store, out GameLocation? exteriorLocation, out Point exteriorDoor)
    {
        // The farm is tried first. Distinct removes its second appearance from Game1.locations,
        // and only outdoor locations are searched.
        IEnumerable<GameLocation> candidateLocations = new GameLocation[] { Game1.getFarm() }
            .Concat(Game1.locations)
            .Where(location => location.IsOutdoors)
            .Distinct();

        foreach (GameLocation candidate in candidateLocations)
        {
            // A Point.Zero result means this candidate has no warp into the store.
            Point warp = candidate.getWarpPointTo(store.NameOrUniqueName, null);
            if (warp != Point.Zero)
            {
                // The first outdoor location with a warp into the store becomes the anchor.
                exteriorLocation = candidate;
                exteriorDoor = warp;
                return true;
            }
        }

        exteriorLocation = null;
        exteriorDoor = Point.Zero;
        return false;
    }

    private Point GetInteriorDoorTile(GameLocation store)
    {
        // Prefers an entry tile next to the first player warp. Without a warp, it falls back to a
        // walkable tile near the spot just below the first saved shelf in this store.
        Warp? warp = store.GetFirstPlayerWarp();
        if (warp is not null)
        {
            return this.GetInteriorEntryTile(store, new Point(warp.X, warp.Y), Game1.player);
        }

        ShelfState? shelf = this.services.Save.Current.Shelves.FirstOrDefault(shelf =>
            shelf.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase));
        return shelf is not null
            ? this.FindNearbySafeIndoorWalkable(store, new Point(shelf.TileX, shelf.TileY + 1), Game1.player)
            : Point.Zero;
    }

    private Point GetInteriorEntryTile(GameLocation store, Point warpTile, Character character)
    {
        // The four orthogonal neighbours are tried in order: up, down, left, right. The first safe
        // one wins.
        Point[] directEntryCandidates =
        [
            new Point(warpTile.X, warpTile.Y - 1),
            new Point(warpTile.X, warpTile.Y + 1),
            new Point(warpTile.X - 1, warpTile.Y),
            new Point(warpTile.X + 1, warpTile.Y)
        ];
        foreach (Point candidate in directEntryCandidates)
        {
            if (this.IsSafeIndoorEntryTile(store, candidate, character))
            {
                return candidate;
            }
        }

        // Then rings from radius 2 to 8, returning the first safe tile in scan order rather than
        // the closest one. The diagonal neighbours at radius 1 are never tried.
        for (int radius = 2; radius <= 8; radius++)
        {
            for (int x = warpTile.X - radius; x <= warpTile.X + radius; x++)
            {
                for (int y = warpTile.Y - radius; y <= warpTile.Y + radius; y++)
                {
                    if (x != warpTile.X - radius && x != warpTile.X + radius &&
                        y != warpTile.Y - radius && y != warpTile.Y + radius)
                    {
                        continue;
                    }

                    Point candidate = new(x, y);
                    if (this.IsSafeIndoorEntryTile(store, candidate, character))
                    {
                        return candidate;
                    }
                }
            }
        }

        return Point.Zero;
    }

    private bool IsSafeIndoorEntryTile(GameLocation store, Point tile, Character character)
    {
        // Rejects outdoor maps, player warp tiles, boundary tiles and tiles without floor before
        // the more costly walkability checks.
        if (store.IsOutdoors ||
            this.IsPlayerWarpTile(store, tile) ||
            this.IsIndoorBoundaryTile(store, tile) ||
            !this.HasIndoorFloorTile(store, tile))
        {
            return false;
        }

        // A tile must pass both the store's NPC pathing check and the physical movement check.
        if (!this.services.Store.IsNpcPathTileWalkable(store, tile, character) ||
            !this.IsIndoorPhysicalMoveTileWalkable(store, tile, character))
        {
            return false;
        }

        // Require some local floor continuity so employees do not spawn on an
        // isolated warp/door tile after an upgrade layout changes.
        Point[] directions =
        [
            new Point(0, -1),
            new Point(1, 0),
            new Point(0, 1),
            new Point(-1, 0)
        ];
        return directions.Any(direction =>
        {
            // A neighbour counts only if it passes the same floor and walkability checks as the
            // tile itself.
            Point neighbor = new(tile.X + direction.X, tile.Y + direction.Y);
            return store.isTileOnMap(neighbor.ToVector2()) &&
                this.HasIndoorFloorTile(store, neighbor) &&
                this.services.Store.IsNpcPathTileWalkable(store, neighbor, character) &&
                this.IsIndoorPhysicalMoveTileWalkable(store, neighbor, character);
        });
    }

    private bool IsPlayerWarpTile(GameLocation store, Point tile)
    {
        // NPC-only warps are ignored, so their tiles do not count as player warp tiles.
        return store.warps.Any(warp => !warp.npcOnly.Value && warp.X == tile.X && warp.Y == tile.Y);
    }

    /// <summary>
    /// Finds a farm tile from which an employee leaves toward another outdoor location, preferring
    /// the exit closest to preferredTarget.
    /// </summary>
    private Point GetFarmEntryTile(Point preferredTarget)
    {
        var farm = Game1.getFarm();
        var candidates = new List<(Point Tile, int Back)>();
        foreach (Warp warp in farm.warps)
        {
            GameLocation? target = Game1.getLocationFromName(warp.TargetName);
            // Only warps to a different outdoor location count; each adds its resolved approach
            // tile with no penalty.
            if (target is not null && target.IsOutdoors && target != farm)
            {
                Point approach = this.ResolveEmployeeRouteApproachTile(
                    farm,
                    new Point(warp.X, warp.Y),
                    Game1.player);
                if (approach != Point.Zero)
                {
                    candidates.Add((approach, 0));
                }
            }
        }

        foreach (KeyValuePair<Point, string> door in farm.doors.Pairs)
        {
            // Doors are resolved through their warp when one exists, otherwise through the door's
            // stored name. Outdoor door exits carry a penalty of 10.
            Warp? doorWarp = farm.getWarpFromDoor(door.Key, Game1.player);
            string destinationName = doorWarp?.TargetName ?? door.Value;
            GameLocation? target = Game1.getLocationFromName(destinationName);
            if (target is not null && target.IsOutdoors && target != farm)
            {
                Point approach = this.ResolveEmployeeRouteApproachTile(farm, door.Key, Game1.player);
                if (approach != Point.Zero)
                {
                    candidates.Add((approach, 10));
                }
            }
        }

        // DistinctBy keeps the first entry for a tile, so a warp approach beats a door approach on
        // the same tile. The score is penalty plus distance: a warp approach 25 away scores 25,
        // while a door approach 12 away scores 22 and wins. With no preferred target only the
        // penalty counts. The first walkable tile in that order is chosen.
        var nearest = candidates
            .DistinctBy(candidate => candidate.Tile)
            .OrderBy(candidate => candidate.Back + (preferredTarget == Point.Zero ? 0 : Distance(candidate.Tile, preferredTarget)))
            .Select(candidate => candidate.Tile)
            .FirstOrDefault(candidate => this.services.Store.IsNpcPathTileWalkable(farm, candidate, Game1.player));
        if (nearest != Point.Zero)
        {
            return nearest;
        }

        // Hard-coded farm tiles, tried in this order when no exit yields a walkable approach.
        Point[] fallbackCandidates =
        [
            new Point(78, 15),
            new Point(77, 15),
            new Point(76, 15),
            new Point(75, 15),
            new Point(64, 15),
            new Point(63, 15)
        ];
        foreach (Point candidateTile in fallbackCandidates)
        {
            if (this.services.Store.IsNpcPathTileWalkable(farm, candidateTile, Game1.player))
            {
                return candidateTile;
            }
        }

        return Point.Zero;
    }

    private Point FindNearbyWalkable(GameLocation location, Point target, Character character, string? exceptEmployeeId = null)
    {
        // Delegates first to the shared route search within radius 6, passing exceptEmployeeId
        // through.
        Point walkable = this.services.RuntimeRoutes.FindNearbyWalkable(location, target, character, 6, exceptEmployeeId);
        // Indoors, a result without floor is discarded so the local searches below take over.
        if (walkable != Point.Zero && !location.IsOutdoors && !this.HasIndoorFloorTile(location, walkable))
        {
            walkable = Point.Zero;
        }

        if (walkable == Point.Zero && !location.IsOutdoors)
        {
            // Local indoor search: the full square at each radius from 0 to 6, returning the first
            // floor tile that passes NPC pathing in scan order. Inner tiles are tested again at
            // every larger radius.
            for (int radius = 0; radius <= 6; radius++)
            {
                for (int x = target.X - radius; x <= target.X + radius; x++)
                {
                    for (int y = target.Y - radius; y <= target.Y + radius; y++)
                    {
                        Point candidate = new(x, y);
                        if (this.HasIndoorFloorTile(location, candidate) &&
                            this.services.Store.IsNpcPathTileWalkable(location, candidate, character))
                        {
                            return candidate;
                        }
                    }
                }
            }

            // Last resort: the whole map, keeping the tile with the smallest Distance to the
            // target.
            int width = location.map.Layers[0].LayerWidth;
            int height = location.map.Layers[0].LayerHeight;
            Point best = Point.Zero;
            int bestDistance = int.MaxValue;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    Point candidate = new(x, y);
                    if (!this.HasIndoorFloorTile(location, candidate) ||
                        !this.services.Store.IsNpcPathTileWalkable(location, candidate, character))
                    {
                        continue;
                    }

                    int distance = Distance(candidate, target);
                    if (distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            }

            if (best != Point.Zero)
            {
                return best;
            }
        }

        // Outdoors, or when every indoor search fails, this is the delegate's result, which may be
        // Point.Zero.
        return walkable;
    }

    private void EnqueueEmployeeCommuteRoutePrewarm(
        EmployeeState employee,
        GameLocation location,
        Point startTile,
        GameLocation destination,
        string phase,
        string reason)
    {
        // Only protected outdoor route phases with a known start tile are prewarmed.
        if (!this.IsProtectedEmployeeOutdoorRoutePhase(phase) || startTile == Point.Zero)
        {
            return;
        }

        // Destination name and topology go into the key, while exit and target are fixed at
        // Point.Zero for this kind.
        string key = this.GetEmployeeCommutePrewarmKey(
            employee,
            EmployeeCommutePrewarmKind.RouteStep,
            location,
            startTile,
            destination.NameOrUniqueName,
            Point.Zero,
            Point.Zero,
            phase);
        // Skips work already finished (ready) or already waiting in the queue for this exact key.
        if (this.readyEmployeeCommutePrewarms.Contains(key) || this.employeeCommutePrewarmQueue.ContainsKey(key))
        {
            return;
        }

        this.employeeCommutePrewarmQueue[key] = new(
            Key: key,
            EmployeeId: employee.Id,
            Kind: EmployeeCommutePrewarmKind.RouteStep,
            Phase: phase,
            LocationName: location.NameOrUniqueName,
            DestinationLocationName: destination.NameOrUniqueName,
            StartTile: startTile,
            ExitTile: Point.Zero,
            TargetTile: Point.Zero,
            ReplacementEpoch: this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location),
            QueuedTick: this.services.WorldSimulationClock.Tick,
            ExpiresTick: this.services.WorldSimulationClock.Tick,
            Reason: reason);
        this.services.Monitor.Log(
            $"COS employee commute prewarm queued: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={phase}, kind=route-step, loc={location.NameOrUniqueName}@{startTile}, destination={destination.NameOrUniqueName}, reason={reason}",
            LogLevel.Trace);
    }

    private void EnqueueEmployeeCommuteDoorPrewarm(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point exitTile,
        Point defaultApproachTile)
    {
        // Needs a protected phase plus both an exit tile and an approach tile; otherwise nothing
        // is queued.
        if (!this.IsProtectedEmployeeOutdoorRoutePhase(employee.Phase) ||
            exitTile == Point.Zero ||
            defaultApproachTile == Point.Zero)
        {
            return;
        }

        // Keyed from the NPC's current tile with an empty destination, so the same door from a
        // different start tile is a separate job.
        string key = this.GetEmployeeCommutePrewarmKey(
            employee,
            EmployeeCommutePrewarmKind.DoorApproach,
            location,
            npc.TilePoint,
            string.Empty,
            exitTile,
            defaultApproachTile,
            employee.Phase);
        // Unlike route steps, only the queue is checked for duplicates here.
        if (this.employeeCommutePrewarmQueue.ContainsKey(key))
        {
            return;
        }

        this.employeeCommutePrewarmQueue[key] = new(
            Key: key,
            EmployeeId: employee.Id,
            Kind: EmployeeCommutePrewarmKind.DoorApproach,
            Phase: employee.Phase,
            LocationName: location.NameOrUniqueName,
            DestinationLocationName: string.Empty,
            StartTile: npc.TilePoint,
            ExitTile: exitTile,
            TargetTile: defaultApproachTile,
            ReplacementEpoch: this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location),
            QueuedTick: this.services.WorldSimulationClock.Tick,
            ExpiresTick: this.services.WorldSimulationClock.Tick,
            Reason: "store-door-approach");
        this.services.Monitor.Log(
            $"COS employee commute prewarm queued: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={employee.Phase}, kind=door-approach, loc={location.NameOrUniqueName}@{npc.TilePoint}, exit={exitTile}, approach={defaultApproachTile}",
            LogLevel.Trace);
    }

    /// <summary>
    /// Has no phase guard. It returns the key whether or not a job was queued, so callers can track
    /// the same key across calls.
    /// </summary>
    private string EnqueueEmployeeCommuteDirectTargetPrewarm(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        string phase,
        string reason)
    {
        string key = this.GetEmployeeCommutePrewarmKey(
            employee,
            EmployeeCommutePrewarmKind.DirectTarget,
            location,
            npc.TilePoint,
            string.Empty,
            Point.Zero,
            target,
            phase);
        // Nothing is queued while the key is bypassed, or when it is already waiting.
        if (!this.IsEmployeeCommutePrewarmBypassed(key) && !this.employeeCommutePrewarmQueue.ContainsKey(key))
        {
            this.employeeCommutePrewarmQueue[key] = new(
                Key: key,
                EmployeeId: employee.Id,
                Kind: EmployeeCommutePrewarmKind.DirectTarget,
                Phase: phase,
                LocationName: location.NameOrUniqueName,
                DestinationLocationName: string.Empty,
                StartTile: npc.TilePoint,
                ExitTile: Point.Zero,
                TargetTile: target,
                ReplacementEpoch: this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location),
                QueuedTick: this.services.WorldSimulationClock.Tick,
                ExpiresTick: this.services.WorldSimulationClock.Tick,
                Reason: reason);
            this.services.Monitor.Log(
                $"COS employee commute prewarm queued: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={phase}, kind=direct-target, loc={location.NameOrUniqueName}@{npc.TilePoint}, target={target}, reason={reason}",
                LogLevel.Trace);
        }

        return key;
    }

    private string GetEmployeeCommutePrewarmKey(
        EmployeeState employee,
        EmployeeCommutePrewarmKind kind,
        GameLocation location,
        Point startTile,
        string destinationLocationName,
        Point exitTile,
        Point targetTile,
        string phase)
    {
        // Any change to the location's route topology fingerprint changes every key built for it,
        // so entries keyed under an earlier topology no longer match.
        ulong topologyFingerprint = this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        // For example:
        // "id:p:DirectTarget:Shop->:topology=00000000000000FF:start=3,4:exit=0,0:target=7,8". The
        // fingerprint is padded to 16 hex digits.
        return $"{employee.Id}:{phase}:{kind}:{location.NameOrUniqueName}->{destinationLocationName}:topology={topologyFingerprint:X16}:start={startTile.X},{startTile.Y}:exit={exitTile.X},{exitTile.Y}:target={targetTile.X},{targetTile.Y}";
    }

    /// <summary>
    /// The bypass lasts until its retry tick and is then cleared. With retryAtTick 120: at tick 100
    /// this returns true, and at tick 120 the entry is removed and it returns false.
    /// </summary>
    private bool IsEmployeeCommutePrewarmBypassed(string key)
    {
        if (!this.employeeCommutePrewarmBypassRetryTicks.TryGetValue(key, out int retryAtTick))
        {
            return false;
        }

        int now = this.services.WorldSimulationClock.Tick;
        if (now < retryAtTick)
        {
            return true;
        }

        this.employeeCommutePrewarmBypassRetryTicks.Remove(key);
        return false;
    }

    private bool TryGetPreparedEmployeeDoorApproach(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point exitTile,
        out Point approach)
    {
        approach = Point.Zero;
        ulong topologyFingerprint = this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        // A prepared approach is reused only when employee id, location name (case-insensitive),
        // exit tile and current topology fingerprint all match.
        if (this.preparedEmployeeDoorApproaches.TryGetValue(employee.Id, out var prepared) &&
            prepared.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
            prepared.ExitTile == exitTile &&
            prepared.TopologyFingerprint == topologyFingerprint)
        {
            approach = prepared.ApproachTile;
            return true;
        }

        // Otherwise the approach is resolved now; a zero result means there is no usable approach.
        Point resolvedApproach = this.ResolveEmployeeRouteApproachTile(location, exitTile, npc);
        if (resolvedApproach == Point.Zero)
        {
            return false;
        }

        // Built with the same arguments the door enqueue uses, so the bypass check and the queue
        // share one key.
        string key = this.GetEmployeeCommutePrewarmKey(
            employee,
            EmployeeCommutePrewarmKind.DoorApproach,
            location,
            npc.TilePoint,
            string.Empty,
            exitTile,
            resolvedApproach,
            employee.Phase);
        // While bypassed, the freshly resolved tile is used at once instead of waiting for a
        // prewarm.
        if (this.IsEmployeeCommutePrewarmBypassed(key))
        {
            approach = resolvedApproach;
            return true;
        }

        // Queues the job and reports no approach yet, so the caller has to try again later. It
        // also returns false when the phase is not protected and nothing gets queued.
        this.EnqueueEmployeeCommuteDoorPrewarm(employee, npc, location, exitTile, resolvedApproach);
        return false;
    }
}
