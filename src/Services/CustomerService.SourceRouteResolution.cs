/*
 * Picks the map and tile where a customer starts walking toward a store, starting from the real
 * NPC's current location. ResolveCustomerRouteSource tries stages in a fixed order. Indoor sources
 * first search warp and door chains for an outdoor map. Next comes a tile near the NPC that can
 * path to the next route step. Indoors only, it then tries a tile near the room exit, then a tile
 * just outside a direct exterior exit. A probe NPC is moved onto candidate tiles before each
 * route-step lookup, and a successful check saves its path through StorePreparedRoutePath.
 * Point.Zero means "no tile", and whenever activeSourceRouteProbeCursor reports SliceDeferred,
 * every stage stops at once instead of falling through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Returns a label for how far the NPC's map is from the player's map. The same map gives
        /// distance 0 ("visible"), a map adjacent by AreRouteMapsAdjacent gives 1 ("prewarm"), and
        /// anything else gives "virtual 2+".
        /// </summary>
        private string GetSourceRouteLod(NPC realNpc)
        {
            GameLocation location = realNpc.currentLocation;
            GameLocation playerLocation = Game1.currentLocation;
            // If either location is unknown, the NPC is treated as far away rather than visible.
            if (location is null || playerLocation is null)
                return "virtual mapDistance=2+";
            // Maps are compared by NameOrUniqueName ignoring case, not by reference.
            if (location.NameOrUniqueName.Equals(playerLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                return "visible mapDistance=0";
            return AreRouteMapsAdjacent(playerLocation, location, realNpc) ? "prewarm mapDistance=1" : "virtual mapDistance=2+";
        }
        /// <summary>
        /// Returns null when no stage finds a start, or when a stage is deferred mid-search. The
        /// label in the result names the stage that succeeded.
        /// </summary>
        private CustomerRouteSource? ResolveCustomerRouteSource(NPC realNpc, NPC routeProbe, StoreRouteAnchor routeAnchor, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            if (realNpc.currentLocation is null)
                return null;
            GameLocation source = realNpc.currentLocation;
            Point preferred = realNpc.TilePoint;
            // Indoor NPCs first try to start on an outdoor map reached through a chain of exits.
            // This skips pathing across the indoor rooms.
            if (!source.IsOutdoors)
            {
                diagnostics?.SetStage("source-indoor-exterior-chain");
                CustomerRouteSource? indoorExteriorDoorChain = ResolveIndoorExteriorDoorRouteSource(source, preferred, routeProbe, routeAnchor, diagnostics);
                if (indoorExteriorDoorChain is not null)
                    return indoorExteriorDoorChain;
                // A deferred probe slice ends resolution here so that later stages do not run on
                // an incomplete search.
                if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                    return null;
            }

            diagnostics?.SetStage("source-real-tile");
            Point routeReady = ResolveRouteReadySourceSpawnTile(source, preferred, routeProbe, routeAnchor, diagnostics);
            // The label is "source-real-tile" only when the chosen tile is exactly the NPC's own
            // tile. Otherwise it is "source-nearby-tile".
            if (routeReady != Point.Zero)
                return new CustomerRouteSource(source, routeReady, routeReady == preferred ? "source-real-tile" : "source-nearby-tile");
            if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                return null;

            // The room-exit and outdoor-door stages only apply to indoor sources, so outdoor
            // sources give up here.
            if (source.IsOutdoors)
                return null;

            diagnostics?.SetStage("source-room-exit");
            Point sourceRoomExit = ResolveSourceRoomExitSpawnTile(source, preferred, routeProbe, routeAnchor, diagnostics);
            if (sourceRoomExit != Point.Zero)
                return new CustomerRouteSource(source, sourceRoomExit, "source-room-exit");
            if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                return null;

            diagnostics?.SetStage("source-outdoor-door");
            return ResolveSourceOutdoorDoorRouteSource(source, preferred, routeProbe, routeAnchor, diagnostics);
        }
        /// <summary>
        /// Breadth-first search over exits, starting at the source map. It returns the first
        /// outdoor spawn tile that passes the cheap continuation check.
        /// </summary>
        private CustomerRouteSource? ResolveIndoorExteriorDoorRouteSource(GameLocation source, Point preferred, NPC npc, StoreRouteAnchor routeAnchor, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            Queue<(GameLocation Location, int Depth, string Chain)> queue = new();
            // The source is seeded into visited so chains never loop back to it. Names are matched
            // ignoring case.
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase) { source.NameOrUniqueName };
            queue.Enqueue((source, 0, source.NameOrUniqueName));
            while (queue.Count > 0)
            {
                (GameLocation current, int depth, string chain) = queue.Dequeue();
                foreach (RouteExitCandidate exit in GetDirectSourceExitCandidates(current, npc))
                {
                    GameLocation? next = Game1.getLocationFromName(exit.NextLocationName);
                    // visited.Add returns false for a map already reached, so each map is examined
                    // at most once, through the first exit found.
                    if (next is null || !visited.Add(next.NameOrUniqueName))
                        continue;
                    diagnostics?.RecordCandidate("source-indoor-exterior-chain", exit.ExitTile);
                    string nextChain = chain + "->" + next.NameOrUniqueName;
                    if (next.IsOutdoors)
                    {
                        // An outdoor map whose landing tile can't be found is skipped, and other
                        // exits are still tried.
                        Point landing = ResolveExteriorLandingFromExit(current, next, exit.ExitTile, npc);
                        if (landing == Point.Zero)
                            continue;
                        foreach (Point outdoorSpawn in GetOutdoorDoorSpawnCandidates(next, landing, npc))
                        {
                            if (!CanContinueRouteTowardExteriorCheap(next, outdoorSpawn, routeAnchor, npc))
                            {
                                // A deferred check aborts the whole search rather than trying the
                                // next spawn candidate.
                                if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                                    return null;
                                continue;
                            }
                            services.Monitor.Log($"COS customer source indoor chain resolved: source={source.NameOrUniqueName}@{preferred}, chain={nextChain}, exit={current.NameOrUniqueName}@{exit.ExitTile}, outdoor={next.NameOrUniqueName}@{outdoorSpawn}, targetExterior={routeAnchor.ExteriorLocation.NameOrUniqueName}@{routeAnchor.StoreExteriorDoor}", LogLevel.Info);
                            return new CustomerRouteSource(next, outdoorSpawn, "source-indoor-exterior-chain");
                        }
                        // Outdoor maps end a chain. They are never queued, so the search never
                        // passes through one.
                        continue;
                    }
                    // Source is depth 0, so indoor maps at depths 1 to 3 are expanded and an
                    // outdoor map can be at most four hops away. The store's exterior map is never
                    // expanded.
                    if (depth + 1 < 4 && next != routeAnchor.ExteriorLocation)
                        queue.Enqueue((next, depth + 1, nextChain));
                }
            }
            return null;
        }
        /// <summary>
        /// Finds the tile where an NPC lands on the outdoor map after leaving through exitTile. It
        /// tries three methods in order and returns Point.Zero if all fail.
        /// </summary>
        private Point ResolveExteriorLandingFromExit(GameLocation source, GameLocation outdoorLocation, Point exitTile, NPC npc)
        {
            // First choice is the warp or door at the exit tile itself, followed to its landing
            // tile.
            Warp reverseWarp = ResolveRouteStepWarp(source, exitTile, npc);
            if (reverseWarp is not null)
            {
                Point reverseLanding = ResolveWarpLandingTile(source, outdoorLocation, reverseWarp, npc);
                if (reverseLanding != Point.Zero)
                    return reverseLanding;
            }

            // Next it uses the outdoor map's own warp point back to the source map, returned as-is
            // without a walkability check.
            Point reversePoint = outdoorLocation.getWarpPointTo(source.NameOrUniqueName, npc);
            if (reversePoint != Point.Zero)
                return reversePoint;

            // Last, it resolves a landing without any warp and logs that no reverse warp was
            // found.
            Point fallbackLanding = ResolveWarpLandingTile(source, outdoorLocation, null, npc);
            if (fallbackLanding != Point.Zero)
            {
                services.Monitor.Log($"COS customer source outdoor landing fallback: source={source.NameOrUniqueName}, exit={exitTile}, outdoor={outdoorLocation.NameOrUniqueName}@{fallbackLanding}, reason=no-reverse-warp", LogLevel.Info);
                return fallbackLanding;
            }
            services.Monitor.Log($"COS customer source outdoor landing failed: source={source.NameOrUniqueName}, exit={exitTile}, outdoor={outdoorLocation.NameOrUniqueName}, reason=no-warp-reverse-or-walkable", LogLevel.Warn);
            return Point.Zero;
        }
        /// <summary>
        /// Finds a tile near the preferred tile that has a prepared path toward the next route
        /// step. Indoors it falls back to a wider ranked search.
        /// </summary>
        private Point ResolveRouteReadySourceSpawnTile(GameLocation source, Point preferred, NPC npc, StoreRouteAnchor routeAnchor, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            // Outdoors only tiles within radius 2 count as near the NPC. Indoors the radius is 12,
            // since rooms often need a walk to a clear tile.
            int preferredSearchRadius = source.IsOutdoors ? 2 : 12;
            // When the NPC is already on the store's exterior map, the only requirement is
            // reaching the store door. The first candidate that can do so wins.
            if (source == routeAnchor.ExteriorLocation)
            {
                foreach (Point spawnTile in GetNearbySpawnCandidates(source, preferred, npc, preferredSearchRadius))
                {
                    if (CanReachStoreExteriorFromAnchor(source, spawnTile, routeAnchor.StoreExteriorDoor, npc, diagnostics, "source-exterior-store-door"))
                        return spawnTile;
                    if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                        return Point.Zero;
                }
                return Point.Zero;
            }

            // The first candidate only places the probe. The route step is computed once from
            // there and reused for every candidate below.
            Point firstCandidate = GetNearbySpawnCandidates(source, preferred, npc, preferredSearchRadius).FirstOrDefault();
            // FirstOrDefault gives Point.Zero when there are no candidates, which reads as "not
            // found".
            if (firstCandidate == Point.Zero)
                return Point.Zero;
            PositionSourceRouteProbe(npc, source, firstCandidate);
            RouteStepState? routeStep = ResolveRouteStep(source, routeAnchor.ExteriorLocation, npc, MaxPathSearchIterations);
            if (routeStep is null)
                return Point.Zero;
            // This enumerates the candidates again from the start, so the first candidate is also
            // tested for a path.
            foreach (Point spawnTile in GetNearbySpawnCandidates(source, preferred, npc, preferredSearchRadius))
            {
                diagnostics?.RecordCandidate("source-real-tile", spawnTile);
                // Each spawn gets its own reachable approach tile toward the step's exit. A
                // candidate with none is skipped.
                Point routeApproach = ResolveReachableRouteApproachTile(source, spawnTile, routeStep.Value.ExitTile, routeStep.Value.ApproachTile, npc, diagnostics, "source-real-tile-approach", MaxPathSearchIterations);
                if (routeApproach == Point.Zero)
                {
                    if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                        return Point.Zero;
                    continue;
                }
                Stack<Point>? preparedPath = TryFindCustomerPath(source, spawnTile, routeApproach, npc, MaxPathSearchIterations, diagnosticsStage: "source-real-tile-final", diagnostics: diagnostics);
                if (preparedPath is not null)
                {
                    // The path found is saved so the customer can later walk it without searching
                    // again.
                    StorePreparedRoutePath(source, spawnTile, routeApproach, preparedPath, routeStep.Value);
                    return spawnTile;
                }
                if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                    return Point.Zero;
            }

            // Indoors, the search widens to tiles around the approach, exit and preferred points
            // and picks the best-ranked one.
            return source.IsOutdoors
                ? Point.Zero
                : ResolveAnyRouteReadySourceSpawnTile(source, preferred, routeStep.Value, npc, diagnostics);
        }
        /// <summary>
        /// Looks for a spawn tile near the source room's exit instead of near the NPC. It returns
        /// Point.Zero on the store's exterior map or when nothing paths.
        /// </summary>
        private Point ResolveSourceRoomExitSpawnTile(GameLocation source, Point preferred, NPC npc, StoreRouteAnchor routeAnchor, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            if (source == routeAnchor.ExteriorLocation)
                return Point.Zero;

            Point firstCandidate = GetNearbySpawnCandidates(source, preferred, npc, 12).FirstOrDefault();
            if (firstCandidate == Point.Zero)
                return Point.Zero;
            PositionSourceRouteProbe(npc, source, firstCandidate);
            RouteStepState? routeStep = ResolveRouteStep(source, routeAnchor.ExteriorLocation, npc, MaxPathSearchIterations);
            if (routeStep is null)
                return Point.Zero;

            // When the route step has no approach tile, the exit tile stands in as the target to
            // resolve.
            Point approachTile = routeStep.Value.ApproachTile != Point.Zero ? routeStep.Value.ApproachTile : routeStep.Value.ExitTile;
            Point routeApproach = ResolveReachableRouteApproachTile(source, approachTile, routeStep.Value.ExitTile, routeStep.Value.ApproachTile, npc, diagnostics, "source-room-exit-approach", MaxPathSearchIterations);
            // If no reachable approach is found, the step's raw approach tile is used. That tile
            // may itself be Point.Zero, which the check below rejects.
            if (routeApproach == Point.Zero)
                routeApproach = routeStep.Value.ApproachTile;
            if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                return Point.Zero;
            if (routeApproach == Point.Zero)
                return Point.Zero;

            // Candidates are scanned around the approach, then the exit, then the preferred tile.
            // The first one with a path wins, with no ranking.
            foreach (Point fallbackSpawn in GetRouteFallbackSpawnCandidates(source, preferred, routeApproach, routeStep.Value.ExitTile, npc))
            {
                diagnostics?.RecordCandidate("source-room-exit", fallbackSpawn);
                Stack<Point>? preparedPath = TryFindCustomerPath(source, fallbackSpawn, routeApproach, npc, MaxPathSearchIterations, diagnosticsStage: "source-room-exit-final", diagnostics: diagnostics);
                if (preparedPath is null)
                {
                    if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                        return Point.Zero;
                    continue;
                }
                StorePreparedRoutePath(source, fallbackSpawn, routeApproach, preparedPath, routeStep.Value);
                services.Monitor.Log($"COS customer source spawn adjusted to source-room exit: source={source.NameOrUniqueName}, preferred={preferred}, spawn={fallbackSpawn}, exit={routeStep.Value.ExitTile}, approach={routeApproach}", LogLevel.Info);
                return fallbackSpawn;
            }
            return Point.Zero;
        }
        /// <summary>
        /// Last-resort stage for indoor sources. It starts the customer just outside a direct exit
        /// onto an outdoor map, using the full continuation check.
        /// </summary>
        private CustomerRouteSource? ResolveSourceOutdoorDoorRouteSource(GameLocation source, Point preferred, NPC npc, StoreRouteAnchor routeAnchor, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            if (source == routeAnchor.ExteriorLocation)
                return null;

            foreach (RouteExitCandidate exit in GetDirectSourceExitCandidates(source, npc))
            {
                GameLocation? nextLocation = Game1.getLocationFromName(exit.NextLocationName);
                // Only exits that lead straight to an outdoor map are considered here. Multi-hop
                // chains belong to the indoor-chain stage.
                if (nextLocation is null || !nextLocation.IsOutdoors)
                    continue;

                Warp exitWarp = ResolveRouteStepWarp(source, exit.ExitTile, npc);
                // With no warp at the exit, the landing is the nearest walkable, unoccupied tile
                // around the outdoor map's warp point back to the source.
                Point landing = exitWarp is not null
                    ? ResolveWarpLandingTile(source, nextLocation, exitWarp, npc)
                    : FindNearbyWalkableUnoccupiedWithMovement(nextLocation, nextLocation.getWarpPointTo(source.NameOrUniqueName, npc), npc);
                if (landing == Point.Zero)
                    continue;

                foreach (Point outdoorSpawn in GetOutdoorDoorSpawnCandidates(nextLocation, landing, npc))
                {
                    diagnostics?.RecordCandidate("source-outdoor-door", outdoorSpawn);
                    // Unlike the indoor chain, this uses the full check, which also stores the
                    // prepared path on success.
                    if (!CanContinueRouteTowardExterior(nextLocation, outdoorSpawn, routeAnchor, npc, diagnostics, "source-outdoor-door-continue"))
                    {
                        if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                            return null;
                        continue;
                    }
                    services.Monitor.Log($"COS customer source indoor fallback to outdoor door: source={source.NameOrUniqueName}, preferred={preferred}, exit={exit.ExitTile}, outdoor={nextLocation.NameOrUniqueName}@{outdoorSpawn}, targetExterior={routeAnchor.ExteriorLocation.NameOrUniqueName}@{routeAnchor.StoreExteriorDoor}", LogLevel.Info);
                    return new CustomerRouteSource(nextLocation, outdoorSpawn, "source-outdoor-door");
                }
            }
            return null;
        }
        /// <summary>
        /// Lists every exit from a map: plain warps first, then doors, then cached action warps.
        /// Callers stop at the first that works, so this order is a priority.
        /// </summary>
        private IEnumerable<RouteExitCandidate> GetDirectSourceExitCandidates(GameLocation source, NPC npc)
        {
            foreach (Warp warp in source.warps)
                if (!string.IsNullOrWhiteSpace(warp.TargetName))
                    yield return new RouteExitCandidate(warp.TargetName, new Point(warp.X, warp.Y), false);
            foreach (KeyValuePair<Point, string> entry in source.doors.Pairs)
            {
                Warp doorWarp = source.getWarpFromDoor(entry.Key, npc);
                // A door's target comes from the warp it resolves to. If none resolves, the target
                // is the name stored with the door.
                string nextName = doorWarp?.TargetName ?? entry.Value;
                if (!string.IsNullOrWhiteSpace(nextName))
                    yield return new RouteExitCandidate(nextName, entry.Key, false);
            }
            foreach (RouteExitCandidate actionWarpCandidate in GetCachedActionWarpRouteCandidates(source, npc))
                yield return actionWarpCandidate;
        }
        /// <summary>
        /// Finds the warp used when stepping onto exitTile. It tries warp/door collision, then the
        /// door lookup, then an exact match in the map's warp list, and may return null.
        /// </summary>
        private Warp ResolveRouteStepWarp(GameLocation current, Point exitTile, NPC npc)
        {
            // Tiles are 64 pixels, so tile (3,5) becomes the rectangle at pixel (192,320), 64 by
            // 64.
            Rectangle exitBounds = new(exitTile.X * 64, exitTile.Y * 64, 64, 64);
            Warp warp = current.isCollidingWithWarpOrDoor(exitBounds, npc);
            if (warp is not null)
                return warp;

            warp = current.getWarpFromDoor(exitTile, npc);
            if (warp is not null)
                return warp;

            return current.warps.FirstOrDefault(candidate => candidate.X == exitTile.X && candidate.Y == exitTile.Y);
        }
        /// <summary>
        /// Yields usable tiles around the landing tile, from radius 0 up to 7, nearest ring first.
        /// </summary>
        private IEnumerable<Point> GetOutdoorDoorSpawnCandidates(GameLocation location, Point landingTile, NPC npc)
        {
            HashSet<Point> seen = [];
            // A Point.Zero landing is filtered out, so the method then yields nothing.
            foreach (Point center in new[] { landingTile }.Where(tile => tile != Point.Zero))
            for (int radius = 0; radius <= 7; radius++)
            for (int x = center.X - radius; x <= center.X + radius; x++)
            for (int y = center.Y - radius; y <= center.Y + radius; y++)
            {
                Point candidate = new(x, y);
                // The square scan at each radius keeps only tiles whose Distance equals that
                // radius, so rings come out in order. The seen set stops any tile from repeating.
                if (Distance(candidate, center) != radius || !seen.Add(candidate))
                    continue;
                // A tile must be a safe placement, free of non-customer characters, and have at
                // least one legal first move.
                if (!IsSafePlacementTile(location, candidate, npc) ||
                    IsCustomerTileBlockedByNonCustomerCharacter(location, candidate, npc) ||
                    !CanStartMovingFromTile(location, candidate, npc))
                    continue;
                yield return candidate;
            }
        }
        /// <summary>
        /// Checks that an NPC placed at start can walk on toward the store's exterior, and stores
        /// the prepared path on success. It returns false on any failure or deferral.
        /// </summary>
        private bool CanContinueRouteTowardExterior(GameLocation location, Point start, StoreRouteAnchor routeAnchor, NPC npc, CustomerSourceRouteDiagnostics? diagnostics = null, string diagnosticStage = "")
        {
            if (start == Point.Zero || !IsSafePlacementTile(location, start, npc) || !CanStartMovingFromTile(location, start, npc))
                return false;
            // On the store's exterior map, reaching the store door is the whole test.
            if (location == routeAnchor.ExteriorLocation)
                return CanReachStoreExteriorFromAnchor(location, start, routeAnchor.StoreExteriorDoor, npc, diagnostics, diagnosticStage + ":store-door");

            // The probe must stand on start before ResolveRouteStep, because the route step is
            // computed from the probe's position.
            PositionSourceRouteProbe(npc, location, start);
            RouteStepState? routeStep = ResolveRouteStep(location, routeAnchor.ExteriorLocation, npc, MaxPathSearchIterations);
            if (routeStep is null)
                return false;
            Point routeApproach = ResolveReachableRouteApproachTile(location, start, routeStep.Value.ExitTile, routeStep.Value.ApproachTile, npc, diagnostics, diagnosticStage + ":approach", MaxPathSearchIterations);
            if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                return false;
            if (routeApproach == Point.Zero)
                return false;
            Stack<Point>? preparedPath = TryFindCustomerPath(location, start, routeApproach, npc, MaxPathSearchIterations, diagnosticsStage: diagnosticStage + ":final", diagnostics: diagnostics);
            if (preparedPath is null)
                return false;
            StorePreparedRoutePath(location, start, routeApproach, preparedPath, routeStep.Value);
            return true;
        }
        /// <summary>
        /// Collects every candidate that can path to the approach tile and ranks them. Nearest to
        /// preferred wins, then nearest to the exit, then the shortest path. For example, with
        /// equal preferred distance, exit distances 5 and 3 pick the second tile even if its path
        /// is longer.
        /// </summary>
        private Point ResolveAnyRouteReadySourceSpawnTile(GameLocation source, Point preferred, RouteStepState routeStep, NPC npc, CustomerSourceRouteDiagnostics? diagnostics = null)
        {
            Point routeApproach = ResolveReachableRouteApproachTile(source, routeStep.ApproachTile != Point.Zero ? routeStep.ApproachTile : routeStep.ExitTile, routeStep.ExitTile, routeStep.ApproachTile, npc, diagnostics, "source-any-ready-approach", MaxPathSearchIterations);
            if (routeApproach == Point.Zero)
                return Point.Zero;
            // Every successful path is kept in memory until ranking, since only the winner's path
            // is stored.
            List<(Point Tile, int PreferredDistance, int ExitDistance, Stack<Point> Path)> activeCandidates = [];
            foreach (Point candidate in GetRouteFallbackSpawnCandidates(source, preferred, routeApproach, routeStep.ExitTile, npc))
            {
                diagnostics?.RecordCandidate("source-any-ready", candidate);
                Stack<Point>? preparedPath = TryFindCustomerPath(source, candidate, routeApproach, npc, MaxPathSearchIterations, diagnosticsStage: "source-any-ready-final", diagnostics: diagnostics);
                if (preparedPath is null)
                {
                    if (activeSourceRouteProbeCursor?.SliceDeferred == true)
                        return Point.Zero;
                    continue;
                }
                activeCandidates.Add((candidate, Distance(candidate, preferred), Distance(candidate, routeStep.ExitTile), preparedPath));
            }
            if (activeCandidates.Count == 0)
                return Point.Zero;
            var best = activeCandidates.OrderBy(candidate => candidate.PreferredDistance).ThenBy(candidate => candidate.ExitDistance).ThenBy(candidate => candidate.Path.Count).First();
            StorePreparedRoutePath(source, best.Tile, routeApproach, best.Path, routeStep);
            return best.Tile;
        }
        /// <summary>
        /// Moves the given NPC onto the tile and map. Callers pass the probe, and it is left at the
        /// last tile tried, not restored.
        /// </summary>
        private void PositionSourceRouteProbe(NPC npc, GameLocation location, Point tile)
        {
            npc.currentLocation = location;
            npc.setTileLocation(tile.ToVector2());
        }
        /// <summary>
        /// Yields route-ready tiles within radius 6 of the approach tile, then the exit tile, then
        /// the preferred tile. Tiles are ordered ring by ring around each center.
        /// </summary>
        private IEnumerable<Point> GetRouteFallbackSpawnCandidates(GameLocation source, Point preferred, Point routeApproach, Point exitTile, NPC npc)
        {
            HashSet<Point> seen = [];
            // Centers equal to Point.Zero are dropped. The seen set is shared across centers, so a
            // tile near several centers appears once, under the first center that reaches it.
            foreach (Point center in new[] { routeApproach, exitTile, preferred }.Where(tile => tile != Point.Zero))
            for (int radius = 0; radius <= 6; radius++)
            for (int x = center.X - radius; x <= center.X + radius; x++)
            for (int y = center.Y - radius; y <= center.Y + radius; y++)
            {
                Point candidate = new(x, y);
                if (Distance(candidate, center) != radius || !seen.Add(candidate))
                    continue;
                if (!IsRouteReadySpawnTile(source, candidate, npc))
                    continue;
                yield return candidate;
            }
        }
    }
}
