/*
 * Drives the small in-store behaviours of employee NPCs: leisure animations, wandering, chatting
 * with another employee, approaching a customer and visiting a shelf. It also contains the move
 * logic those behaviours share, plus repairs for an employee left in a bad indoor state.
 * MoveEmployeeTo and MoveIndoorEmployeeTo are meant to be called again on later ticks: they return
 * true only once the NPC stands on the target with no controller, and otherwise queue or keep a
 * PathFindController and return false. Employee.TargetTile, Phase and NextRoutineTick, together
 * with npc.controller, form the state every method here reads and rewrites. The meal, rest and
 * route dictionaries hold per-employee assignments that the repair path releases.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.GameData;
using StardewValley.Menus;
using StardewValley.Characters;
using StardewValley.Pathfinding;
using StardewValley.TokenizableStrings;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Picks one leisure animation for the employee's real NPC and plays it at once through the
    /// game's route end-behavior delegate. It returns false when no animation could start, so the
    /// caller can fall back to another routine.
    /// </summary>
    private bool TryPlayEmployeeLeisureAnimation(EmployeeState employee, NPC npc)
    {
        // An animation that is already running is never interrupted; a null Sprite counts as not
        // animating.
        if (npc.currentLocation is null || npc.Sprite?.CurrentAnimation is not null)
        {
            return false;
        }

        string[] animationKeys = GetLeisureAnimationKeys(employee);
        if (animationKeys.Length == 0)
        {
            return false;
        }

        // random.Next(n) yields 0..n-1, so every cached key has the same chance.
        string animationKey = animationKeys[random.Next(animationKeys.Length)];
        try
        {
            // The resolver is invoked with the animation key and a null second argument. If
            // GetRouteEndBehaviorFunction is null, the null-conditional makes the result null, and
            // the type check below returns false.
            object? endBehaviorResult = GetRouteEndBehaviorFunction?.Invoke(npc, new object?[] { animationKey, null });
            if (endBehaviorResult is not PathFindController.endBehavior endBehavior)
            {
                return false;
            }

            // The NPC is halted first so the end behavior starts from a standstill rather than
            // mid-step.
            npc.Halt();
            endBehavior(npc, npc.currentLocation);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged only at Trace and reported as "not played", so one bad animation
            // entry cannot break the routine loop.
            services.Monitor.Log($"COS employee leisure animation failed: name={employee.DisplayName}, realNpc={employee.NpcName}, animation={animationKey}, error={ex.GetType().Name}: {ex.Message}", LogLevel.Trace);
            return false;
        }
    }

    /// <summary>
    /// Returns the sorted animation-description keys for this NPC that look like leisure
    /// animations, cached by trimmed NPC name. An empty result is cached too, so the asset is
    /// scanned only once per name.
    /// </summary>
    private string[] GetLeisureAnimationKeys(EmployeeState employee)
    {
        string npcName = employee.NpcName.Trim();
        if (string.IsNullOrWhiteSpace(npcName))
        {
            return Array.Empty<string>();
        }

        if (leisureAnimationKeyCache.TryGetValue(npcName, out string[]? cached))
        {
            return cached;
        }

        // For NpcName "Name" the prefix is "name_", and the match below ignores case, so
        // "Name_sit" and "name_sit" both qualify.
        string prefix = npcName.ToLowerInvariant() + "_";
        // Sorting gives the cached array a fixed order, independent of the dictionary's
        // enumeration order.
        string[] keys = DataLoader.AnimationDescriptions(Game1.content).Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Where(IsLeisureAnimationKey)
            .OrderBy(key => key)
            .ToArray();
        leisureAnimationKeyCache[npcName] = keys;
        return keys;
    }

    /// <summary>
    /// A key is kept only if it contains a leisure fragment and no excluded fragment. Exclusion is
    /// checked first, so a key matching both lists is rejected.
    /// </summary>
    private static bool IsLeisureAnimationKey(string key)
    {
        string lowered = key.ToLowerInvariant();
        if (ExcludedLeisureAnimationFragments.Any(fragment => lowered.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return LeisureAnimationFragments.Any(fragment => lowered.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the tile lies inside the bounds of at least one area; an empty list gives false.
    /// </summary>
    private bool IsTileInAnyArea(Point tile, IReadOnlyList<StoreAreaState> areas)
        => areas.Any(area => StoreService.GetAreaBounds(area).Contains(tile.X, tile.Y));

    /// <summary>
    /// Sends a non-cashier employee to a random walkable tile in their work location. It reports
    /// success if the route was either completed or is now the employee's active target.
    /// </summary>
    private bool TryRunWanderRoutine(EmployeeState employee, NPC npc)
    {
        // Cashiers are kept at their post and never wander.
        if (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
        if (store is null)
        {
            return false;
        }

        // Point.Zero is the "no tile found" sentinel used by every tile finder in this file.
        Point target = FindRandomWalkableTile(store, npc, employee);
        if (target == Point.Zero)
        {
            return false;
        }

        employee.StatusTextKey = "employee.dialogue.wandering";
        // Facing is random in 0..3. MoveEmployeeTo returns false both while walking and on
        // failure, so the current-target check below tells those two cases apart.
        bool arrived = MoveEmployeeTo(employee, npc, store, target, random.Next(4), "wandering");
        bool queued = arrived || IsEmployeeCurrentTarget(employee, npc, store, target, "wandering");
        if (queued)
        {
            LogEmployeeRouteTrace("wander-started", employee, npc, store, target, $"arrived={arrived}");
        }

        return queued;
    }

    /// <summary>
    /// Walks the employee next to the nearest other runtime employee in the same location. Status
    /// changes only on arrival, but the method returns true as soon as a target exists, even if the
    /// route is still pending.
    /// </summary>
    private bool TryRunStaffChatRoutine(EmployeeState employee, NPC npc)
    {
        if (npc.currentLocation is null)
        {
            return false;
        }

        // Only characters whose names carry RuntimePrefix count as staff. Ties in tile distance
        // keep the characters list order, because OrderBy is stable.
        NPC? otherEmployee = npc.currentLocation.characters
            .Where(character => character != npc)
            .Where(character => character.Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(character => Vector2.Distance(character.Tile, npc.Tile))
            .FirstOrDefault();
        if (otherEmployee is null)
        {
            return false;
        }

        // The filter keeps the meeting tile out of the indoor boundary band.
        Point target = FindAdjacentWalkable(npc.currentLocation, otherEmployee.TilePoint, npc, employee, IsIndoorAmbientTileSafe);
        if (target == Point.Zero)
        {
            return false;
        }

        // Facing 2 is the game's downward direction.
        if (MoveEmployeeTo(employee, npc, npc.currentLocation, target, 2, "chatting"))
        {
            employee.StatusTextKey = "employee.dialogue.chatting";
        }

        return true;
    }

    /// <summary>
    /// Walks the employee beside the first customer found, identified by the "COS_NPC_" name
    /// prefix, and shows a bubble on arrival. Unlike chat and product comments, no boundary filter
    /// is applied to the adjacent tile.
    /// </summary>
    private bool TryRunCustomerCareRoutine(EmployeeState employee, NPC npc)
    {
        if (npc.currentLocation is null)
        {
            return false;
        }

        // "First" follows the location's characters order, not distance.
        NPC? customer = npc.currentLocation.characters.FirstOrDefault(character =>
            character.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase));
        if (customer is null)
        {
            return false;
        }

        Point target = FindAdjacentWalkable(npc.currentLocation, customer.TilePoint, npc, employee);
        if (target == Point.Zero)
        {
            return false;
        }

        if (MoveEmployeeTo(employee, npc, npc.currentLocation, target, 2, "helping_customer"))
        {
            employee.StatusTextKey = "employee.dialogue.helping_customer";
            ShowEmployeeBubble(npc, "employee.bubble.customer_care", employee);
        }

        return true;
    }

    /// <summary>
    /// Sends the employee to stand next to a randomly chosen placed shelf in their work location. A
    /// bubble is shown on arrival.
    /// </summary>
    private bool TryRunProductCommentRoutine(EmployeeState employee, NPC npc)
    {
        GameLocation? location = Game1.getLocationFromName(employee.WorkLocationName);
        if (location is null)
        {
            return false;
        }

        // Ordering by random.Next() shuffles the shelves; an empty list yields null and the
        // routine declines.
        ShelfState? shelf = services.Store.GetPlacedShelves(location.NameOrUniqueName)
            .OrderBy(_ => random.Next())
            .FirstOrDefault();
        if (shelf is null)
        {
            return false;
        }

        // The location is looked up by WorkLocationName, not npc.currentLocation. If the NPC is
        // elsewhere, MoveEmployeeTo logs a wrong-location failure.
        Point target = FindAdjacentWalkable(
            location,
            new Point(shelf.TileX, shelf.TileY),
            npc,
            employee,
            IsIndoorAmbientTileSafe);
        if (target == Point.Zero)
        {
            return false;
        }

        // The move can only report arrival on a later call; until then the status key is left
        // unchanged.
        if (MoveEmployeeTo(employee, npc, location, target, 2, "commenting"))
        {
            employee.StatusTextKey = "employee.dialogue.commenting";
            ShowEmployeeBubble(npc, "employee.bubble.product_comment", employee);
        }

        return true;
    }

    /// <summary>
    /// Shared move step. It returns true only when the NPC already stands on the target with no
    /// controller. In every other case it returns false, after either keeping an existing route,
    /// queueing a new one, deferring the search or logging a failure. Indoor phases are handed to
    /// MoveIndoorEmployeeTo.
    /// </summary>
    private bool MoveEmployeeTo(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        int facing,
        string phase)
    {
        // Point.Zero means "no target", so it is never routed to.
        if (target == Point.Zero)
        {
            return false;
        }

        if (IsIndoorEmployeeMove(employee, location, phase))
        {
            return MoveIndoorEmployeeTo(employee, npc, location, target, facing, phase);
        }

        // Routing across locations is not handled here; the NPC must already be registered in the
        // target location.
        if (npc.currentLocation != location || !location.characters.Contains(npc))
        {
            LogEmployeeRouteFailure(
                employee,
                npc,
                location,
                target,
                phase,
                "wrong-location current=" + (npc.currentLocation?.NameOrUniqueName ?? "null") + " target=" + location.NameOrUniqueName);
            return false;
        }

        // A controller for the same target with a non-empty path in this location is still valid,
        // so the call only refreshes the runtime NPC setup. Any other controller for this target
        // is discarded. That clearing must come before the arrival check, which requires
        // controller to be null.
        if (npc.controller is not null && employee.TargetTile == target)
        {
            Stack<Point>? activePath = npc.controller.pathToEndPoint;
            if (activePath is not null
                && activePath.Count > 0
                && npc.controller.location == location)
            {
                services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
                return false;
            }

            npc.controller = null;
            npc.temporaryController = null;
        }

        // Arrival is accepted only with no controller, so a route still finishing its last step is
        // not cut short.
        if (npc.TilePoint == target && npc.controller is null)
        {
            CompleteEmployeeMove(employee, npc, target, facing);
            employee.TargetTile = target;
            // Reaching the cashier stand switches the phase to "cashiering"; pet managers get
            // their own status text.
            if (IsCashierStationMove(employee, location, target, phase))
            {
                employee.Phase = "cashiering";
                employee.StatusTextKey = employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase)
                    ? "employee.dialogue.pet_working"
                    : "employee.dialogue.cashiering";
                LogEmployeeRouteTrace("cashier-station-arrived", employee, npc, location, target, $"facing={facing}");
            }

            return true;
        }

        // Reached with no controller or with a different target; a different target replaces the
        // current controller.
        if (npc.controller is null || employee.TargetTile != target)
        {
            // Protected outdoor transit phases are routed by EnsureEmployeeOutdoorPath and never
            // get a direct controller here.
            if (IsProtectedEmployeeOutdoorRoutePhase(phase))
            {
                EnsureEmployeeOutdoorPath(employee, npc, location, target, phase, "direct-move");
                return false;
            }

            // A prepared random-walk route is used first. Only if none exists is a search deferred
            // or a budgeted path built.
            if (!TryTakePreparedRandomWalkRoute(employee, npc, location, target, facing, out PathFindController? controller))
            {
                if (ShouldDeferEmployeeRouteSearch(employee, phase))
                {
                    return false;
                }

                // Slow critical moves are allowed for every phase except "returning_home".
                if (!TryCreateBudgetedEmployeeController(
                        employee,
                        npc,
                        location,
                        target,
                        facing,
                        out controller,
                        out string routeFailure,
                        "move-" + phase,
                        allowSlowCriticalMove: !phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)))
                {
                    // lastEmployeeRoutePathBuildDeferred is set by the builder call. A deferral is
                    // an expected wait, so it is not logged as a failure.
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        return false;
                    }

                    LogEmployeeRouteFailure(employee, npc, location, target, phase, routeFailure);
                    return false;
                }
            }

            // Target and phase are recorded only after a controller exists, so a failed build
            // leaves the previous target untouched.
            employee.TargetTile = target;
            employee.Phase = phase;
            npc.controller = controller!;
            // Route reservations are invalidated on every new controller, so they get recomputed
            // with this path included.
            services.RuntimeRoutes.InvalidateReservations();
        }

        return false;
    }

    /// <summary>
    /// Indoor variant of MoveEmployeeTo. It first checks that the target tile is usable for this
    /// phase. It also rejects a built route whose path is empty or fails IsIndoorPathAvailable, and
    /// it clears the controller on each failure so no half-built route remains. There is no
    /// cashier-station handling here.
    /// </summary>
    private bool MoveIndoorEmployeeTo(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        int facing,
        string phase)
    {
        if (npc.currentLocation != location || !location.characters.Contains(npc))
        {
            LogEmployeeRouteFailure(employee, npc, location, target, phase, "indoor-wrong-location");
            return false;
        }

        // The logged reason comes from the matching Describe method, so the log shows why the tile
        // was refused.
        if (!IsIndoorEmployeeTileAvailableForPhase(employee, npc, location, target, phase))
        {
            LogEmployeeRouteFailure(
                employee,
                npc,
                location,
                target,
                phase,
                DescribeIndoorEmployeeTileAvailabilityForPhase(employee, npc, location, target, phase));
            return false;
        }

        // Same reuse rule as the outdoor move: a live path to the same target is kept, and any
        // other controller is dropped before the arrival check.
        if (npc.controller is not null && employee.TargetTile == target)
        {
            Stack<Point>? activePath = npc.controller.pathToEndPoint;
            if (activePath is not null
                && activePath.Count > 0
                && npc.controller.location == location)
            {
                services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
                return false;
            }

            npc.controller = null;
            npc.temporaryController = null;
        }

        // Arrival updates TargetTile but keeps the current Phase.
        if (npc.TilePoint == target && npc.controller is null)
        {
            CompleteEmployeeMove(employee, npc, target, facing);
            employee.TargetTile = target;
            return true;
        }

        if (npc.controller is null || employee.TargetTile != target)
        {
            // Unlike the outdoor move, no protected-phase branch exists here; every indoor route
            // comes from a prepared walk or the budgeted builder.
            if (!TryTakePreparedRandomWalkRoute(employee, npc, location, target, facing, out PathFindController? controller))
            {
                if (ShouldDeferEmployeeRouteSearch(employee, phase))
                {
                    return false;
                }

                if (!TryCreateBudgetedEmployeeController(
                        employee,
                        npc,
                        location,
                        target,
                        facing,
                        out controller,
                        out string routeFailure,
                        "indoor-move-" + phase,
                        allowSlowCriticalMove: !phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)))
                {
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        return false;
                    }

                    LogEmployeeRouteFailure(employee, npc, location, target, phase, routeFailure);
                    npc.controller = null;
                    npc.temporaryController = null;
                    return false;
                }
            }

            // A prepared route can also carry an empty path, so both sources are checked here.
            Stack<Point>? path = controller?.pathToEndPoint;
            if (path is null || path.Count <= 0)
            {
                LogEmployeeRouteFailure(employee, npc, location, target, phase, "indoor-path-unavailable empty-path");
                npc.controller = null;
                npc.temporaryController = null;
                return false;
            }

            // The whole path is validated before assignment, so a route crossing unavailable
            // indoor tiles is never started.
            if (!IsIndoorPathAvailable(npc, location, path, out string failureReason))
            {
                LogEmployeeRouteFailure(employee, npc, location, target, phase, "indoor-path-unavailable " + failureReason);
                npc.controller = null;
                npc.temporaryController = null;
                return false;
            }

            // ConfigureRuntimeNpc runs after the controller is assigned, so it sees the new route.
            employee.TargetTile = target;
            employee.Phase = phase;
            npc.controller = controller!;
            services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
            services.RuntimeRoutes.InvalidateReservations();
            LogEmployeeRouteTrace("indoor-route-start", employee, npc, location, target, $"phase={phase}, path={controller!.pathToEndPoint.Count}");
        }

        return false;
    }

    /// <summary>
    /// True only when an indoor NPC is on one of nine walking or ambient phases and follows a
    /// controller in its current location whose path ends on the recorded target. The repair code
    /// uses this to leave NPCs that are mid-route alone.
    /// </summary>
    private bool IsEmployeeFollowingActiveIndoorRoute(EmployeeState employee, NPC npc)
    {
        // The phase must pass both IsIndoorEmployeePhase and the explicit list below; a phase
        // outside either list is never treated as following a route.
        if (npc.currentLocation is null
            || npc.currentLocation.IsOutdoors
            || npc.controller is null
            || employee.TargetTile == Point.Zero
            || !IsIndoorEmployeePhase(employee.Phase)
            || (!employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("walking_warehouse", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("walking_shelf", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("eating", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("sleeping", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("chatting", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("helping_customer", StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("commenting", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (npc.controller.location != npc.currentLocation)
        {
            return false;
        }

        // Enumerating a Stack yields pop order, so Last() is the bottom entry: the final tile the
        // controller will reach.
        Stack<Point>? path = npc.controller.pathToEndPoint;
        return path is not null
            && path.Count > 0
            && path.Last() == employee.TargetTile;
    }

    /// <summary>
    /// Resets a non-cashier employee standing in their work location to wandering, with no target
    /// and the next routine due now. Employees already eating or wandering are left alone, as are
    /// cashier-like roles.
    /// </summary>
    private void NormalizeNonCashierIndoorState(EmployeeState employee, NPC npc)
    {
        GameLocation? location = Game1.getLocationFromName(employee.WorkLocationName);
        if (location is null || npc.currentLocation != location)
        {
            return;
        }

        if (IsCashierLikeRole(employee))
        {
            return;
        }

        if (employee.Phase.Equals("eating", StringComparison.OrdinalIgnoreCase)
            || employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Any action state and rest-area claim are released before the phase changes, so no
        // assignment outlives the reset.
        ClearEmployeeActionState(npc);
        ReleaseRestAreaAssignment(employee);
        employee.Phase = "wandering";
        employee.TargetTile = Point.Zero;
        employee.NextRoutineTick = services.WorldSimulationClock.Tick;
        employee.StatusTextKey = "employee.dialogue.wandering";

        LogEmployeeRouteTrace("indoor-state-normalized", employee, npc, location, npc.TilePoint, "non-cashier");
    }

    /// <summary>
    /// Checks where an employee stands in their work location. If the tile is off-map, has no
    /// floor, is in the boundary band or is blocked, the employee is moved to a nearby safe
    /// walkable tile. Otherwise the method checks that any active controller still matches the
    /// recorded target. Phase is reset after either kind of repair.
    /// </summary>
    private void RepairInvalidIndoorEmployeeState(EmployeeState employee, NPC npc)
    {
        GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
        if (store is null || npc.currentLocation != store)
        {
            return;
        }

        // The floor check runs only on tiles that are on the map, so the off-map case is counted
        // first.
        bool offMap = !store.isTileOnMap(npc.TilePoint.ToVector2());
        bool indoorWithoutFloor = !offMap && !store.IsOutdoors && !HasIndoorFloorTile(store, npc.TilePoint);
        // The next four flags mark tiles the employee is expected to stand on for their current
        // phase. Being on the warehouse or shelf tile, today's meal target or today's rest target
        // exempts the employee from boundary repair.
        bool storeRouteWorkTile = employee.Phase.Equals("walking_warehouse", StringComparison.OrdinalIgnoreCase)
            || employee.Phase.Equals("walking_shelf", StringComparison.OrdinalIgnoreCase);
        bool storeRouteTargetMissing = storeRouteWorkTile
            && ((employee.WarehouseTile != Point.Zero && npc.TilePoint == employee.WarehouseTile)
                || (employee.ShelfTile != Point.Zero && npc.TilePoint == employee.ShelfTile));
        bool mealTargetMissing = employee.Phase.Equals("eating", StringComparison.OrdinalIgnoreCase)
            && employee.TargetTile != Point.Zero
            && npc.TilePoint == employee.TargetTile
            && mealAssignments.Values.Any(assignment =>
                assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && assignment.TargetTile == npc.TilePoint);
        // The rest assignment counts only if it is from today's date and this store.
        bool restTargetMissing = (employee.Phase.Equals("sleeping", StringComparison.OrdinalIgnoreCase)
                || employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                || employee.Phase.Equals("chatting", StringComparison.OrdinalIgnoreCase))
            && employee.TargetTile != Point.Zero
            && npc.TilePoint == employee.TargetTile
            && restAreaAssignments.TryGetValue(employee.Id, out EmployeeRestAssignment restAssignment)
            && restAssignment.Day == Game1.Date.TotalDays
            && restAssignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && restAssignment.TargetTile == npc.TilePoint;
        // A cashier-like employee on a cashier stand tile is protected the same way.
        bool protectedCashierStationTile = IsCashierLikeRole(employee) && IsCashierStandTile(store, npc.TilePoint);
        bool protectedWorkRouteTarget = protectedCashierStationTile
            || storeRouteTargetMissing
            || mealTargetMissing
            || restTargetMissing;

        // Computed once and reused by both the collision and boundary checks.
        bool followingActiveRoute = IsEmployeeFollowingActiveIndoorRoute(employee, npc);
        // Static collision is tested only for an NPC with no controller, so a tile briefly blocked
        // during a walk does not trigger a teleport.
        bool staticCollision = !offMap
            && !indoorWithoutFloor
            && !followingActiveRoute
            && npc.controller is null
            && !services.Store.IsNpcPathTileWalkable(store, npc.TilePoint, npc);
        bool transitPhase = IsProtectedEmployeeOutdoorRoutePhase(employee.Phase);
        // During the lunch window, employees who ate or missed lunch today and are idle or
        // wandering with no target or rest claim are not pulled off boundary tiles.
        bool lunchWindowRepairProtected = Game1.timeOfDay >= LunchBreakStartTime
            && Game1.timeOfDay < LunchBreakEndTime
            && (employee.LastLunchDay == Game1.Date.TotalDays
                || employee.LastLunchMissedDay == Game1.Date.TotalDays)
            && (employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase)
                || employee.Phase.Equals("idle", StringComparison.OrdinalIgnoreCase))
            && employee.TargetTile == Point.Zero
            && !restAreaAssignments.ContainsKey(employee.Id);
        // A boundary tile triggers repair only when no protection applies. Tiles within one step
        // of the interior door are exempt, since employees enter through it.
        bool boundaryTile = !offMap
            && !indoorWithoutFloor
            && !store.IsOutdoors
            && IsIndoorBoundaryTile(store, npc.TilePoint)
            && !protectedWorkRouteTarget
            && !followingActiveRoute
            && !transitPhase
            && !lunchWindowRepairProtected
            && !IsNearInteriorDoor(employee, store, npc.TilePoint);
        // No position fault was found, so only the controller is checked.
        if (!offMap && !indoorWithoutFloor && !boundaryTile && !staticCollision)
        {
            // A restocker paused without controller or target at the door is sent back onto its
            // entry route. Its doorway dispersal cursor is cleared, and its routine and restock
            // plan become due this tick.
            if (npc.controller is null
                && employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase)
                && employee.TargetTile == Point.Zero)
            {
                if ((employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase)
                        || employee.Phase.Equals("idle", StringComparison.OrdinalIgnoreCase)
                        || employee.Phase.Equals("wandering", StringComparison.OrdinalIgnoreCase))
                    && IsNearInteriorDoor(employee, store, npc.TilePoint))
                {
                    restockerDoorwayDispersalCursors.Remove(employee.Id);
                    employee.Phase = "walking_work";
                    employee.NextRoutineTick = services.WorldSimulationClock.Tick;
                    employee.StatusTextKey = "employee.dialogue.commuting";
                    nextRestockPlanTicks[employee.Id] = services.WorldSimulationClock.Tick;
                    LogEmployeeRouteTrace("restocker-doorway-recovery", employee, npc, store, npc.TilePoint, "resume-entry-route");
                    return;
                }
            }

            // With no controller there is nothing left to check.
            if (npc.controller is null)
            {
                return;
            }

            // An empty string means "controller is consistent"; any non-empty value names the
            // mismatch and triggers the reset below.
            string controllerFailure = "";
            if (npc.controller.location != store)
            {
                controllerFailure = "controller-location=" + (npc.controller.location?.NameOrUniqueName ?? "-");
            }
            else if (employee.TargetTile == Point.Zero)
            {
                controllerFailure = "target-zero-with-controller";
            }
            else
            {
                Stack<Point>? controllerPath = npc.controller.pathToEndPoint;
                if (controllerPath is null || controllerPath.Count <= 0)
                {
                    // An empty path while standing on the target means the route just finished.
                    // The controller is cleared, but the target and phase are kept.
                    if (npc.TilePoint == employee.TargetTile)
                    {
                        Point target = employee.TargetTile;
                        ClearEmployeeMovementController(npc);
                        LogEmployeeRouteTrace("indoor-route-completed", employee, npc, store, target, "phase=" + employee.Phase);
                        return;
                    }

                    controllerFailure = "controller-empty-path";
                }
                else if (controllerPath.Last() != employee.TargetTile)
                {
                    controllerFailure = $"controller-end={controllerPath.Last()} target={employee.TargetTile}";
                }
            }

            if (string.IsNullOrWhiteSpace(controllerFailure))
            {
                return;
            }

            // An inconsistent controller is dropped and the employee restarts from "walking_work"
            // (cashier-like) or "wandering", with the routine due now.
            ClearEmployeeMovementController(npc);
            employee.TargetTile = Point.Zero;
            employee.Phase = IsCashierLikeRole(employee) ? "walking_work" : "wandering";
            employee.NextRoutineTick = services.WorldSimulationClock.Tick;
            LogEmployeeRouteTrace("indoor-controller-cleared", employee, npc, store, npc.TilePoint, controllerFailure);
            return;
        }

        // Position repair starts here.
        Point currentTile = npc.TilePoint;
        // The employee's stored door tile is preferred over the store's computed door.
        Point doorCandidate = employee.StoreInteriorDoorTile != Point.Zero
            ? employee.StoreInteriorDoorTile
            : GetInteriorDoorTile(store);
        // Map size is read from the first layer.
        int width = store.map.Layers[0].LayerWidth;
        int height = store.map.Layers[0].LayerHeight;
        // For a blocked tile the search starts where the NPC stands. Otherwise it starts at the
        // door if that is on the map, and else at the map centre, clamped to at least 1. A 20x15
        // map gives (10,7).
        Point safeStart = staticCollision
            ? npc.TilePoint
            : doorCandidate != Point.Zero && store.isTileOnMap(doorCandidate.ToVector2())
                ? doorCandidate
                : new Point(Math.Max(1, width / 2), Math.Max(1, height / 2));
        // The current tile is passed so the finder can take the original position into account.
        Point safeTile = FindNearbySafeIndoorWalkable(store, safeStart, npc, currentTile);
        // Assignments and the controller are released whether or not a safe tile is found, so
        // nothing points at the abandoned target.
        ReleaseInvalidIndoorAssignments(employee, npc, store);
        ClearEmployeeMovementController(npc);
        // With no repair tile, the employee idles in place and the next routine waits
        // EmployeeLongOffscreenRouteNodeThreshold ticks.
        if (safeTile == Point.Zero)
        {
            employee.TargetTile = Point.Zero;
            employee.Phase = "idle";
            employee.NextRoutineTick = services.WorldSimulationClock.Tick + EmployeeLongOffscreenRouteNodeThreshold;
            LogEmployeeRouteTrace("indoor-invalid-no-repair-tile", employee, npc, store, safeStart, $"entry={doorCandidate}, original={currentTile}");
            return;
        }

        // currentLocation is set before the tile move, and registration is ensured after it, so
        // the NPC is placed in and listed by the store.
        npc.currentLocation = store;
        npc.setTileLocation(safeTile.ToVector2());
        ForceEmployeeFacing(npc, 2);
        EnsureCharacterRegistered(npc, store);
        employee.TargetTile = Point.Zero;
        employee.Phase = IsCashierLikeRole(employee) ? "walking_work" : "wandering";
        employee.NextRoutineTick = services.WorldSimulationClock.Tick;
        TrackEmployeeRoutePosition(employee, npc);

        // Only one reason is logged, chosen in this order: off-map, no floor, static collision,
        // boundary.
        string reason = offMap
            ? "indoor-off-map-repaired"
            : indoorWithoutFloor
                ? "indoor-no-floor-repaired"
                : staticCollision
                    ? "indoor-static-collision-repaired"
                    : "indoor-boundary-repaired";
        LogEmployeeRouteTrace(reason, employee, npc, store, safeTile, $"entry={doorCandidate}, original={currentTile}, staticCollision={staticCollision}");
    }

    /// <summary>
    /// Removes every meal session and meal assignment whose key ends with ":" plus this employee's
    /// Id. It also drops today's lunch and dinner batch keys and cursors for the whole store, this
    /// employee's prepared walk route and any rest claim.
    /// </summary>
    private void ReleaseInvalidIndoorAssignments(EmployeeState employee, NPC npc, GameLocation store)
    {
        string assignmentSuffix = ":" + employee.Id;
        // Keys are copied with ToArray because removing from a dictionary while enumerating its
        // Keys would throw.
        foreach (string key in activeMealSessions.Keys
            .Where(key => key.EndsWith(assignmentSuffix, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            // A running meal animation is stopped before its session is removed, so the NPC is not
            // left mid-animation.
            EmployeeMealRuntimeState session = activeMealSessions[key];
            StopEmployeeMealAnimation(npc, session.UsedVanillaAnimation);
            activeMealSessions.Remove(key);
        }

        foreach (string key in mealAssignments.Keys
            .Where(key => key.EndsWith(assignmentSuffix, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            mealAssignments.Remove(key);
        }

        // Batch keys have the form "day:lunch:store" and "day:dinner:store", for today only.
        int day = Game1.Date.TotalDays;
        string lunchKey = $"{day}:lunch:{store.NameOrUniqueName}";
        string dinnerKey = $"{day}:dinner:{store.NameOrUniqueName}";
        mealAssignmentBatchKeys.Remove(lunchKey);
        mealAssignmentBatchKeys.Remove(dinnerKey);
        mealAssignmentCursors.Remove(lunchKey);
        mealAssignmentCursors.Remove(dinnerKey);
        preparedRandomWalkRoutes.Remove(employee.Id);
        ReleaseRestAreaAssignment(employee);
    }

    /// <summary>
    /// True when the tile is within one tile of the interior door in both axes, a 3x3 block. For
    /// door (5,10), any x in 4..6 with y in 9..11 qualifies. With no door tile known the result is
    /// false.
    /// </summary>
    private bool IsNearInteriorDoor(EmployeeState employee, GameLocation store, Point tile)
    {
        Point door = employee.StoreInteriorDoorTile == Point.Zero
            ? GetInteriorDoorTile(store)
            : employee.StoreInteriorDoorTile;
        return door != Point.Zero
            && Math.Abs(tile.X - door.X) <= 1
            && Math.Abs(tile.Y - door.Y) <= 1;
    }

    /// <summary>
    /// True for indoor tiles within IndoorBoundaryBufferTiles of any map edge, measured on the
    /// first layer. Outdoor maps, or maps with no layers, never have boundary tiles.
    /// </summary>
    private bool IsIndoorBoundaryTile(GameLocation location, Point tile)
    {
        if (location.IsOutdoors || location.map?.Layers is null || location.map.Layers.Count == 0)
        {
            return false;
        }

        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        // With buffer B on a 20-wide map, columns 0..B and 19-B..19 are boundary; rows work the
        // same way with the height.
        return tile.X <= IndoorBoundaryBufferTiles || tile.Y <= IndoorBoundaryBufferTiles || tile.X >= width - 1 - IndoorBoundaryBufferTiles || tile.Y >= height - 1 - IndoorBoundaryBufferTiles;
    }

    /// <summary>
    /// Outdoor tiles always pass; indoor tiles pass only outside the boundary band.
    /// </summary>
    private bool IsIndoorAmbientTileSafe(GameLocation location, Point tile)
        => location.IsOutdoors || !IsIndoorBoundaryTile(location, tile);
}
