/*
 * Decides whether an employee NPC can reach a tile, and finds stand tiles beside targets, inside
 * store areas and near a point, with indoor tile rules that depend on the employee's role and
 * phase. Most searches call CanRouteEmployeeTo for each candidate. That call resets the shared
 * lastEmployeeRoutePathBuildDeferred flag and sets it again when the static reachability probe is
 * deferred, and several searches stop at that point so the caller can tell "try later" from
 * "unreachable". Routes that are built early, or found while probing, are cached in
 * preparedRandomWalkRoutes under the employee id. TryTakePreparedRandomWalkRoute consumes a cached
 * route only while the location, start tile and target still match. Tile checks return short
 * reason codes, where "ok" means usable, so the same logic serves both the yes/no callers and the
 * debug logging.
 */
using StardewModdingAPI;
using StardewValley;
using System.Diagnostics;
using StardewValley.Pathfinding;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using PathFindController = StardewValley.Pathfinding.PathFindController;
using NPC = StardewValley.NPC;
using Object = StardewValley.Object;
using Character = StardewValley.Character;
using GameLocation = StardewValley.GameLocation;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Point = Microsoft.Xna.Framework.Point;
using SdvFarmer = StardewValley.Farmer;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Builds a path controller to target and caches it for later, returning false if the route is
    /// deferred, unreachable or empty, or if any indoor step is blocked; a cheap static probe runs
    /// before the budgeted controller build.
    /// </summary>
    private bool TryPrepareRandomWalkRoute(EmployeeState employee, NPC npc, GameLocation location, Point target)
    {
        // Both shared fields are cleared first, so callers only ever read values from this attempt
        // and never stale ones from an earlier route.
        lastEmployeeRoutePathBuildDeferred = false;
        lastPreparedRandomWalkPathWork = default;
        StaticRouteReachability staticReachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, npc.TilePoint, target);
        // A deferred probe sets the flag and returns false, which tells callers to retry later
        // instead of treating the target as unreachable.
        if (staticReachability == StaticRouteReachability.Deferred)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            return false;
        }
        if (staticReachability == StaticRouteReachability.Unreachable)
        {
            return false;
        }
        // The controller is built under the Employee budget domain, and
        // HasEmployeeRoutePathBuildCapacity() decides at call time whether the build may spend
        // effort now.
        bool routeCreated = services.RuntimeRoutes.TryCreateBudgetedController(
            npc,
            location,
            target,
            npc.FacingDirection,
            out PathFindController? controller,
            out string reason,
            out RuntimePathWork pathWork,
            SharedSimulationBudgetDomain.Employee,
            HasEmployeeRoutePathBuildCapacity(),
            10000,
            employeeId: employee.Id,
            npcSchedule: true);
        // The path work is stored and recorded even when the route is rejected below, so the cost
        // of a failed build still appears in the statistics.
        lastPreparedRandomWalkPathWork = pathWork;
        RecordEmployeeRoutePathWork(employee, npc, location, "indoor-route-prepare", pathWork);
        // The per-step indoor check runs only indoors; outdoor routes are accepted once the
        // controller has a non-empty path. The out reason is overwritten here and is not reported
        // further.
        if (!routeCreated
            || controller?.pathToEndPoint is null
            || controller.pathToEndPoint.Count <= 0
            || (!location.IsOutdoors
                && !IsIndoorPathAvailable(npc, location, controller.pathToEndPoint, out reason)))
        {
            return false;
        }

        // Any earlier prepared route for this employee is replaced. The current tile is stored so
        // the take step can reject the route if the NPC has moved since.
        preparedRandomWalkRoutes[employee.Id] = new PreparedEmployeeRoute(
            location.NameOrUniqueName,
            npc.TilePoint,
            target,
            controller);
        return true;
    }

    /// <summary>
    /// Hands out a cached route only if it was prepared in this location, from the NPC's current
    /// tile, to the same target, and still has a path. Remove runs first, so a cached entry that
    /// doesn't match is discarded anyway and can't be used later.
    /// </summary>
    private bool TryTakePreparedRandomWalkRoute(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        int facing,
        out PathFindController? controller)
    {
        controller = null;
        if (!preparedRandomWalkRoutes.Remove(employee.Id, out PreparedEmployeeRoute prepared)
            || !prepared.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || prepared.StartTile != npc.TilePoint
            || prepared.TargetTile != target
            || prepared.Controller.pathToEndPoint is null
            || prepared.Controller.pathToEndPoint.Count <= 0)
        {
            return false;
        }

        // The final facing is applied when the route is taken, because preparation doesn't know
        // which way the employee should face on arrival.
        prepared.Controller.finalFacingDirection = facing;
        controller = prepared.Controller;
        return true;
    }

    /// <summary>
    /// True only while the employee is in the given phase (compared case-insensitively), targets
    /// the same tile, and has a live controller in this same location object with steps left; a
    /// finished or empty controller counts as not current.
    /// </summary>
    private bool IsEmployeeCurrentTarget(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase)
    {
        return employee.TargetTile == target
            && employee.Phase.Equals(phase, StringComparison.OrdinalIgnoreCase)
            && npc.controller is not null
            && ReferenceEquals(npc.controller.location, location)
            && npc.controller.pathToEndPoint is not null
            && npc.controller.pathToEndPoint.Count > 0;
    }

    /// <summary>
    /// Tries the four orthogonal neighbours of target in random order and returns the first one the
    /// employee can route to. Point.Zero means no neighbour was found, and CanRouteEmployeeTo
    /// always rejects Point.Zero, so it can't be confused with a real result.
    /// </summary>
    private Point FindAdjacentWalkable(
        GameLocation location,
        Point target,
        NPC npc,
        EmployeeState employee,
        Func<GameLocation, Point, bool>? isCandidateAllowed = null)
    {
        Point[] candidates =
        {
            new(target.X, target.Y + 1),
            new(target.X, target.Y - 1),
            new(target.X + 1, target.Y),
            new(target.X - 1, target.Y)
        };

        foreach (Point candidate in candidates.OrderBy(_ => random.Next()))
        {
            if (isCandidateAllowed is not null && !isCandidateAllowed(location, candidate))
            {
                continue;
            }
            if (CanRouteEmployeeTo(employee, npc, location, candidate, npc.FacingDirection))
                return candidate;
            // A deferred probe ends the search at once and leaves the flag set for the caller, so
            // no budget is spent on the remaining neighbours.
            if (lastEmployeeRoutePathBuildDeferred)
            {
                return Point.Zero;
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Orders the four neighbours of a chest: tiles inside the warehouse come first, then lower Y,
    /// then lower X. Example: chest (5,5) with only (5,6) and (4,5) inside gives (4,5), (5,6),
    /// (5,4), (6,5).
    /// </summary>
    private IReadOnlyList<Point> GetWarehousePickupTileCandidates(Rectangle warehouseBounds, Point chestTile)
    {
        Point[] candidates =
        {
            new(chestTile.X, chestTile.Y + 1),
            new(chestTile.X, chestTile.Y - 1),
            new(chestTile.X + 1, chestTile.Y),
            new(chestTile.X - 1, chestTile.Y)
        };

        return candidates
            .OrderBy(candidate => warehouseBounds.Contains(candidate.X, candidate.Y) ? 0 : 1)
            .ThenBy(candidate => candidate.Y)
            .ThenBy(candidate => candidate.X)
            .ToArray();
    }

    /// <summary>
    /// Orders shelf stand tiles by the store's priority for that shelf, then by distance from the
    /// route start. Y and X break the remaining ties so the order is deterministic.
    /// </summary>
    private IReadOnlyList<Point> GetShelfRestockStandTileCandidates(
        GameLocation location,
        ShelfState shelf,
        NPC npc,
        Point routeStart)
    {
        return services.Store.GetShelfStandTiles(shelf, location, npc)
            .OrderBy(candidate => services.Store.GetShelfStandPriority(shelf, candidate))
            .ThenBy(candidate => Distance(candidate, routeStart))
            .ThenBy(candidate => candidate.Y)
            .ThenBy(candidate => candidate.X)
            .ToArray();
    }

    /// <summary>
    /// Checks, from cheapest to most costly, whether a path exists from start to target, giving a
    /// three-way result plus a reason string for logs. Off-map endpoints fail at once, and start
    /// equal to target counts as reachable with no search.
    /// </summary>
    private RestockPathProbeResult ProbeRestockPath(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point start,
        Point target,
        string stage,
        out string reason)
    {
        if (!location.isTileOnMap(start.ToVector2()))
        {
            reason = $"start-off-map {start}";
            return RestockPathProbeResult.Unreachable;
        }

        if (!location.isTileOnMap(target.ToVector2()))
        {
            reason = $"target-off-map {target}";
            return RestockPathProbeResult.Unreachable;
        }

        if (start == target)
        {
            reason = $"ok count=1 current-tile";
            return RestockPathProbeResult.Reachable;
        }

        StaticRouteReachability reachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, start, target);
        if (reachability == StaticRouteReachability.Deferred)
        {
            reason = "static-reachability-deferred";
            return RestockPathProbeResult.BudgetDeferred;
        }
        if (reachability == StaticRouteReachability.Unreachable)
        {
            reason = $"static-unreachable from={start} target={target}";
            return RestockPathProbeResult.Unreachable;
        }

        // The timestamp is taken just before the budgeted search, so the slow-probe warning
        // measures only the pathfinding.
        long attemptStarted = Stopwatch.GetTimestamp();
        services.RuntimeRoutes.TryFindBudgetedVanillaPathFrom(
            npc,
            location,
            start,
            target,
            out Stack<Point>? path,
            out string pathReason,
            out RuntimePathWork pathWork,
            SharedSimulationBudgetDomain.Employee,
            HasEmployeeRoutePathBuildCapacity(),
            10000,
            employeeId: employee.Id);
        RecordEmployeeRoutePathWork(employee, npc, location, "restock-plan-" + stage, pathWork);
        // A deferred search returns before the timing check, so probes that skip work because of
        // the budget are never logged as slow.
        if (pathWork.Deferred)
        {
            reason = "route-budget-deferred";
            return RestockPathProbeResult.BudgetDeferred;
        }
        // Stopwatch ticks are converted to milliseconds, and Math.Max keeps the value from going
        // negative. Example: Frequency 10,000,000 and 300,000 elapsed ticks give 30 ms, which
        // reaches the 25 ms warning threshold.
        long attemptElapsedMs = Math.Max(0L, Stopwatch.GetTimestamp() - attemptStarted) * 1000L / Stopwatch.Frequency;
        if (attemptElapsedMs >= 25)
        {
            LogEmployeeRestockDebug(
                employee,
                "path-probe-slow",
                $"stage={stage}, elapsedMs={attemptElapsedMs}, loc={location.NameOrUniqueName}, from={start}, target={target}, pathCount={path?.Count.ToString() ?? "null"}",
                LogLevel.Warn,
                EmployeeRestockPlanCheckIntervalTicks);
        }

        if (path is null || path.Count <= 0)
        {
            // An empty pathReason from the finder is replaced with one that names both endpoints.
            reason = string.IsNullOrWhiteSpace(pathReason) ? $"path-failed from={start} target={target}" : pathReason;
            return RestockPathProbeResult.Unreachable;
        }

        // Last() enumerates the stack in pop order, so it checks the bottom element, the tile that
        // would be popped last.
        if (!location.isTileOnMap(path.Last().ToVector2()))
        {
            reason = $"path-end-off-map end={path.Last()} count={path.Count}";
            return RestockPathProbeResult.Unreachable;
        }

        // Every step must pass the indoor tile rules; outdoors this check always passes.
        if (!IsIndoorPathAvailable(npc, location, path, out string blockedReason))
        {
            reason = "path-blocked " + blockedReason;
            return RestockPathProbeResult.Unreachable;
        }

        reason = $"ok count={path.Count} from={start} target={target}";
        return RestockPathProbeResult.Reachable;
    }

    /// <summary>
    /// Lower numbers restock first: Vegetable 0 sorts ahead of Fish 2 and Artisan 4, and every
    /// category not listed shares the last place, 7.
    /// </summary>
    private static int GetRestockCategoryPriority(CosItemCategory category)
    {
        return category switch
        {
            CosItemCategory.Vegetable => 0,
            CosItemCategory.Fruit => 1,
            CosItemCategory.Fish => 2,
            CosItemCategory.Food => 3,
            CosItemCategory.Artisan => 4,
            CosItemCategory.Artifact => 5,
            CosItemCategory.Weapon => 6,
            _ => 7
        };
    }

    /// <summary>
    /// Tries the neighbours of target in a fixed order (below, above, right, left) and routes to
    /// each one with the facing that looks back at target. On failure, tile stays Point.Zero and
    /// facing stays 2.
    /// </summary>
    private bool TryFindFacingAdjacentWalkable(GameLocation location, Point target, NPC npc, EmployeeState employee, out Point tile, out int facing, Func<Point, bool>? isCandidateAllowed = null)
    {
        tile = Point.Zero;
        facing = 2;
        Point[] candidates =
        {
            new(target.X, target.Y + 1),
            new(target.X, target.Y - 1),
            new(target.X + 1, target.Y),
            new(target.X - 1, target.Y)
        };

        foreach (Point candidate in candidates)
        {
            int candidateFacing = GetFacingTowardTile(candidate, target, 2);
            if (isCandidateAllowed is not null && !isCandidateAllowed(candidate))
            {
                continue;
            }
            if (CanRouteEmployeeTo(employee, npc, location, candidate, candidateFacing))
            {
                tile = candidate;
                facing = candidateFacing;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a direction in Stardew's convention (0 up, 1 right, 2 down, 3 left), using the
    /// larger axis and giving diagonal ties to the vertical axis. Example: (3,4) to (5,4) gives 1,
    /// and (3,4) to (4,5) gives 2 because |dx| equals |dy|.
    /// </summary>
    private int GetFacingTowardTile(Point from, Point to, int fallback)
    {
        int dx = to.X - from.X;
        int dy = to.Y - from.Y;
        if (dx == 0 && dy == 0)
        {
            return fallback;
        }

        if (Math.Abs(dx) > Math.Abs(dy))
        {
            return dx > 0 ? 1 : 3;
        }

        return dy > 0 ? 2 : 0;
    }

    /// <summary>
    /// Walks the group's areas in the order the store returns them and, in each, looks for the
    /// reachable tile closest to the area centre; the first success wins. On failure, tile is
    /// Point.Zero.
    /// </summary>
    private bool TryFindAreaStandTile(
        GameLocation location,
        string groupId,
        EmployeeState employee,
        NPC npc,
        out Point tile,
        Func<Point, bool>? isCandidateAllowed = null)
    {
        tile = Point.Zero;
        foreach (StoreAreaState area in services.Store.GetAreasByGroup(location.NameOrUniqueName, groupId))
        {
            Rectangle bounds = StoreService.GetAreaBounds(area);
            Point preferred = new(bounds.Center.X, bounds.Center.Y);
            if (TryFindReachableAreaTile(location, bounds, preferred, employee, npc, npc.FacingDirection, out tile, isCandidateAllowed))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the tiles of bounds that lie on the map, keeping only floor tiles indoors, then
    /// tries them nearest to preferred first, breaking ties at random.
    /// </summary>
    private bool TryFindReachableAreaTile(
        GameLocation location,
        Rectangle bounds,
        Point preferred,
        EmployeeState employee,
        NPC npc,
        int facing,
        out Point tile,
        Func<Point, bool>? isCandidateAllowed = null)
    {
        tile = Point.Zero;
        // Bounds are clamped to the size of the first map layer, and Right and Bottom are
        // exclusive. Example: Left -2 with Width 5 gives x = 0..2; an area fully off the map is
        // rejected by the check below.
        int minX = Math.Max(0, bounds.Left);
        int minY = Math.Max(0, bounds.Top);
        int maxX = Math.Min(location.map.Layers[0].LayerWidth, bounds.Right);
        int maxY = Math.Min(location.map.Layers[0].LayerHeight, bounds.Bottom);
        if (maxX <= minX || maxY <= minY)
        {
            return false;
        }

        List<Point> candidates = new();
        for (int x = minX; x < maxX; x++)
        {
            for (int y = minY; y < maxY; y++)
            {
                Point candidate = new(x, y);
                if (location.IsOutdoors || HasIndoorFloorTile(location, candidate))
                {
                    candidates.Add(candidate);
                }
            }
        }

        foreach (Point candidate in candidates
            .OrderBy(candidate => Distance(candidate, preferred))
            .ThenBy(_ => random.Next()))
        {
            if (isCandidateAllowed is not null && !isCandidateAllowed(candidate))
            {
                continue;
            }
            if (!CanRouteEmployeeTo(employee, npc, location, candidate, facing))
            {
                // When a probe is deferred, the whole search gives up rather than trying farther
                // tiles, and the flag stays set for the caller.
                if (lastEmployeeRoutePathBuildDeferred)
                {
                    return false;
                }

                continue;
            }

            tile = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns target if the employee can reach it. Otherwise it scans square rings of radius 1 to
    /// 6, keeps tiles within Distance radius that are walkable and reachable, and returns the
    /// closest tile from the first radius that finds any; Point.Zero means nothing was found.
    /// </summary>
    private Point FindReachableNearbyWalkable(
        GameLocation location,
        Point target,
        EmployeeState employee,
        NPC npc,
        int facing)
    {
        if (CanRouteEmployeeTo(employee, npc, location, target, facing))
        {
            return target;
        }

        for (int radius = 1; radius <= 6; radius++)
        {
            List<Point> candidates = new();
            // Each square spans the whole block around target, so tiles from smaller radii are
            // tested again at larger ones.
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    bool indoorWalkable = location.IsOutdoors || HasIndoorFloorTile(location, candidate);
                    if (Distance(candidate, target) <= radius
                        && indoorWalkable
                        && CanRouteEmployeeTo(employee, npc, location, candidate, facing))
                    {
                        candidates.Add(candidate);
                    }
                    else if (lastEmployeeRoutePathBuildDeferred)
                    {
                        return candidates.Count > 0
                            ? candidates.OrderBy(candidate => Distance(candidate, target)).First()
                            : Point.Zero;
                    }
                }
            }

            if (candidates.Count > 0)
            {
                return candidates.OrderBy(candidate => Distance(candidate, target)).First();
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Gates a move on the tile rules, then on static reachability; only Reachable returns true.
    /// Deferred also returns false but sets the shared flag. phaseOverride lets a caller test a
    /// phase other than the employee's current one.
    /// </summary>
    private bool CanRouteEmployeeTo(EmployeeState employee, NPC npc, GameLocation location, Point target, int facing, string? phaseOverride = null)
    {
        lastEmployeeRoutePathBuildDeferred = false;
        // Point.Zero is the "none" sentinel of the search helpers, so it is never routable.
        if (target == Point.Zero)
        {
            return false;
        }

        if (IsAtTile(npc, target))
        {
            return true;
        }

        // With a null employee, IsIndoorEmployeeMove is false and the other branch rejects it as
        // well, so a null employee can pass only through the at-tile check above.
        string phase = phaseOverride ?? employee?.Phase ?? "";
        if (IsIndoorEmployeeMove(employee, location, phase))
        {
            if (employee is null || !IsIndoorEmployeeTileAvailableForPhase(employee, npc, location, target, phase))
            {
                return false;
            }
        }
        else if (employee is null || !services.RuntimeRoutes.IsRuntimeNpcTileAvailable(location, target, npc, employeeId: employee.Id))
        {
            return false;
        }

        // The probe starts from the NPC's current tile, not from the start of any prepared route.
        StaticRouteReachability reachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, npc.TilePoint, target);
        if (reachability == StaticRouteReachability.Deferred)
        {
            lastEmployeeRoutePathBuildDeferred = true;
        }
        return reachability == StaticRouteReachability.Reachable;
    }

    /// <summary>
    /// Indoor work-location moves use the phase-aware store rules. Walking to the store door or
    /// returning home uses the general runtime tile check, even inside the work location.
    /// </summary>
    private bool IsIndoorEmployeeMove(EmployeeState? employee, GameLocation location, string phase)
    {
        return employee is not null
            && !location.IsOutdoors
            && employee.WorkLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && !phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase)
            && !phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the strict defaults: no unreserved shelf or cashier stands and no occupied tiles.
    /// </summary>
    private bool IsIndoorEmployeeTileAvailable(EmployeeState employee, Character character, GameLocation location, Point target)
    {
        return DescribeIndoorEmployeeTileAvailability(employee, character, location, target).Equals("ok", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsIndoorEmployeeTileAvailableForPhase(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase)
    {
        return DescribeIndoorEmployeeTileAvailabilityForPhase(employee, npc, location, target, phase)
            .Equals("ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A cashier-like employee heading to a register stand while walking to work or cashiering is
    /// checked only by the cashier rules. Warehouse and shelf walks pass one flag for both the
    /// shelf and the cashier stand allowances.
    /// </summary>
    private string DescribeIndoorEmployeeTileAvailabilityForPhase(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase)
    {
        if (IsCashierStationMove(employee, location, target, phase))
        {
            return DescribeCashierWorkTileAvailability(npc, location, target);
        }

        bool allowUnreservedShelfStand = phase.Equals("walking_warehouse", StringComparison.OrdinalIgnoreCase)
            || phase.Equals("walking_shelf", StringComparison.OrdinalIgnoreCase);
        return DescribeIndoorEmployeeTileAvailability(employee, npc, location, target, allowUnreservedShelfStand, allowUnreservedShelfStand);
    }

    /// <summary>
    /// Runs its checks from cheap map tests to store and runtime lookups, and returns the code of
    /// the first one that fails; "ok" comes back only when every check passes.
    /// </summary>
    private string DescribeIndoorEmployeeTileAvailability(
        EmployeeState employee,
        Character character,
        GameLocation location,
        Point target,
        bool allowUnreservedShelfStand = false,
        bool allowUnreservedCashierStand = false,
        bool allowOccupiedTiles = false)
    {
        if (target == Point.Zero)
        {
            return "target-zero";
        }

        if (!location.isTileOnMap(target.ToVector2()))
        {
            return "off-map";
        }

        if (!location.IsOutdoors && !HasIndoorFloorTile(location, target))
        {
            return "no-indoor-floor";
        }

        // Register stand tiles are kept free for cashier and pet_manager roles unless the caller
        // allows them.
        if (!allowUnreservedCashierStand && !IsCashierLikeRole(employee) && IsCashierStandTile(location, target))
        {
            return "cashier-station";
        }

        if (IsEmployeeTileBlockingCustomerFlow(location, target, character as NPC, allowUnreservedShelfStand))
        {
            return "customer-flow";
        }

        if (!services.Store.IsNpcPathTileWalkable(location, target, character))
        {
            return "tile-blocked collision=" + services.RuntimeRoutes.DescribeTileCollision(location, target, character);
        }

        if (!IsIndoorPhysicalMoveTileWalkable(location, target, character))
        {
            return "tile-blocked physical=" + services.RuntimeRoutes.DescribeTileCollision(location, target, character);
        }

        // The NPC's own current tile is accepted before the reservation check, so its own
        // reservation can't block it.
        if (character is NPC npc && IsAtTile(npc, target))
        {
            return "ok";
        }

        // allowOccupiedTiles: a tile another runtime NPC holds still counts as available.
        if (!allowOccupiedTiles && character is NPC reservationNpc && services.RuntimeRoutes.IsRuntimeNpcTileReserved(location.NameOrUniqueName, target, reservationNpc.Name, employeeId: employee?.Id))
        {
            return "runtime-reserved";
        }

        return "ok";
    }

    /// <summary>
    /// A null employee counts as not cashier-like; role names are compared case-insensitively.
    /// </summary>
    private bool IsCashierLikeRole(EmployeeState? employee)
    {
        return employee is not null
            && (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase)
                || employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans every register in the location and compares target with each register's station tile,
    /// so the cost grows with the number of registers.
    /// </summary>
    private bool IsCashierStandTile(GameLocation location, Point target)
    {
        foreach (ShelfState register in services.Store.GetRegistersForLocation(location.NameOrUniqueName))
        {
            Rectangle footprint = services.Store.GetShelfFootprintTiles(register);
            if (GetCashierStationCandidate(register, footprint).Tile == target)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsCashierStationMove(EmployeeState? employee, GameLocation location, Point target, string phase)
    {
        return IsCashierLikeRole(employee)
            && (phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                || phase.Equals("cashiering", StringComparison.OrdinalIgnoreCase))
            && IsCashierStandTile(location, target);
    }

    /// <summary>
    /// Describes why an unbudgeted search from the NPC's current tile would succeed or fail, for
    /// diagnostics; the NPC must be in this exact location object. Unlike the restock probe, it
    /// checks blocked steps before checking that the path end is on the map.
    /// </summary>
    private string DescribeVanillaPathAvailability(NPC npc, GameLocation location, Point target)
    {
        if (!ReferenceEquals(npc.currentLocation, location))
        {
            return $"wrong-location current={npc.currentLocation?.NameOrUniqueName ?? "-"}";
        }

        if (!location.isTileOnMap(npc.TilePoint.ToVector2()))
        {
            return $"start-off-map from={npc.TilePoint}";
        }

        if (!location.isTileOnMap(target.ToVector2()))
        {
            return "target-off-map";
        }

        bool foundPath = services.RuntimeRoutes.TryFindVanillaPath(
            npc,
            location,
            target,
            out Stack<Point>? path,
            out string probeReason);
        if (!foundPath || path is null)
        {
            return string.IsNullOrWhiteSpace(probeReason)
                ? $"path-null from={npc.TilePoint}"
                : probeReason;
        }

        if (path.Count == 0)
        {
            return $"path-empty from={npc.TilePoint}";
        }

        if (!IsIndoorPathAvailable(npc, location, path, out string blockedReason))
        {
            return "path-blocked " + blockedReason;
        }

        if (!location.isTileOnMap(path.Last().ToVector2()))
        {
            return $"path-end-off-map end={path.Last()} count={path.Count}";
        }

        return $"ok count={path.Count}";
    }

    /// <summary>
    /// Probes a path and, on success, caches it as a prepared route, so a later
    /// TryTakePreparedRandomWalkRoute can reuse it without searching again. Standing on target
    /// returns true and caches nothing.
    /// </summary>
    private bool CanReachWithVanillaPath(EmployeeState employee, NPC npc, GameLocation location, Point target)
    {
        if (!ReferenceEquals(npc.currentLocation, location) || !location.isTileOnMap(npc.TilePoint.ToVector2()))
        {
            return false;
        }

        if (npc.TilePoint == target)
        {
            return true;
        }

        if (!TryFindEmployeeRouteCandidatePath(employee, npc, location, target, "indoor-route-probe", out Stack<Point>? path, out string reason))
        {
            return false;
        }

        // The out reason from the step check overwrites the probe reason and is not used after
        // this point.
        if (path is not null
            && path.Count > 0
            && location.isTileOnMap(path.Last().ToVector2())
            && IsIndoorPathAvailable(npc, location, path, out reason))
        {
            return PrepareProbedEmployeePath(employee, npc, location, target, path);
        }

        return false;
    }

    /// <summary>
    /// Wraps the probed stack in a new controller with nonDestructivePathing and NPCSchedule set.
    /// It replaces any earlier prepared route and always returns true.
    /// </summary>
    private bool PrepareProbedEmployeePath(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        Stack<Point> path)
    {
        PathFindController controller = new(path, location, npc, target)
        {
            nonDestructivePathing = true,
            NPCSchedule = true
        };
        preparedRandomWalkRoutes[employee.Id] = new PreparedEmployeeRoute(
            location.NameOrUniqueName,
            npc.TilePoint,
            target,
            controller);
        return true;
    }

    private bool PrepareProbedEmployeeController(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        PathFindController? controller)
    {
        // A controller without steps is rejected, so only controllers with a non-empty path are
        // ever cached.
        if (controller?.pathToEndPoint is null || controller.pathToEndPoint.Count <= 0)
        {
            return false;
        }

        preparedRandomWalkRoutes[employee.Id] = new PreparedEmployeeRoute(
            location.NameOrUniqueName,
            npc.TilePoint,
            target,
            controller);
        return true;
    }

    /// <summary>
    /// Checks every path step against the indoor step rules and reports the first failing step as
    /// "step=… reason=…". It skips the tile the NPC stands on, passes outdoor locations without
    /// checking, and returns true for an empty path.
    /// </summary>
    private bool IsIndoorPathAvailable(NPC npc, GameLocation location, IEnumerable<Point> path, out string reason)
    {
        reason = "";
        if (location.IsOutdoors)
        {
            return true;
        }

        foreach (Point tile in path)
        {
            if (!IsAtTile(npc, tile))
            {
                string stepAvailability = DescribeIndoorPathStepAvailability(npc, location, tile);
                if (!stepAvailability.Equals("ok", StringComparison.OrdinalIgnoreCase))
                {
                    reason = $"step={tile} reason={stepAvailability}";
                    return false;
                }
            }
        }

        return true;
    }
}
