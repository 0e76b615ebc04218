/*
 * Picks the next location hop and a walkable tile to reach it for a customer NPC crossing between
 * game locations, and builds tile paths inside one location. FindNextRouteStep gathers exits from
 * GetValidAdjacentRouteSteps (warps, doors, building entrances, Action-warp tiles and EnterSewer
 * tiles). It tries exits toward the game's own next route location first, then other next
 * locations ordered by breadth-first hop count. Each candidate is tested with TryFindCustomerPath,
 * which briefly moves the NPC to the start tile to run the runtime path search and puts it back
 * afterwards. Calls share lastRoutePathBuildDeferred, a per-candidate retry-tick table,
 * topology-keyed exit caches and the optional activeSourceRouteProbeCursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System.Text.Json;
using CommercializationOfStardewValley.Services;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Utilities.Deflate;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley.Buildings;
using StardewModdingAPI.Toolkit.Utilities;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Characters;
using StardewValley.Extensions;
using StardewValley.GameData;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Monsters;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.Projectiles;
using StardewValley.Quests;
using StardewValley.TokenizableStrings;
using StardewValley.Tools;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Returns null when start and destination share a name (case-insensitive) and when no
        /// candidate exit has a path. After each attempt, if lastRoutePathBuildDeferred is set, the
        /// attempt's result is returned at once. A postponed search therefore ends the whole call
        /// instead of falling through to lower-ranked exits.
        /// </summary>
        private RouteStepState? FindNextRouteStep(GameLocation start, GameLocation destination, NPC npc, string? forbiddenNextLocationName = null, int searchLimit = MaxPathSearchIterations, IReadOnlySet<string>? forbiddenRouteStepIdentities = null)
        {
            var startName = start.NameOrUniqueName;
            var destinationName = destination.NameOrUniqueName;
            if (startName.Equals(destinationName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // forbiddenNextLocationName drops every exit into that location, while
            // forbiddenRouteStepIdentities drops single exits by their GetRouteStepIdentity(next
            // location, exit tile). The list is built once because both the preferred pass and the
            // fallback pass read it.
            var candidateSteps = GetValidAdjacentRouteSteps(start, npc)
                .Where(step => string.IsNullOrWhiteSpace(forbiddenNextLocationName) || !step.NextLocationName.Equals(forbiddenNextLocationName, StringComparison.OrdinalIgnoreCase))
                .Where(step => forbiddenRouteStepIdentities is null || !forbiddenRouteStepIdentities.Contains(GetRouteStepIdentity(step.NextLocationName, step.ExitTile)))
                .ToList();
            // Exits toward the game's route-table next hop are tried first, in the order
            // GetValidAdjacentRouteSteps returns them: by approach-tile distance from the NPC,
            // then exit Y, then X.
            var vanillaNextLocationName = GetVanillaNextRouteLocationName(start, destination, npc);
            if (!string.IsNullOrWhiteSpace(vanillaNextLocationName))
            {
                var primaryStep = TryFindReachableRouteStep(
                    start,
                    destination,
                    npc,
                    candidateSteps.Where(step => step.NextLocationName.Equals(vanillaNextLocationName, StringComparison.OrdinalIgnoreCase)),
                    searchLimit);
                // A null result with the deferred flag set also returns here, so the fallback
                // groups below are not searched while path work is postponed.
                if (primaryStep.HasValue || lastRoutePathBuildDeferred)
                {
                    return primaryStep;
                }
            }

            // Fallback groups every other exit by its next location. Each group's exits are
            // ordered by distance to the approach tile, then exit Y and X. Groups whose location
            // cannot reach the destination (GraphDistance -1) are dropped, and the rest run from
            // fewest hops, with ties broken by name. For example, a group one hop from the
            // destination is tried before one three hops away. Each group runs its own
            // breadth-first search.
            foreach (var group in candidateSteps
                .Where(step => string.IsNullOrWhiteSpace(vanillaNextLocationName) || !step.NextLocationName.Equals(vanillaNextLocationName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(step => step.NextLocationName, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    NextLocationName = group.Key,
                    Steps = group
                        .OrderBy(step => Distance(npc.TilePoint, step.ApproachTile))
                        .ThenBy(step => step.ExitTile.Y)
                        .ThenBy(step => step.ExitTile.X)
                        .ToList(),
                    GraphDistance = GetRouteGraphDistance(group.Key, destinationName, npc)
                })
                .Where(candidate => candidate.GraphDistance >= 0)
                .OrderBy(candidate => candidate.GraphDistance)
                .ThenBy(candidate => candidate.NextLocationName, StringComparer.OrdinalIgnoreCase))
            {
                // The same deferral rule as the preferred pass applies to each fallback group.
                var step = TryFindReachableRouteStep(start, destination, npc, group.Steps, searchLimit);
                if (step.HasValue || lastRoutePathBuildDeferred)
                {
                    return step;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the given exits in order and returns the first whose approach tile has a path from
        /// the NPC's current tile, after storing that path through StorePreparedRoutePath. The
        /// deferred flag is cleared first so that an empty sequence does not leave a stale true for
        /// the caller to read.
        /// </summary>
        private RouteStepState? TryFindReachableRouteStep(GameLocation start, GameLocation destination, NPC npc, IEnumerable<RouteStepState> steps, int searchLimit = MaxPathSearchIterations)
        {
            lastRoutePathBuildDeferred = false;
            foreach (var step in steps)
            {
                // The retry key covers current and destination locations, the NPC tile and the
                // exit and approach tiles. A candidate that failed is skipped until the simulation
                // tick reaches its stored retry tick.
                var retryKey = GetRouteStepCandidateKey(start, destination, npc.TilePoint, step);
                if (routeStepCandidateFailureRetryTicks.TryGetValue(retryKey, out var retryAtTick)
                    && services.WorldSimulationClock.Tick < retryAtTick)
                {
                    continue;
                }

                var path = TryFindCustomerPath(start, npc.TilePoint, step.ApproachTile, npc, searchLimit, diagnosticStage: "route-step-candidate");
                if (path is not null)
                {
                    // A success clears any earlier backoff for this exact candidate.
                    routeStepCandidateFailureRetryTicks.Remove(retryKey);
                    StorePreparedRoutePath(start, npc.TilePoint, step.ApproachTile, path, step);
                    return step;
                }

                // A postponed search proves nothing about reachability, so it returns without
                // recording a failure and without trying later exits.
                if (lastRoutePathBuildDeferred)
                {
                    return null;
                }

                // The failure backoff is the current tick plus RouteStepFailureBaseRetryTicks,
                // replacing any earlier value. A failure at tick 100 makes the candidate wait
                // until tick 100 plus that constant.
                routeStepCandidateFailureRetryTicks[retryKey] = services.WorldSimulationClock.Tick + RouteStepFailureBaseRetryTicks;
            }

            return null;
        }

        /// <summary>
        /// Looks up the location route in WarpPathfindingCache, keyed by the NPC's gender, and
        /// returns the entry right after the start location. It returns null when no route exists,
        /// the route has fewer than two entries, the start is not in it, or the start is the last
        /// entry.
        /// </summary>
        private string? GetVanillaNextRouteLocationName(GameLocation start, GameLocation destination, NPC npc)
        {
            string[]? route = null;
            if (CanUseVanillaMacroRoute(start.NameOrUniqueName, destination.NameOrUniqueName))
            {
                route = WarpPathfindingCache.GetLocationRoute(
                    start.NameOrUniqueName,
                    destination.NameOrUniqueName,
                    npc.Gender);
            }

            // The retry with base names runs only when either unique name differs from its base
            // name; otherwise it would repeat the same lookup.
            if (route is null
                && (!start.Name.Equals(start.NameOrUniqueName, StringComparison.Ordinal)
                    || !destination.Name.Equals(destination.NameOrUniqueName, StringComparison.Ordinal))
                && CanUseVanillaMacroRoute(start.Name, destination.Name))
            {
                route = WarpPathfindingCache.GetLocationRoute(
                    start.Name,
                    destination.Name,
                    npc.Gender);
            }

            if (route is null || route.Length < 2)
            {
                return null;
            }

            // Either the unique name or the base name of the start counts as a match, ignoring
            // case.
            var currentIndex = Array.FindIndex(route, locationName =>
                locationName.Equals(start.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                || locationName.Equals(start.Name, StringComparison.OrdinalIgnoreCase));
            return currentIndex < 0 || currentIndex + 1 >= route.Length
                ? null
                : route[currentIndex + 1];
        }

        /// <summary>
        /// The route table is consulted only when neither end is on the cache's ignore list.
        /// </summary>
        private static bool CanUseVanillaMacroRoute(string startLocationName, string destinationLocationName)
        {
            return !IsVanillaMacroRouteLocationIgnored(startLocationName)
                && !IsVanillaMacroRouteLocationIgnored(destinationLocationName);
        }

        /// <summary>
        /// A name is first mapped through OverrideTargetNames, and the mapped name is then checked
        /// against IgnoreLocationNames.
        /// </summary>
        private static bool IsVanillaMacroRouteLocationIgnored(string locationName)
        {
            if (WarpPathfindingCache.OverrideTargetNames.TryGetValue(locationName, out var override_))
            {
                locationName = override_;
            }

            return WarpPathfindingCache.IgnoreLocationNames.Contains(locationName);
        }

        /// <summary>
        /// Breadth-first hop count over the exit graph that GetValidAdjacentRouteSteps builds for
        /// this NPC. It returns 0 for the same name and -1 when the destination is never reached.
        /// The destination is tested when first discovered, so a route A→B→C returns 2 as soon as C
        /// is seen from B. Names that Game1.getLocationFromName cannot resolve stay visited but are
        /// not expanded.
        /// </summary>
        private int GetRouteGraphDistance(string startLocationName, string destinationLocationName, NPC npc)
        {
            if (startLocationName.Equals(destinationLocationName, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var queue = new Queue<(string LocationName, int Distance)>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { startLocationName };
            queue.Enqueue((startLocationName, 0));

            while (queue.Count > 0)
            {
                var (locationName, distance) = queue.Dequeue();
                var location = Game1.getLocationFromName(locationName);
                if (location is null)
                {
                    continue;
                }

                foreach (var nextLocationName in GetValidAdjacentRouteSteps(location, npc).Select(step => step.NextLocationName).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!visited.Add(nextLocationName))
                    {
                        continue;
                    }

                    if (nextLocationName.Equals(destinationLocationName, StringComparison.OrdinalIgnoreCase))
                    {
                        return distance + 1;
                    }

                    queue.Enqueue((nextLocationName, distance + 1));
                }
            }

            return -1;
        }

        /// <summary>
        /// Extends the route-step cache key with the next location, exit tile and approach tile.
        /// This keeps separate exits into one location on separate backoff timers.
        /// </summary>
        private string GetRouteStepCandidateKey(GameLocation current, GameLocation destination, Point startTile, RouteStepState step)
        {
            return $"{GetRouteStepCacheKey(current, destination, startTile)}:next={step.NextLocationName}:exit={step.ExitTile.X},{step.ExitTile.Y}:approach={step.ApproachTile.X},{step.ApproachTile.Y}";
        }

        /// <summary>
        /// Builds the list of exits eagerly, but the grouping and sorting returned at the end are
        /// deferred LINQ. npc.TilePoint is therefore read each time the result is enumerated.
        /// Warps, doors and building entrances pass through TryAddRouteStep. Action-warp and sewer
        /// steps arrive with approach tiles already resolved.
        /// </summary>
        private IEnumerable<RouteStepState> GetValidAdjacentRouteSteps(GameLocation location, NPC npc)
        {
            var rawSteps = new List<RouteStepState>();
            foreach (var warp in location.warps)
            {
                if (string.IsNullOrWhiteSpace(warp.TargetName))
                {
                    continue;
                }

                TryAddRouteStep(location, warp.TargetName, new Point(warp.X, warp.Y), npc, rawSteps);
            }

            foreach (var door in location.doors.Pairs)
            {
                // The door's live warp target, resolved for this NPC, wins over the door's stored
                // name, which is the fallback when no warp comes back.
                var doorWarp = location.getWarpFromDoor(door.Key, npc);
                var nextLocationName = doorWarp?.TargetName ?? door.Value;
                if (string.IsNullOrWhiteSpace(nextLocationName))
                {
                    continue;
                }

                TryAddRouteStep(location, nextLocationName, door.Key, npc, rawSteps);
            }

            foreach (var building in location.buildings)
            {
                if (!building.HasIndoors())
                {
                    continue;
                }

                var indoors = building.GetIndoors();
                if (indoors is null)
                {
                    continue;
                }

                // Building entrances use the human door tile and lead to the interior's unique
                // name.
                TryAddRouteStep(location, indoors.NameOrUniqueName, building.getPointForHumanDoor(), npc, rawSteps);
            }

            foreach (var step in GetActionWarpRouteSteps(location, npc))
            {
                rawSteps.Add(step);
            }

            foreach (var step in GetTerminalActionRouteSteps(location, npc))
            {
                rawSteps.Add(step);
            }

            // Duplicates share next location, exit and approach tile, ignoring case. The first one
            // kept comes from the earliest source, with warps ahead of doors, buildings and action
            // tiles.
            return rawSteps
                .GroupBy(step => $"{step.NextLocationName}:{step.ExitTile.X},{step.ExitTile.Y}:{step.ApproachTile.X},{step.ApproachTile.Y}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(step => step.NextLocationName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(step => Distance(npc.TilePoint, step.ApproachTile))
                .ThenBy(step => step.ExitTile.Y)
                .ThenBy(step => step.ExitTile.X);
        }

        /// <summary>
        /// Cached candidates are turned into steps on every call, so approach tiles reflect this
        /// character and the current walkability.
        /// </summary>
        private IEnumerable<RouteStepState> GetActionWarpRouteSteps(GameLocation location, NPC npc)
        {
            var steps = new List<RouteStepState>();
            foreach (var candidate in GetCachedActionWarpRouteCandidates(location, npc))
            {
                TryAddRouteStep(location, candidate.NextLocationName, candidate.ExitTile, npc, steps);
            }

            return steps;
        }

        /// <summary>
        /// The cache key includes the location's route topology fingerprint as 16 hex digits, so a
        /// changed topology yields a new key and a fresh scan. The scan visits every tile in the
        /// first layer's bounds. It keeps Buildings-layer Action values that contain "Warp"
        /// anywhere, ignoring case, and only those for which getWarpFromDoor returns a named
        /// target.
        /// </summary>
        private IReadOnlyList<RouteExitCandidate> GetCachedActionWarpRouteCandidates(GameLocation location, Character character)
        {
            var cacheKey = $"{location.NameOrUniqueName}:topology={services.RuntimeRoutes.GetRouteTopologyFingerprint(location):X16}";
            if (actionWarpRouteStepCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var candidates = new List<RouteExitCandidate>();
            var width = location.map.Layers[0].LayerWidth;
            var height = location.map.Layers[0].LayerHeight;
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    var actionProperty = location.doesTileHaveProperty(x, y, "Action", "Buildings");
                    if (string.IsNullOrWhiteSpace(actionProperty) || !actionProperty.Contains("Warp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var exitTile = new Point(x, y);
                    var actionWarp = location.getWarpFromDoor(exitTile, character);
                    if (actionWarp is null || string.IsNullOrWhiteSpace(actionWarp.TargetName))
                    {
                        continue;
                    }

                    candidates.Add(new RouteExitCandidate(actionWarp.TargetName, exitTile));
                }
            }

            actionWarpRouteStepCache[cacheKey] = candidates;
            return candidates;
        }

        /// <summary>
        /// Lazy iterator: each candidate's approach tile is resolved as it is enumerated, and a
        /// candidate with no walkable approach is skipped.
        /// </summary>
        private IEnumerable<RouteStepState> GetTerminalActionRouteSteps(GameLocation location, Character character)
        {
            foreach (var candidate in GetCachedTerminalActionRouteCandidates(location))
            {
                var approachTile = ResolveRouteApproachTile(location, candidate.ExitTile, character);
                if (approachTile == Point.Zero)
                {
                    continue;
                }

                yield return new RouteStepState(candidate.NextLocationName, candidate.ExitTile, approachTile, candidate.ReleaseAtEntrance);
            }
        }

        /// <summary>
        /// Caches tiles whose Action value's first space-separated word is EnterSewer, using the
        /// same topology-fingerprint key scheme. Each one becomes a step into "Sewer" with
        /// ReleaseAtEntrance set.
        /// </summary>
        private IReadOnlyList<RouteExitCandidate> GetCachedTerminalActionRouteCandidates(GameLocation location)
        {
            var cacheKey = $"{location.NameOrUniqueName}:topology={services.RuntimeRoutes.GetRouteTopologyFingerprint(location):X16}";
            if (terminalActionRouteStepCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var candidates = new List<RouteExitCandidate>();
            var width = location.map.Layers[0].LayerWidth;
            var height = location.map.Layers[0].LayerHeight;
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    var actionProperty = location.doesTileHaveProperty(x, y, "Action", "Buildings");
                    if (string.IsNullOrWhiteSpace(actionProperty))
                    {
                        continue;
                    }

                    var actionParts = actionProperty.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (actionParts.Length == 0 || !actionParts[0].Equals("EnterSewer", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var exitTile = new Point(x, y);
                    candidates.Add(new RouteExitCandidate("Sewer", exitTile, ReleaseAtEntrance: true));
                }
            }

            terminalActionRouteStepCache[cacheKey] = candidates;
            return candidates;
        }

        /// <summary>
        /// Point.Zero is the "no tile" sentinel here, so an exit or approach at (0,0) is handled
        /// like a missing one and no step is added.
        /// </summary>
        private void TryAddRouteStep(GameLocation location, string nextLocationName, Point exitTile, Character character, List<RouteStepState> steps)
        {
            if (string.IsNullOrWhiteSpace(nextLocationName) || exitTile == Point.Zero)
            {
                return;
            }

            var approachTile = ResolveRouteApproachTile(location, exitTile, character);
            if (approachTile == Point.Zero)
            {
                return;
            }

            steps.Add(new RouteStepState(nextLocationName, exitTile, approachTile));
        }

        /// <summary>
        /// Uses the exit tile if it is a safe endpoint. Otherwise it tries left, right, up and
        /// down, then the exit clamped into map bounds. On a 20x15 map an exit at (10,15) clamps to
        /// (10,14). Distinct removes the clamped tile when it equals the exit. Returns Point.Zero
        /// when none qualify.
        /// </summary>
        private Point ResolveRouteApproachTile(GameLocation location, Point exitTile, Character character)
        {
            if (IsSafePathEndpoint(location, exitTile, character))
            {
                return exitTile;
            }

            foreach (var tile in new[]
            {
                new Point(exitTile.X - 1, exitTile.Y),
                new Point(exitTile.X + 1, exitTile.Y),
                new Point(exitTile.X, exitTile.Y - 1),
                new Point(exitTile.X, exitTile.Y + 1),
                new Point(Math.Clamp(exitTile.X, 0, location.map.Layers[0].LayerWidth - 1), Math.Clamp(exitTile.Y, 0, location.map.Layers[0].LayerHeight - 1))
            }.Distinct())
            {
                if (IsSafePathEndpoint(location, tile, character))
                {
                    return tile;
                }
            }

            return Point.Zero;
        }

        /// <summary>
        /// Returns the first warp, then the first door, whose target matches ignoring case, or
        /// Point.Zero when none does. Doors are matched on their stored name only.
        /// </summary>
        private Point FindWarpTileToLocation(GameLocation location, string targetLocationName)
        {
            foreach (var warp in location.warps)
            {
                if (warp.TargetName.Equals(targetLocationName, StringComparison.OrdinalIgnoreCase))
                {
                    return new Point(warp.X, warp.Y);
                }
            }

            foreach (var door in location.doors.Pairs)
            {
                if (door.Value.Equals(targetLocationName, StringComparison.OrdinalIgnoreCase))
                {
                    return door.Key;
                }
            }

            return Point.Zero;
        }

        private Stack<Point>? TryFindCustomerPath(GameLocation location, Point start, Point target, NPC npc, int limit = MaxPathSearchIterations, string? exceptCustomerId = null, bool requireUnreservedTarget = false, CustomerSourceRouteDiagnostics? diagnostics = null, string diagnosticStage = "",
            string? diagnosticsStage = null, bool skipRuntimeReservationCheck = false, bool allowBlockedFallback = false, IReadOnlyCollection<string>? plannedLocations = null, string plannerReason = "")
        {
            // diagnosticsStage, and plannerReason when no stage is given, name the stage; skipRuntimeReservationCheck drops the
            // target reservation check; allowBlockedFallback lets a blocked target go to the path search instead of failing the
            // precheck; plannedLocations, when given, are the only locations this plan may search.
            diagnosticStage = diagnosticsStage ?? (string.IsNullOrWhiteSpace(diagnosticStage) ? plannerReason : diagnosticStage);
            // Skipping the runtime reservation check also cancels any request for an unreserved
            // target.
            requireUnreservedTarget &= !skipRuntimeReservationCheck;
            // Cleared on entry so callers read only this call's deferral state.
            lastRoutePathBuildDeferred = false;
            // When plannedLocations is given, a location outside it fails at once without touching
            // the cursor or diagnostics.
            if (plannedLocations is not null && !plannedLocations.Contains(location.NameOrUniqueName, StringComparer.OrdinalIgnoreCase))
                return null;
            // Without an active probe cursor the probe key stays empty and the caller's limit is
            // used unchanged.
            var cursor = activeSourceRouteProbeCursor;
            var probeKey = cursor is not null ? GetSourcePathProbeKey(location, start, target) : string.Empty;
            // The cursor may replace the search limit for this probe key, for example to widen it
            // on a later search stage.
            var effectiveSearchLimit = cursor?.GetPathSearchLimit(probeKey) ?? limit;
            // A cached outcome from the cursor short-circuits the search, including a cached
            // failure, which returns null.
            if (cursor is not null && cursor.TryGetCachedPath(probeKey, out var cachedPath, out var cachedFailure))
            {
                return cachedFailure ? null : cachedPath;
            }

            // Fails when the start is off the map, or when the target is not a safe endpoint
            // unless allowBlockedFallback is set. The cursor records whether the target was
            // blocked by a character on it.
            if (!location.isTileOnMap(start.ToVector2()) || (!allowBlockedFallback && !IsSafePathEndpoint(location, target, npc)))
            {
                if (cursor is not null)
                {
                    var cachedTargetBlocked = location.isTileOnMap(target.ToVector2()) && IsShelfStandOccupiedByCharacter(location, target, npc);
                    cursor.RecordPathFailure(probeKey, "precheck-failed", cachedTargetBlocked);
                }

                diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, false, 0, "precheck-failed");
                MaybeLogSourceRouteProbeProgress(diagnostics, "precheck-failed");
                return null;
            }

            // A cheap static check runs before any search work. Deferred sets the shared flag so
            // callers stop, while Unreachable is recorded as a plain failure.
            var staticReachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, start, target);
            if (staticReachability == StaticRouteReachability.Deferred)
            {
                lastRoutePathBuildDeferred = true;
                cursor?.MarkDeferred(diagnosticStage, location, start, target);
                diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, false, 0, "static-reachability-deferred");
                return null;
            }

            if (staticReachability == StaticRouteReachability.Unreachable)
            {
                cursor?.RecordPathFailure(probeKey, "static-unreachable", false);
                diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, false, 0, "static-unreachable");
                return null;
            }

            // The route manager is used here only for its domain name in log lines.
            var routeManager = services.CustomerPaths.ForLocation(location);
            // The path search reads the NPC's current location and tile, so both are moved to the
            // start here and restored in the finally block, even on exceptions.
            var originalPosition = npc.Position;
            var originalLocation = npc.currentLocation;
            var stopwatch = Stopwatch.StartNew();
            var mainPlayer = Context.IsMainPlayer;
            // A new path build needs a cursor that has not deferred its slice and allows starting
            // builds, or no cursor at all. On the main player it also needs
            // CanStartCustomerPathBuild.
            var cursorAllowsPathBuild = cursor?.SliceDeferred != true
                && (cursor?.CanStartPathBuild ?? true);
            var canStartPathBuild = cursorAllowsPathBuild
                && (!mainPlayer || CanStartCustomerPathBuild());
            var buildStats = default(RuntimePathWork);
            var result = "unknown";
            var pathCount = 0;
            try
            {
                npc.currentLocation = location;
                if (npc.TilePoint != start)
                {
                    npc.setTileLocation(start.ToVector2());
                }

                // The main player runs the budgeted search under the Customer budget domain. Other
                // players run the unbudgeted search, which leaves buildStats at its default.
                var foundPath = mainPlayer
                    ? services.RuntimeRoutes.TryFindBudgetedVanillaPath(
                        npc,
                        location,
                        target,
                        out var path,
                        out var failureReason,
                        out buildStats,
                        SharedSimulationBudgetDomain.Customer,
                        canStartPathBuild,
                        effectiveSearchLimit,
                        exceptCustomerId,
                        null,
                        requireUnreservedTarget,
                        dynamicChecks: true)
                    : services.RuntimeRoutes.TryFindVanillaPath(
                        npc,
                        location,
                        target,
                        out path,
                        out failureReason,
                        effectiveSearchLimit,
                        exceptCustomerId,
                        null,
                        requireUnreservedTarget,
                        dynamicChecks: true);
                if (buildStats.PathBuildStarted)
                {
                    cursor?.RecordPathBuildStarted();
                    RecordCustomerPathWork(buildStats);
                }

                // A budget deferral returns null with the flag set, and nothing is recorded as a
                // failure.
                if (buildStats.Deferred)
                {
                    result = "budget-deferred";
                    lastRoutePathBuildDeferred = true;
                    cursor?.MarkDeferred(diagnosticStage, location, start, target);
                    return null;
                }

                if (!foundPath && !string.IsNullOrWhiteSpace(failureReason))
                {
                    LogVanillaPathFailureThrottled(location, start, target, failureReason, routeManager.Domain.ToString());
                }

                // The result label is "ok", the failure reason, or "path-null" when no reason was
                // given. It is used by the cursor and the slow-path log.
                result = foundPath && path is not null
                    ? "ok"
                    : string.IsNullOrWhiteSpace(failureReason) ? "path-null" : failureReason;
                if (!foundPath || path is null)
                {
                    if (cursor is not null)
                    {
                        // A reserved or occupied target is recorded as a blocked-target failure
                        // and does not advance the search stage, since a longer search would not
                        // free the tile.
                        var failureIsReservedTarget = failureReason.StartsWith("target-reserved", StringComparison.OrdinalIgnoreCase)
                            || IsShelfStandOccupiedByCharacter(location, target, npc);
                        if (failureIsReservedTarget)
                        {
                            cursor.RecordPathFailure(probeKey, result, true);
                        }
                        else
                        {
                            // True means the cursor has another search stage queued for this
                            // probe, so this call is reported as deferred instead of failed.
                            if (cursor.TryAdvancePathSearchStage(probeKey, diagnosticStage, location, start, target, result))
                            {
                                lastRoutePathBuildDeferred = true;
                                diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, false, 0, "search-tier-deferred:" + result);
                                MaybeLogSourceRouteProbeProgress(diagnostics, "search-tier-deferred");
                                return null;
                            }

                            cursor.RecordPathFailure(probeKey, result, false);
                        }
                    }

                    diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, false, 0, string.IsNullOrWhiteSpace(failureReason) ? "path-null" : failureReason);
                    MaybeLogSourceRouteProbeProgress(diagnostics, failureReason);
                    return null;
                }

                // On success the path is cached in the cursor under the probe key, and the path is
                // returned to the caller.
                result = "ok";
                pathCount = path.Count;
                cursor?.RecordPathSuccess(probeKey, path);
                diagnostics?.RecordPathProbe(diagnosticStage, location, start, target, true, path.Count);
                MaybeLogSourceRouteProbeProgress(diagnostics, "path-found");
                return path;
            }
            finally
            {
                stopwatch.Stop();
                if (buildStats.PathBuildStarted)
                {
                    // Converts stopwatch ticks to milliseconds, multiplying before dividing to
                    // keep integer precision. At a frequency of 10,000,000, 20,000,000 ticks give
                    // 2000 ms.
                    var elapsedMilliseconds = buildStats.ElapsedStopwatchTicks * 1000L / Stopwatch.Frequency;
                    cursor?.RecordPathBuildElapsed(elapsedMilliseconds);
                }

                // Only searches of 50 ms or more are logged. Success under 1000 ms logs at Trace,
                // while any failure or a success of 1000 ms or more logs at Warn. For example, ok
                // at 300 ms is Trace, but a failure at 60 ms is Warn.
                if (stopwatch.ElapsedMilliseconds >= 50L)
                {
                    var level = result.Equals("ok", StringComparison.OrdinalIgnoreCase)
                        && stopwatch.ElapsedMilliseconds < 1000L
                        ? LogLevel.Trace
                        : LogLevel.Warn;
                    services.Monitor.Log($"COS path find slow: npc={npc.Name}, stage={(string.IsNullOrWhiteSpace(diagnosticStage) ? "-" : diagnosticStage)}, domain={routeManager.Domain}, location={location.NameOrUniqueName}, map={location.map.Layers[0].LayerWidth}x{location.map.Layers[0].LayerHeight}, from={start}, target={target}, limit={effectiveSearchLimit}, result={result}, pathCount={pathCount}, elapsedMs={stopwatch.ElapsedMilliseconds}, targetCollision={services.RuntimeRoutes.DescribeTileCollision(location, target, npc)}", level);
                }

                npc.Position = originalPosition;
                npc.currentLocation = originalLocation;
            }
        }

        /// <summary>
        /// The topology fingerprint in the key makes cached probe results stop matching once the
        /// location's routing topology changes.
        /// </summary>
        private string GetSourcePathProbeKey(GameLocation location, Point start, Point target)
        {
            var topology = services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
            return $"{location.NameOrUniqueName}:{start.X},{start.Y}->{target.X},{target.Y}:topology={topology:X16}";
        }

        /// <summary>
        /// A tile is a safe endpoint when it is on the map and walkable for this character per the
        /// store. Indoors it must also not lie on the outer edge of the map.
        /// </summary>
        private bool IsSafePathEndpoint(GameLocation location, Point tile, Character character)
        {
            if (!location.isTileOnMap(tile.ToVector2()))
            {
                return false;
            }

            if (!services.Store.IsNpcPathTileWalkable(location, tile, character))
            {
                return false;
            }

            if (!location.IsOutdoors && IsMapEdgeTile(location, tile))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Edges are the first and last row and column of the first layer. On a 10x8 map, x of 0 or
        /// 9 and y of 0 or 7 count as edge tiles.
        /// </summary>
        private bool IsMapEdgeTile(GameLocation location, Point tile)
        {
            var width = location.map.Layers[0].LayerWidth;
            var height = location.map.Layers[0].LayerHeight;
            return tile.X <= 0 || tile.Y <= 0 || tile.X >= width - 1 || tile.Y >= height - 1;
        }
    }
}
