/*
 * Plans and carries out employee NPC movement between game locations. For a location it lists
 * every exit (map warps, doors, building human doors and Buildings-layer tiles whose Action
 * mentions Warp), pairs each exit with a walkable approach tile, and ranks the next locations by a
 * breadth-first hop count to the destination. It then picks the first step whose approach tile the
 * employee can actually path to, and resolves a reached exit into a walkable landing tile before
 * moving the NPC and resetting its route state. Failed candidate steps are held back for 180
 * simulation ticks through a shared retry dictionary, and the shared
 * lastEmployeeRoutePathBuildDeferred flag makes the probing loops stop early whenever a path build
 * is deferred.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Works out the same transition as TryWarpEmployeeThroughExit but leaves the NPC where it is.
    /// It returns false when no warp touches the exit tile, the target name resolves to no
    /// location, or no landing tile is found.
    /// </summary>
    private bool TryResolveEmployeeCommuteTransition(
        GameLocation current,
        Point exitTile,
        NPC npc,
        out EmployeeCommuteTransition transition)
    {
        transition = default;
        // Converts tile coordinates to a 64-pixel tile rectangle for the collision check; for
        // example, tile (3,5) becomes the rectangle (192,320,64,64).
        var exitBounds = new Rectangle(exitTile.X * 64, exitTile.Y * 64, 64, 64);
        var warp = current.isCollidingWithWarpOrDoor(exitBounds, npc);
        if (warp is null)
        {
            return false;
        }

        var targetLocation = Game1.getLocationFromName(warp.TargetName);
        if (targetLocation is null)
        {
            return false;
        }

        // Point.Zero is the "not found" sentinel across these helpers, so a landing at tile (0,0)
        // is always treated as failure.
        var landingTile = ResolveEmployeeWarpLandingTile(current, targetLocation, warp, npc);
        if (landingTile == Point.Zero)
        {
            return false;
        }

        // Both locations' topology fingerprints are stored with the transition, so it stays tied
        // to the map layout that existed when it was resolved.
        transition = new EmployeeCommuteTransition(
            current.NameOrUniqueName,
            exitTile,
            targetLocation.NameOrUniqueName,
            landingTile,
            services.RuntimeRoutes.GetRouteTopologyFingerprint(current),
            services.RuntimeRoutes.GetRouteTopologyFingerprint(targetLocation));
        return true;
    }

    /// <summary>
    /// Resolves the exit the same way as TryResolveEmployeeCommuteTransition, then moves the NPC.
    /// fallbackTargetName is used only in the log text and when choosing the facing after arrival,
    /// not to pick the warp.
    /// </summary>
    private bool TryWarpEmployeeThroughExit(EmployeeState employee, NPC npc, GameLocation current, Point exitTile, string fallbackTargetName)
    {
        var exitBounds = new Rectangle(exitTile.X * 64, exitTile.Y * 64, 64, 64);
        var warp = current.isCollidingWithWarpOrDoor(exitBounds, npc);
        if (warp is null)
        {
            this.services.Monitor.Log($"COS employee route blocked: no vanilla warp at {current.NameOrUniqueName}@{exitTile} toward {fallbackTargetName}", LogLevel.Warn);
            return false;
        }

        var targetLocation = Game1.getLocationFromName(warp.TargetName);
        if (targetLocation is null)
        {
            return false;
        }

        var landingTile = this.ResolveEmployeeWarpLandingTile(current, targetLocation, warp, npc);
        if (landingTile == Point.Zero)
        {
            this.services.Monitor.Log($"COS employee route blocked: no safe local warp landing from={current.NameOrUniqueName}@{exitTile} to={targetLocation.NameOrUniqueName} requested={warp.TargetX},{warp.TargetY}", LogLevel.Warn);
            return false;
        }

        var transition = new EmployeeCommuteTransition(
            current.NameOrUniqueName,
            exitTile,
            targetLocation.NameOrUniqueName,
            landingTile,
            this.services.RuntimeRoutes.GetRouteTopologyFingerprint(current),
            this.services.RuntimeRoutes.GetRouteTopologyFingerprint(targetLocation));

        // Movement controller, path and target tile are cleared, and the NPC is removed from
        // locations, before warpCharacter runs, so nothing planned for the old location carries
        // over into the new one.
        this.ClearEmployeeMovementController(npc);
        this.ClearEmployeePath(employee);
        employee.TargetTile = Point.Zero;
        this.services.RuntimeRoutes.RemoveFromAllLocations(npc);
        Game1.warpCharacter(npc, targetLocation, landingTile.ToVector2());
        // Sets the tile position explicitly after the warp so the NPC sits on the resolved landing
        // tile.
        npc.setTileLocation(landingTile.ToVector2());
        this.ForceEmployeeFacing(
            npc,
            this.GetEmployeeRouteTransitionFacing(employee, npc, targetLocation, landingTile, fallbackTargetName));
        // The steps after the warp depend on the NPC already being in targetLocation: it is
        // registered there, its route position is tracked from its new tile, the transition is
        // recorded, and the stall state is reset.
        this.EnsureCharacterRegistered(npc, targetLocation);
        this.TrackEmployeeRoutePosition(employee, npc);
        this.RecordEmployeeCommuteTransition(employee, transition);
        this.ResetEmployeeRouteStall(employee);
        // The id is shortened to at most its first 8 characters; Math.Min keeps shorter ids from
        // throwing.
        this.services.Monitor.Log($"COS employee route warp: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, from={current.NameOrUniqueName}, exit={exitTile}, to={targetLocation.NameOrUniqueName}, requested={warp.TargetX},{warp.TargetY}, tile={landingTile}", LogLevel.Info);
        return true;
    }

    /// <summary>
    /// Tries landing tiles in this order: the forward vanilla target tile if it is on the map and
    /// walkable, a walkable tile within 2 of that target, then (except when arriving on the farm)
    /// the target's warp point back to current, or a walkable tile within 2 of that point. It
    /// returns Point.Zero when every option fails.
    /// </summary>
    private Point ResolveEmployeeWarpLandingTile(GameLocation current, GameLocation targetLocation, Warp warp, NPC npc)
    {
        var warpTargetTile = this.services.RuntimeRoutes.ResolveVanillaWarpTargetTile(current, targetLocation, warp);
        if (warpTargetTile != Point.Zero && targetLocation.isTileOnMap(warpTargetTile.ToVector2()) && this.services.Store.IsNpcPathTileWalkable(targetLocation, warpTargetTile, npc))
        {
            return warpTargetTile;
        }

        // The nearby search runs only when the forward target tile resolved; otherwise it would
        // search around (0,0).
        var nearbyWalkable = warpTargetTile == Point.Zero
            ? Point.Zero
            : this.services.RuntimeRoutes.FindNearbyWalkable(targetLocation, warpTargetTile, npc, 2);
        if (nearbyWalkable != Point.Zero)
        {
            return nearbyWalkable;
        }

        // The farm never falls back to a return warp point, so a failed forward landing there
        // fails the whole warp.
        if (ReferenceEquals(targetLocation, Game1.getFarm()))
        {
            return Point.Zero;
        }

        // Fall back to the return warp point only after checking the forward
        // vanilla target tile above.
        var returnWarpTile = targetLocation.getWarpPointTo(current.NameOrUniqueName, npc);
        if (returnWarpTile == Point.Zero)
        {
            return Point.Zero;
        }

        if (targetLocation.isTileOnMap(returnWarpTile.ToVector2()) && this.services.Store.IsNpcPathTileWalkable(targetLocation, returnWarpTile, npc))
        {
            return returnWarpTile;
        }

        return this.services.RuntimeRoutes.FindNearbyWalkable(targetLocation, returnWarpTile, npc, 2);
    }

    /// <summary>
    /// Returns the exit step to take from start toward destination, or null in three cases: already
    /// at the destination (case-insensitive), no usable step found, or a path build was deferred.
    /// Without an employee it skips path checks and only applies the retry filter.
    /// </summary>
    private EmployeeRouteStepState? FindNextEmployeeRouteStep(GameLocation start, GameLocation destination, NPC npc, EmployeeState? employee)
    {
        var startLocationName = start.NameOrUniqueName;
        var destinationName = destination.NameOrUniqueName;
        if (startLocationName.Equals(destinationName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The preferred return location only exists when an employee is passed; with none, no
        // group is marked preferred.
        var preferredNextLocationName = employee is null
            ? null
            : this.GetPreferredEmployeeReturnNextLocation(employee, start);
        var directSteps = this.GetEmployeeAdjacentRouteSteps(start, npc).ToList();
        // Groups exits by next location, drops groups whose hop count to the destination is -1
        // (unreachable), then orders the groups by preferred first, then fewest hops, then name.
        // Inside each group, exits are tried nearest approach tile first, then by exit Y, then X.
        // A next location that is the destination itself scores 0 hops.
        foreach (var candidate in directSteps
            .GroupBy(step => step.NextLocationName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                NextLocationName = group.Key,
                Steps = group
                    .OrderBy(step => Distance(npc.TilePoint, step.ApproachTile))
                    .ThenBy(step => step.ExitTile.Y)
                    .ThenBy(step => step.ExitTile.X)
                    .ToList(),
                IsPreferred = !string.IsNullOrWhiteSpace(preferredNextLocationName)
                    && group.Key.Equals(preferredNextLocationName, StringComparison.OrdinalIgnoreCase),
                GraphDistance = this.GetEmployeeRouteGraphDistance(group.Key, destinationName, npc)
            })
            .Where(candidate => candidate.GraphDistance >= 0)
            .OrderBy(candidate => candidate.IsPreferred ? 0 : 1)
            .ThenBy(candidate => candidate.GraphDistance)
            .ThenBy(candidate => candidate.NextLocationName, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var step in candidate.Steps)
            {
                // Steps that the reciprocal check flags for this employee are skipped before any
                // path search, so none of them is ever returned.
                if (employee is not null && this.IsReciprocalEmployeeCommuteStep(employee, start, npc, step))
                {
                    this.services.Monitor.Log($"COS employee reciprocal commute route rejected: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={employee.Phase}, loc={startLocationName}, exit={step.ExitTile}, next={step.NextLocationName}", LogLevel.Trace);
                    continue;
                }

                // The key includes the NPC's current tile, so a failure recorded from one tile
                // does not hold back the same step when the NPC starts from another tile.
                var candidateRetryKey = this.GetEmployeeRouteStepCandidateKey(start, destination, npc.TilePoint, step);
                if (this.routeStepCandidateFailureRetryTicks.TryGetValue(candidateRetryKey, out var retryTick) && this.services.WorldSimulationClock.Tick < retryTick)
                {
                    continue;
                }

                if (employee is null)
                {
                    return step;
                }

                // A step is accepted only if a path to its approach tile is found. On success the
                // route is prepared right away and any earlier failure entry for this candidate is
                // cleared.
                if (this.TryFindEmployeeRouteCandidatePath(employee, npc, start, step.ApproachTile, "route-step-candidate", out var candidatePath, out _)
                    && candidatePath is not null)
                {
                    this.PrepareEmployeeOutdoorRoute(employee, npc, start, step.ApproachTile, candidatePath);
                    this.routeStepCandidateFailureRetryTicks.Remove(candidateRetryKey);
                    return step;
                }

                // A deferred build returns at once without marking the candidate as failed, so the
                // same candidate can be tried again on a later call.
                if (this.lastEmployeeRoutePathBuildDeferred)
                {
                    return null;
                }

                // Holds the candidate back for 180 ticks; for example, a failure at tick 1000
                // keeps it skipped until tick 1180.
                this.routeStepCandidateFailureRetryTicks[candidateRetryKey] = this.services.WorldSimulationClock.Tick + 180;
            }
        }

        return null;
    }

    /// <summary>
    /// Breadth-first hop count between location names using the same adjacency as route steps. It
    /// returns 0 for the same name and -1 when the destination is unreachable. Because the
    /// destination is detected when it is discovered, A→B→C yields 2: B is queued at 1, and C is
    /// found while expanding B.
    /// </summary>
    private int GetEmployeeRouteGraphDistance(string startLocationName, string destinationLocationName, NPC npc)
    {
        if (startLocationName.Equals(destinationLocationName, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var frontier = new Queue<(string LocationName, int Distance)>();
        // Seeding visited with the start keeps the search from looping back into it through a
        // return warp.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { startLocationName };
        frontier.Enqueue((startLocationName, 0));
        while (frontier.Count > 0)
        {
            var next = frontier.Dequeue();
            var locationName = next.LocationName;
            var distance = next.Distance;
            var location = Game1.getLocationFromName(locationName);
            if (location is null)
            {
                // A queued name that no longer resolves to a location is skipped, not treated as a
                // dead end for the whole search.
                continue;
            }

            foreach (var step in this.GetEmployeeAdjacentRouteSteps(location, npc))
            {
                var adjacentLocationName = step.NextLocationName;
                if (!visited.Add(adjacentLocationName))
                {
                    continue;
                }

                if (adjacentLocationName.Equals(destinationLocationName, StringComparison.OrdinalIgnoreCase))
                {
                    return distance + 1;
                }

                frontier.Enqueue((adjacentLocationName, distance + 1));
            }
        }

        return -1;
    }

    private string GetEmployeeRouteStepCandidateKey(
        GameLocation current,
        GameLocation destination,
        Point startTile,
        EmployeeRouteStepState step)
    {
        // Builds on the per-tile route-step cache key and adds next location, exit and approach
        // tiles, so two exits into the same location get separate retry entries.
        return $"{this.GetEmployeeRouteStepCacheKey(current, destination, startTile)}:next={step.NextLocationName}:exit={step.ExitTile.X},{step.ExitTile.Y}:approach={step.ApproachTile.X},{step.ApproachTile.Y}";
    }

    /// <summary>
    /// Collects exits from four sources, keeping only those with a walkable approach tile, and
    /// removes duplicates with the same next location, exit and approach (case-insensitive). The
    /// result is a lazy query, so the distance ordering uses the NPC's tile at the moment it is
    /// enumerated.
    /// </summary>
    private IEnumerable<EmployeeRouteStepState> GetEmployeeAdjacentRouteSteps(GameLocation location, NPC npc)
    {
        var steps = new List<EmployeeRouteStepState>();

        foreach (var warp in location.warps)
        {
            if (string.IsNullOrWhiteSpace(warp.TargetName))
            {
                continue;
            }

            this.TryAddEmployeeRouteStep(location, warp.TargetName, new Point(warp.X, warp.Y), npc, steps);
        }

        foreach (var door in location.doors.Pairs)
        {
            var doorWarp = location.getWarpFromDoor(door.Key, npc);
            // Prefers the target name of the warp resolved from the door and uses the door's
            // stored value only when no warp resolves.
            var targetName = doorWarp?.TargetName ?? door.Value;
            if (string.IsNullOrWhiteSpace(targetName))
            {
                continue;
            }

            this.TryAddEmployeeRouteStep(location, targetName, door.Key, npc, steps);
        }

        foreach (var building in location.buildings)
        {
            if (!building.HasIndoors())
            {
                continue;
            }

            var indoors = building.GetIndoors();
            if (indoors is not null)
            {
                // A building's interior is reached through its human door point, which is recorded
                // as the exit tile.
                this.TryAddEmployeeRouteStep(location, indoors.NameOrUniqueName, building.getPointForHumanDoor(), npc, steps);
            }
        }

        foreach (var candidate in this.GetCachedEmployeeActionWarpRouteCandidates(location, npc))
        {
            this.TryAddEmployeeRouteStep(location, candidate.NextLocationName, candidate.ExitTile, npc, steps);
        }

        return steps
            .GroupBy(step => $"{step.NextLocationName}:{step.ExitTile.X},{step.ExitTile.Y}:{step.ApproachTile.X},{step.ApproachTile.Y}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(step => step.NextLocationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(step => Distance(npc.TilePoint, step.ApproachTile))
            .ThenBy(step => step.ExitTile.Y)
            .ThenBy(step => step.ExitTile.X);
    }

    /// <summary>
    /// Scans every tile within layer 0's size for a Buildings-layer Action property containing
    /// "Warp" (case-insensitive) that also resolves to a warp with a target. Results are cached per
    /// location name and topology fingerprint, written as 16 hex digits, so a topology change
    /// produces a new key and a fresh scan.
    /// </summary>
    private IReadOnlyList<EmployeeRouteExitCandidate> GetCachedEmployeeActionWarpRouteCandidates(GameLocation location, NPC npc)
    {
        var topologyFingerprint = this.services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        var locationName = location.NameOrUniqueName;
        var key = $"{locationName}:topology={topologyFingerprint:X16}";
        if (this.actionWarpRouteStepCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var candidates = new List<EmployeeRouteExitCandidate>();
        var width = location.map.Layers[0].LayerWidth;
        var height = location.map.Layers[0].LayerHeight;
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                var action = location.doesTileHaveProperty(x, y, "Action", "Buildings");
                if (string.IsNullOrWhiteSpace(action) || !action.Contains("Warp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var candidateExitTile = new Point(x, y);
                var warp = location.getWarpFromDoor(candidateExitTile, npc);
                if (warp is null || string.IsNullOrWhiteSpace(warp.TargetName))
                {
                    continue;
                }

                candidates.Add(new EmployeeRouteExitCandidate(warp.TargetName, candidateExitTile));
            }
        }

        this.actionWarpRouteStepCache[key] = candidates;
        return candidates;
    }

    private void TryAddEmployeeRouteStep(
        GameLocation location,
        string nextLocationName,
        Point exitTile,
        Character character,
        List<EmployeeRouteStepState> steps)
    {
        // An exit at (0,0) is treated as missing, consistent with the Point.Zero sentinel.
        if (string.IsNullOrWhiteSpace(nextLocationName) || exitTile == Point.Zero)
        {
            return;
        }

        var approachTile = this.ResolveEmployeeRouteApproachTile(location, exitTile, character);
        if (approachTile != Point.Zero)
        {
            steps.Add(new EmployeeRouteStepState(nextLocationName, exitTile, approachTile));
        }
    }

    /// <summary>
    /// Returns the first on-map, walkable tile among below, above, right and left of the exit, then
    /// the exit tile itself. For example, exit (10,4) tries (10,5), (10,3), (11,4), (9,4) and
    /// (10,4), in that order.
    /// </summary>
    private Point ResolveEmployeeRouteApproachTile(GameLocation location, Point exitTile, Character character)
    {
        var candidates = new[]
        {
            new Point(exitTile.X, exitTile.Y + 1),
            new Point(exitTile.X, exitTile.Y - 1),
            new Point(exitTile.X + 1, exitTile.Y),
            new Point(exitTile.X - 1, exitTile.Y),
            exitTile
        };

        foreach (var candidate in candidates)
        {
            if (!location.isTileOnMap(candidate.ToVector2()))
            {
                continue;
            }

            if (!this.services.Store.IsNpcPathTileWalkable(location, candidate, character))
            {
                continue;
            }

            return candidate;
        }

        return Point.Zero;
    }

    /// <summary>
    /// Finds a tile near an exit that the employee can path to, and prepares the route there. It
    /// tries an already prepared route to the default tile, then a fresh path to the default tile,
    /// then rings of radius 1 to 4 around the exit. The diagnostic reports tiles checked, the
    /// chosen tile, the radius, elapsed milliseconds, path length and a reason.
    /// </summary>
    private Point ResolveReachableEmployeeApproachTile(
        EmployeeState employee,
        GameLocation location,
        NPC npc,
        Point exitTile,
        Point defaultApproachTile,
        out EmployeeApproachProbeDiagnostic diagnostic)
    {
        // Clears the shared flag so a deferral left over from an earlier call cannot end this
        // probe early.
        this.lastEmployeeRoutePathBuildDeferred = false;
        var stopwatch = Stopwatch.StartNew();
        var checkedTiles = 0;
        var generatedPathCount = 0;
        var routePathFailureReason = string.Empty;
        // Reusing an already prepared route costs no tile checks, so the diagnostic reports 0
        // checked tiles and 0 radius.
        if (defaultApproachTile != Point.Zero
            && this.TryGetPreparedEmployeeOutdoorRoute(employee, npc, location, defaultApproachTile, false, out var preparedPath)
            && preparedPath is not null)
        {
            stopwatch.Stop();
            diagnostic = new EmployeeApproachProbeDiagnostic(0, defaultApproachTile, 0, stopwatch.ElapsedMilliseconds, preparedPath.Count, "prepared-vanilla-path");
            return defaultApproachTile;
        }

        if (defaultApproachTile != Point.Zero
            && location.isTileOnMap(defaultApproachTile.ToVector2())
            && this.services.Store.IsNpcPathTileWalkable(location, defaultApproachTile, npc))
        {
            checkedTiles++;
            if (this.TryFindEmployeeRouteCandidatePath(employee, npc, location, defaultApproachTile, "route-approach-default", out var defaultPath, out routePathFailureReason))
            {
                generatedPathCount = defaultPath?.Count ?? 0;
                if (defaultPath is not null)
                {
                    this.PrepareEmployeeOutdoorRoute(employee, npc, location, defaultApproachTile, defaultPath);
                }

                stopwatch.Stop();
                diagnostic = new EmployeeApproachProbeDiagnostic(checkedTiles, defaultApproachTile, 0, stopwatch.ElapsedMilliseconds, generatedPathCount, "vanilla-path");
                return defaultApproachTile;
            }

            // Stop probing while the path build is deferred.
            if (this.lastEmployeeRoutePathBuildDeferred)
            {
                stopwatch.Stop();
                diagnostic = new EmployeeApproachProbeDiagnostic(checkedTiles, Point.Zero, 0, stopwatch.ElapsedMilliseconds, generatedPathCount, routePathFailureReason);
                return Point.Zero;
            }
        }

        // A default tile that was not accepted is counted as checked at least once, even if it
        // failed the walkability test. It gets a "default-blocked" reason only when no path
        // failure reason was recorded.
        if (defaultApproachTile != Point.Zero)
        {
            if (checkedTiles == 0)
            {
                checkedTiles++;
            }

            if (string.IsNullOrWhiteSpace(routePathFailureReason))
            {
                routePathFailureReason = $"default-blocked {defaultApproachTile}";
            }
        }

        // The box spans exitTile ± radius on both axes, and tiles whose Distance from the exit
        // exceeds the radius are skipped.
        for (var radius = 1; radius <= 4; radius++)
        {
            for (var x = exitTile.X - radius; x <= exitTile.X + radius; x++)
            {
                for (var y = exitTile.Y - radius; y <= exitTile.Y + radius; y++)
                {
                    var candidate = new Point(x, y);
                    if (Distance(candidate, exitTile) > radius)
                    {
                        continue;
                    }

                    checkedTiles++;
                    if (!location.isTileOnMap(candidate.ToVector2()))
                    {
                        // The reason is overwritten by each rejected tile, so the final diagnostic
                        // only reports the last rejection.
                        routePathFailureReason = $"off-map {candidate}";
                        continue;
                    }

                    if (!this.services.Store.IsNpcPathTileWalkable(location, candidate, npc))
                    {
                        routePathFailureReason = $"blocked {candidate}";
                        continue;
                    }

                    if (this.TryFindEmployeeRouteCandidatePath(employee, npc, location, candidate, $"route-approach-radius-{radius}", out var candidatePath, out routePathFailureReason))
                    {
                        generatedPathCount = candidatePath?.Count ?? 0;
                        if (candidatePath is not null)
                        {
                            this.PrepareEmployeeOutdoorRoute(employee, npc, location, candidate, candidatePath);
                        }

                        stopwatch.Stop();
                        diagnostic = new EmployeeApproachProbeDiagnostic(checkedTiles, candidate, radius, stopwatch.ElapsedMilliseconds, generatedPathCount, "vanilla-path");
                        return candidate;
                    }

                    // Stop probing while the path build is deferred.
                    if (this.lastEmployeeRoutePathBuildDeferred)
                    {
                        stopwatch.Stop();
                        diagnostic = new EmployeeApproachProbeDiagnostic(checkedTiles, Point.Zero, radius, stopwatch.ElapsedMilliseconds, generatedPathCount, routePathFailureReason);
                        return Point.Zero;
                    }
                }
            }
        }

        stopwatch.Stop();
        // On exhaustion the diagnostic reports radius 4, the largest ring tried.
        diagnostic = new EmployeeApproachProbeDiagnostic(checkedTiles, Point.Zero, 4, stopwatch.ElapsedMilliseconds, generatedPathCount, routePathFailureReason);
        return Point.Zero;
    }

    /// <summary>
    /// The stored source location is only honoured on the in-game day the commute started; on any
    /// other day, or with a blank name, this returns null.
    /// </summary>
    private GameLocation? ResolveCommuteSourceLocation(EmployeeState employee)
    {
        return employee.CommuteStartDay == Game1.Date.TotalDays && !string.IsNullOrWhiteSpace(employee.CommuteSourceLocationName)
            ? Game1.getLocationFromName(employee.CommuteSourceLocationName)
            : null;
    }

    /// <summary>
    /// Follows the same same-day rule as ResolveCommuteSourceLocation, so a route location saved on
    /// an earlier day is ignored.
    /// </summary>
    private GameLocation? ResolveEmployeeRouteLocation(EmployeeState employee)
    {
        return employee.CommuteStartDay == Game1.Date.TotalDays && !string.IsNullOrWhiteSpace(employee.RouteLocationName)
            ? Game1.getLocationFromName(employee.RouteLocationName)
            : null;
    }

    /// <summary>
    /// Records location, tile and tick only in the listed phases; in any other phase the last
    /// recorded position stays unchanged and ConfigureRuntimeNpc is not called.
    /// </summary>
    private void TrackEmployeeRoutePosition(EmployeeState employee, NPC npc)
    {
        if (npc.currentLocation is null)
        {
            return;
        }

        var shouldTrackRoute = employee.Phase is "walking_store_door"
            or "walking_work"
            or "walking_warehouse"
            or "walking_shelf"
            or "eating"
            or "sleeping"
            or "wandering"
            or "chatting"
            or "helping_customer"
            or "commenting"
            or "restocking"
            or "cashiering"
            or "returning_home";
        if (!shouldTrackRoute)
        {
            return;
        }

        employee.RouteLocationName = npc.currentLocation.NameOrUniqueName;
        employee.RouteTile = npc.TilePoint;
        employee.RouteUpdatedTick = this.services.WorldSimulationClock.Tick;
        this.services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
    }

    /// <summary>
    /// Random.Next excludes its upper bound, so by default x is drawn from 1 to width-2; a width of
    /// 20 gives Next(1,19), which is 1..18. Math.Max keeps each range non-empty on tiny maps. Up to
    /// 80 draws gather at most RandomWalkPathCandidateLimit distinct, filtered tiles, which are
    /// then tried in draw order.
    /// </summary>
    private Point FindRandomWalkableTile(GameLocation location, NPC npc, EmployeeState employee, bool requireIndoorAmbientSafety = false, bool rejectCashierStations = false)
    {
        var width = location.map.Layers[0].LayerWidth;
        var height = location.map.Layers[0].LayerHeight;
        var minimumX = 1;
        var minimumY = 1;
        var maximumX = Math.Max(2, width - 1);
        var maximumY = Math.Max(2, height - 1);
        // The narrower indoor bounds apply only to indoor maps larger than 4×4 tiles when ambient
        // safety is requested.
        if (!location.IsOutdoors && requireIndoorAmbientSafety && width > 4 && height > 4)
        {
            minimumX = 2;
            minimumY = 2;
            maximumX = Math.Max(minimumX + 1, width - 1 - IndoorBoundaryBufferTiles);
            maximumY = Math.Max(minimumY + 1, height - 1 - IndoorBoundaryBufferTiles);
        }

        var candidates = new List<Point>(RandomWalkPathCandidateLimit);
        var checkedCandidates = new HashSet<Point>();
        for (var attempt = 0; attempt < 80 && candidates.Count < RandomWalkPathCandidateLimit; attempt++)
        {
            var candidate = new Point(this.random.Next(minimumX, maximumX), this.random.Next(minimumY, maximumY));
            if (candidate == npc.TilePoint)
            {
                continue;
            }

            if (!checkedCandidates.Add(candidate))
            {
                continue;
            }

            if (requireIndoorAmbientSafety && !this.IsIndoorAmbientTileSafe(location, candidate))
            {
                continue;
            }

            if (rejectCashierStations && this.IsCashierStandTile(location, candidate))
            {
                continue;
            }

            if (!location.IsOutdoors && !this.HasIndoorFloorTile(location, candidate))
            {
                continue;
            }

            // Indoor tiles use the employee-aware indoor availability check; outdoor tiles use the
            // runtime check with employee occupancy enabled and this employee's id passed in.
            var walkable = !location.IsOutdoors
                ? this.IsIndoorEmployeeTileAvailable(employee, npc, location, candidate)
                : this.services.RuntimeRoutes.IsRuntimeNpcTileAvailable(location, candidate, npc, null, employee.Id, skipEmployeeOccupancyCheck: false);
            if (!walkable)
            {
                continue;
            }

            candidates.Add(candidate);
        }

        foreach (var candidate in candidates)
        {
            // Returns the first candidate whose random-walk route could be prepared; candidates
            // that fail are simply passed over.
            if (this.TryPrepareRandomWalkRoute(employee, npc, location, candidate))
            {
                return candidate;
            }

            // A deferred path build stops the whole search and returns Point.Zero instead of
            // trying the remaining candidates.
            if (this.lastEmployeeRoutePathBuildDeferred)
            {
                return Point.Zero;
            }
        }

        return Point.Zero;
    }
}
