/*
 * Runs the per-tick employee update and the code around it. UpdateEmployees is the tick entry
 * point: it refreshes route-work accounting, ensures runtime NPCs exist, runs one queued commute
 * prewarm, marks lunch breaks, then drives each active employee that has a runtime NPC through
 * route validation, offscreen driving and work updates. PrepareVisibleEmployeesForPlayerWarp
 * re-opens visible route windows when the player changes map. LogPathDiagnostics writes a
 * read-only route snapshot per employee. CleanupRuntimeEmployees removes the runtime NPCs and
 * clears the shared route, meal, restock and break dictionaries that the other methods fill.
 */
using System.Diagnostics;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Writes one summary line and then one line per matched employee, sorted by display name
    /// ignoring case. It only reads state, apart from the vanilla path probe it may run. A blank or
    /// whitespace selector is treated as "all".
    /// </summary>
    public void LogPathDiagnostics(string selector = "all")
    {
        if (!Context.IsWorldReady)
        {
            services.Monitor.Log("COS employee path audit failed: world-not-ready", LogLevel.Warn);
            return;
        }

        string normalizedSelector = string.IsNullOrWhiteSpace(selector) ? "all" : selector.Trim();
        // SelectEmployees decides what the selector matches. When nothing matches, a single
        // warning is logged and no per-employee lines follow.
        List<EmployeeState> employees = SelectEmployees(normalizedSelector).OrderBy(employee => employee.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        if (employees.Count == 0)
        {
            services.Monitor.Log($"COS employee path audit: selector={normalizedSelector}, result=no-match", LogLevel.Warn);
            return;
        }

        services.Monitor.Log($"COS employee path audit: selector={normalizedSelector}, day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, tick={services.WorldSimulationClock.Tick}, employees={employees.Count}, routeWork={employeeRouteWorkPathBuildsThisTick}/{3}, routeWorkMs={GetEmployeeRoutePathBuildElapsedMilliseconds()}", LogLevel.Info);
        foreach (EmployeeState employee in employees)
        {
            // The NPC may be missing. Every later NPC field falls back to "missing", "-", "none"
            // or false, so such an employee still gets a log line.
            runtimeEmployees.TryGetValue(employee.Id, out NPC? npc);
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            // Target fallback order is the tracked active target for this route key, then the
            // offscreen target when an offscreen route is active and its target is not Point.Zero,
            // then the employee's TargetTile. For example, an offscreen route to (12,7) with no
            // tracked entry reports (12,7).
            Point activeTarget = activeEmployeePathTargets.TryGetValue(routeKey, out Point trackedTarget) ? trackedTarget : employee.OffscreenRouteActive && employee.OffscreenRouteTargetTile != Point.Zero ? employee.OffscreenRouteTargetTile : employee.TargetTile;
            // Location uses the same tracked-first order, then the NPC's current location, then
            // the stored route location name.
            string activeLocation = activeEmployeePathLocations.TryGetValue(routeKey, out string? trackedLocation) ? trackedLocation : npc?.currentLocation?.NameOrUniqueName ?? employee.RouteLocationName;
            string activeReason = activeEmployeePathReasons.TryGetValue(routeKey, out string? trackedReason) ? trackedReason : "none";
            // Ticks until the next route retry are clamped at zero. A retry tick at 90 read at
            // tick 120 shows 0, not -30.
            int retryInTicks = nextRouteRetryTicks.TryGetValue(routeKey, out int nextTick) ? Math.Max(0, nextTick - services.WorldSimulationClock.Tick) : 0;
            string controllerNext = npc?.controller?.pathToEndPoint is { Count: > 0 } controllerPath ? string.Join(">", controllerPath.Take(8)) : "none";
            // The planned index is clamped into the node list, so an index past the end yields an
            // empty string rather than throwing. At most eight upcoming nodes are shown, as with
            // the controller path above.
            string plannedNext = employee.PathNodes.Count > 0 ? string.Join(">", employee.PathNodes.Skip(Math.Clamp(employee.PathNodeIndex, 0, employee.PathNodes.Count)).Take(8)) : "none";
            GameLocation? activeGameLocation = string.IsNullOrWhiteSpace(activeLocation) ? null : Game1.getLocationFromName(activeLocation);
            // The first failing check names the state: a zero target, then an unknown location,
            // then a missing NPC, then an off-map tile. Only a target that passes all four gets a
            // collision description.
            string targetState = activeTarget == Point.Zero ? "target-zero" : activeGameLocation == null ? "location-missing" : npc == null ? "runtime-missing" : !activeGameLocation.isTileOnMap(activeTarget.ToVector2()) ? "target-off-map" : services.RuntimeRoutes.DescribeTileCollision(activeGameLocation, activeTarget, npc);
            string probe = "not-run";
            // The probe only runs when the NPC stands in the same location instance as the active
            // target and that target is not zero. Otherwise it stays "not-run".
            if (npc != null && activeGameLocation != null && ReferenceEquals(npc.currentLocation, activeGameLocation) && activeTarget != Point.Zero)
            {
                bool foundPath = services.RuntimeRoutes.TryFindVanillaPath(npc, activeGameLocation, activeTarget, out Stack<Point>? probePath, out string? failure, 10000, null, employee.Id, !IsSharedEmployeeOutdoorTargetPhase(employee.Phase), false);
                probe = foundPath ? $"ok(count={probePath?.Count ?? 0})" : failure!;
            }
            string controller = npc?.controller != null ? $"active(loc={npc.controller.location?.NameOrUniqueName ?? "null"},count={npc.controller.pathToEndPoint?.Count ?? 0},end={npc.controller.pathToEndPoint?.LastOrDefault()},schedule={npc.controller.NPCSchedule},nonDestructive={npc.controller.nonDestructivePathing},finalFace={npc.controller.finalFacingDirection})" : "none";
            List<string> registrations = GetRuntimeEmployeeRegistrations(GetRuntimeName(employee));
            string roleWorkStatus = DescribeEmployeeRoleWorkStatus(employee);
            // The id is cut to eight characters, and a shorter id is printed whole. The line is
            // logged as Info only when the probe succeeded or the target is zero. A "not-run"
            // probe on a real target, such as a missing NPC, is logged as a warning.
            services.Monitor.Log($"COS employee path: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, phase={employee.Phase}, roleWork={roleWorkStatus}, runtimeLoc={npc?.currentLocation?.NameOrUniqueName ?? "missing"}@{npc?.TilePoint.ToString() ?? "-"}, pixel={npc?.Position.ToString() ?? "-"}, moving={npc?.isMoving() ?? false}, registrations={registrations.Count}[{string.Join(";", registrations)}], activeLoc={activeLocation}, activeTarget={activeTarget}, targetState={targetState}, vanillaProbe={probe}, controller={controller}, controllerNext={controllerNext}, plan={employee.PathPlanId}, segment={employee.PathSegmentKind}, intent={employee.RouteIntent}, intentNodes={employee.PathNodes.Count}, intentIndex={employee.PathNodeIndex}, intentNext={plannedNext}, blockedTicks={employee.PathBlockedTicks}, replans={employee.PathReplanCount}, retryIn={retryInTicks}, routeReason={activeReason}, offscreen={employee.OffscreenRouteActive}/{employee.OffscreenRouteLocationName}:{employee.OffscreenRouteStartTile}->{employee.OffscreenRouteTargetTile}, offscreenElapsed={Math.Max(0, services.WorldSimulationClock.Tick - employee.OffscreenRouteStartedTick)}/{employee.OffscreenRouteDurationTicks}, offscreenPathCount={employee.OffscreenRoutePathCount}, routeStepFailures={DescribeEmployeeRouteStepFailures(npc, employee)}", probe.StartsWith("ok", StringComparison.OrdinalIgnoreCase) || activeTarget == Point.Zero ? LogLevel.Info : LogLevel.Warn);
        }
    }

    /// <summary>
    /// Does nothing until the world is ready and the simulation clock is advancing, so paused time
    /// skips every step below, including prewarm and dialogue.
    /// </summary>
    public void UpdateEmployees()
    {
        if (!Context.IsWorldReady || !services.WorldSimulationClock.IsAdvancing)
        {
            return;
        }

        // The service stopwatch times the whole call. It is passed to the final slow-update log
        // together with the count of employees that actually had an NPC.
        employeeServiceUpdateStopwatch.Restart();
        Stopwatch serviceStopwatch = employeeServiceUpdateStopwatch;
        int serviceRuntimeCount = 0;
        // Frame-level work comes before any per-employee update. This includes route-work
        // accounting, NPC creation, at most one commute prewarm and lunch-break marking, so
        // employees see this tick's prepared routes and break flags.
        UpdateEmployeeRouteWorkFrame();
        EnsureRuntimeEmployees(false);
        UpdateEmployeeCommutePrewarm();
        HandleStaffBreakCustomerPause();
        // The reused buffer is cleared and refilled each tick. The second loop then runs over this
        // fixed list rather than over the enumerable returned by GetRuntimeActiveEmployees.
        employeeUpdateBuffer.Clear();

        int today = Game1.Date.TotalDays;
        foreach (EmployeeState employee in GetRuntimeActiveEmployees(today))
        {
            if (!IsActiveEmployeeOnDay(employee, today))
            {
                continue;
            }

            employeeUpdateBuffer.Add(employee);
        }

        foreach (EmployeeState employee in employeeUpdateBuffer)
        {
            // Employees without a runtime NPC are skipped and are not counted in
            // serviceRuntimeCount.
            if (!runtimeEmployees.TryGetValue(employee.Id, out NPC? npc))
            {
                continue;
            }

            serviceRuntimeCount++;
            employeeUpdateStopwatch.Restart();
            Stopwatch stopwatch = employeeUpdateStopwatch;
            // The phase, location and tile are captured before any step runs. The slow-update and
            // phase-transition logs can then report what changed during this employee's update.
            string beforePhase = employee.Phase;
            string beforeLocation = npc.currentLocation?.NameOrUniqueName ?? "null";
            Point beforeTile = npc.TilePoint;
            services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
            ValidateActiveEmployeeRoute(employee, npc);
            TrackEmployeeRoutePosition(employee, npc);
            KeepEmployeePathActive(employee, npc);
            EmployeeOffscreenRouteDriveResult offscreenResult = DriveOffscreenEmployeePath(employee, npc);
            // While an offscreen route is still being driven, the outdoor stall check, indoor
            // repair and work update are all skipped for this tick. Only the slow-update log runs.
            if (offscreenResult == EmployeeOffscreenRouteDriveResult.Active)
            {
                LogEmployeeUpdateIfSlow(employee, npc, stopwatch, beforePhase, beforeLocation, beforeTile);
                continue;
            }

            CheckEmployeeOutdoorRouteStall(employee, npc);
            RepairInvalidIndoorEmployeeState(employee, npc);
            UpdateEmployeeWork(employee, npc);
            // Route position is tracked a second time after UpdateEmployeeWork, so the tracker
            // sees both the position at the start of the tick and where the work update left the
            // NPC.
            TrackEmployeeRoutePosition(employee, npc);
            LogIndoorEmployeeState(employee, npc);
            LogSlowEmployeePhaseTransition(employee, npc, stopwatch, beforePhase, beforeLocation, beforeTile);
            LogEmployeeUpdateIfSlow(employee, npc, stopwatch, beforePhase, beforeLocation, beforeTile);
        }

        AuditCriticalEmployeeScheduleTransitions();

        // Dialogue runs on its own cadence, rescheduled from the current tick. For example, at
        // tick 500 with an interval of 60 the next dialogue tick becomes 560.
        if (services.WorldSimulationClock.Tick >= nextEmployeeDialogueTick)
        {
            nextEmployeeDialogueTick = services.WorldSimulationClock.Tick + EmployeeDialogueIntervalTicks;
            services.EmployeeDialogue.Tick();
        }

        LogEmployeeServiceUpdateIfSlow(serviceStopwatch, serviceRuntimeCount);
    }

    /// <summary>
    /// Opening an interior door can change the visible store map before ordinary NPC updates run. Prepare the
    /// newly visible route/emote state immediately, while leaving the approach/exit gate forced-step route intact.
    /// </summary>
    public void PrepareVisibleEmployeesForPlayerWarp(GameLocation newLocation)
    {
        // A null target location or a world that is not ready leaves all route state untouched.
        if (!Context.IsWorldReady || newLocation == null)
        {
            return;
        }

        UpdateEmployeeRouteWorkFrame();
        employeeRouteWorkPlayerLocationName = newLocation.NameOrUniqueName;
        // The entry tick is backdated by exactly the cooldown length. For example, at tick 500
        // with a cooldown of 30 it records 470, so the map-entry cooldown is treated as already
        // spent for the new map.
        employeeRouteWorkPlayerLocationEnteredTick = services.WorldSimulationClock.Tick - EmployeeRouteWorkMapEntryCooldownTicks;

        int prepared = 0;
        // The active employees are copied to an array first, so the loop walks a fixed list while
        // NPCs are configured, revealed or removed from locations.
        foreach (EmployeeState employee in GetRuntimeActiveEmployees().ToArray())
        {
            // Only employees in a protected outdoor route phase are considered. All others are
            // left to the normal tick update.
            if (!runtimeEmployees.TryGetValue(employee.Id, out NPC? npc) || !IsProtectedEmployeeOutdoorRoutePhase(employee.Phase))
            {
                continue;
            }

            ConfigureRuntimeEmployee(npc, employee, ResolveSourceNpc(employee));
            // When an offscreen route runs through the map the player just entered, revealing it
            // takes over completely. The visible-slice handling below is not attempted for that
            // employee.
            if (employee.OffscreenRouteActive && employee.OffscreenRouteLocationName.Equals(newLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            {
                if (RevealOffscreenEmployeeRoute(employee, npc, newLocation, true, "player-warp")) prepared++;
                continue;
            }

            // Only idle NPCs already standing in the new location qualify, meaning no controller
            // and at least two planned nodes.
            if (!ReferenceEquals(npc.currentLocation, newLocation) || npc.controller != null || employee.PathNodes.Count < 2) continue;
            // The standing tile must be safe or repairable. Otherwise the NPC is taken out of
            // every location and receives no visible slice.
            if (!IsEmployeeOutdoorRouteTileSafe(employee, npc, newLocation, npc.TilePoint, true)
                && !TryRepairEmployeeVisibleRouteTileForPlayerWarp(employee, npc, newLocation))
            {
                services.RuntimeRoutes.RemoveFromAllLocations(npc);
                continue;
            }

            // A prepared visual slice is intentionally protected for several frames. If a player warp changes the
            // visible map while that slice is still walking, keep the route and re-open the bounded visible window
            // instead of leaving the employee in the doorway and falling back to a full recovery compile.
            string routeKey = GetEmployeeRouteKey(employee, employee.Phase);
            // The visible slice restarts only when the tracked target is non-zero and the tracked
            // location matches the new map, ignoring case.
            if (activeEmployeePathTargets.TryGetValue(routeKey, out Point activeTarget)
                && activeTarget != Point.Zero
                && activeEmployeePathLocations.TryGetValue(routeKey, out string? activeLocation)
                && activeLocation.Equals(newLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                && TryStartVisibleEmployeeRouteSlice(employee, npc, newLocation, activeTarget, employee.Phase, "player-warp-visible-window", true))
            {
                prepared++;
            }
        }

        if (prepared > 0)
        {
            services.Monitor.Log($"COS prepared visible employee routes during player warp: loc={newLocation.NameOrUniqueName}, count={prepared}", LogLevel.Trace);
        }
    }

    /// <summary>
    /// Compiles one prepared commute step per tick. This removes the end-of-shift catalogue/pathfinding burst without
    /// changing schedule gates: normal work hours still wait for the same vanilla indoor route construction.
    /// </summary>
    private void UpdateEmployeeCommutePrewarm()
    {
        // An empty queue returns at once, which makes this cheap on ticks with no commute work.
        if (employeeCommutePrewarmQueue.Count == 0) return;

        int tick = services.WorldSimulationClock.Tick;
        // At most one request is processed per tick. Among requests whose NextAttemptTick has
        // arrived, returning_home comes first, then DoorApproach before other kinds, then the
        // oldest enqueue tick. For example, two requests enqueued at tick 10, one returning_home
        // RouteStep and one DoorApproach in another phase, run the returning_home one first.
        EmployeeCommutePrewarmRequest? request = employeeCommutePrewarmQueue.Values
            .Where(candidate => candidate.NextAttemptTick <= tick)
            // Returning home is the player-visible regression: with several employees queued at the end of a shift,
            // FIFO order made the oldest employee monopolise a new indoor route while another employee waited at a door.
            // Keep one production pathfind path, but prepare weighted commutes before equally old optional decorator
            // requests. Lower-priority slices still run afterward and age correctly if the player remains off-shift.
            .OrderBy(candidate => candidate.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            // Outdoor slices are intentionally executed before equally old indoor prewarming. Otherwise an employee
            // can sit idle inside because their indoor store prepare has enough time to start while their weighted
            // outdoor prewarm waits behind that same old request.
            .ThenBy(candidate => candidate.Kind == EmployeeCommutePrewarmKind.DoorApproach ? 0 : 1)
            .ThenBy(candidate => candidate.EnqueuedTick)
            .FirstOrDefault();
        // A null request means nothing queued is due yet. Every entry waits untouched for a later
        // tick.
        if (request == null) return;
        EmployeeState? employee = GetAllScopedEmployees().FirstOrDefault(candidate => candidate.Id.Equals(request.EmployeeId, StringComparison.OrdinalIgnoreCase));
        // The request is dropped when its snapshot no longer matches reality. That happens if the
        // employee is gone, the phase has changed, the NPC is missing or has moved to another
        // location or tile, or the location's route topology fingerprint differs. A dropped
        // request is not retried here.
        if (employee == null || !employee.Phase.Equals(request.Phase, StringComparison.OrdinalIgnoreCase) || !runtimeEmployees.TryGetValue(employee.Id, out NPC? npc)
            || npc.currentLocation == null || !npc.currentLocation.NameOrUniqueName.Equals(request.LocationName, StringComparison.OrdinalIgnoreCase)
            || npc.TilePoint != request.StartTile || services.RuntimeRoutes.GetRouteTopologyFingerprint(npc.currentLocation) != request.TopologyFingerprint)
        {
            employeeCommutePrewarmQueue.Remove(request.Key);
            return;
        }

        // The flag is cleared before the prepare call, so after the call it only reflects a
        // compile deferral raised during this request.
        lastEmployeeRoutePathBuildDeferred = false;
        bool prepared = request.Kind switch
        {
            EmployeeCommutePrewarmKind.RouteStep => TryPrepareEmployeeCommuteRouteStep(employee, npc, request),
            EmployeeCommutePrewarmKind.DoorApproach => TryPrepareEmployeeCommuteDoorApproach(employee, npc, request),
            EmployeeCommutePrewarmKind.DirectTarget => TryPrepareEmployeeCommuteDirectTarget(employee, npc, request),
            _ => false,
        };
        if (prepared)
        {
            employeeCommutePrewarmQueue.Remove(request.Key);
            // Only a finished RouteStep is marked ready. DoorApproach and DirectTarget successes
            // leave their results in their own prepared stores.
            if (request.Kind == EmployeeCommutePrewarmKind.RouteStep) readyEmployeeCommutePrewarms.Add(request.Key);
            services.Monitor.Log($"COS employee commute prewarm ready: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={request.Phase}, kind={request.Kind}, loc={request.LocationName}@{request.StartTile}, target={request.TargetTile}, destination={request.DestinationLocationName}", LogLevel.Trace);
            return;
        }

        // Compile-cap deferral is ordinal scheduling, not proof that the route is bad. Retry soon but do not consume
        // one of the three genuine candidate attempts, otherwise a moderately busy tick can falsely surrender the
        // scheduled route back to the old live builder.
        if (lastEmployeeRoutePathBuildDeferred)
        {
            request.NextAttemptTick = tick + 1;
            return;
        }

        // A real failure counts toward the limit and retries after
        // EmployeeCommutePrewarmRetryTicks. Once Attempts reaches
        // EmployeeCommutePrewarmMaxAttempts, the request leaves the queue.
        request.Attempts++;
        if (request.Attempts < EmployeeCommutePrewarmMaxAttempts)
        {
            request.NextAttemptTick = tick + EmployeeCommutePrewarmRetryTicks;
            return;
        }

        employeeCommutePrewarmQueue.Remove(request.Key);
        // A full cycle of phase/location/topology/tile-coherent bypasses keeps the safety fallback without a compile on each tick.
        employeeCommutePrewarmBypassRetryTicks[request.Key] = tick + EmployeeCommutePrewarmFailureRetryTicks;
        services.Monitor.Log($"COS employee commute prewarm fallback: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, phase={request.Phase}, kind={request.Kind}, loc={request.LocationName}@{request.StartTile}, target={request.TargetTile}, destination={request.DestinationLocationName}, attempts={request.Attempts}", LogLevel.Info);
    }

    private bool TryPrepareEmployeeCommuteRouteStep(EmployeeState employee, NPC npc, EmployeeCommutePrewarmRequest request)
    {
        // An unknown destination name or an NPC with no location counts as a failed attempt rather
        // than a dropped request.
        GameLocation destination = Game1.getLocationFromName(request.DestinationLocationName);
        if (destination == null || npc.currentLocation == null) return false;

        EmployeeRouteStepState? resolvedStep = ResolveEmployeeRouteStep(npc.currentLocation, destination, npc, employee);
        if (resolvedStep is not { } routeStep) return false;
        EmployeeApproachProbeDiagnostic probe;
        // A returned Point.Zero means no reachable approach tile was found, which counts as a
        // failure.
        Point approach = ResolveReachableEmployeeApproachTile(employee, npc.currentLocation, npc, routeStep.ExitTile, routeStep.ApproachTile, out probe);
        if (approach == Point.Zero) return false;
        // When the reachable approach differs from the resolved one, a copy of the step with the
        // new approach replaces the cache entry. That entry is keyed by the current location, the
        // destination and the NPC's present tile, so later lookups from this tile reuse the
        // repaired approach.
        if (approach != routeStep.ApproachTile)
        {
            EmployeeRouteStepState repairedStep = routeStep;
            repairedStep = repairedStep with { ApproachTile = approach };
            routeStep = repairedStep;
            routeStepCache[GetEmployeeRouteStepCacheKey(npc.currentLocation, destination, npc.TilePoint)] = routeStep;
        }
        // Success requires a prepared outdoor route to the approach tile and a non-null path. A
        // resolved step alone is not enough.
        return TryGetPreparedEmployeeOutdoorRoute(employee, npc, npc.currentLocation, approach, false, out Stack<Point>? preparedPath) && preparedPath != null;
    }

    private bool TryPrepareEmployeeCommuteDoorApproach(EmployeeState employee, NPC npc, EmployeeCommutePrewarmRequest request)
    {
        if (npc.currentLocation == null) return false;

        Point approach = ResolveReachableEmployeeApproachTile(employee, npc.currentLocation, npc, request.ExitTile, request.TargetTile, out EmployeeApproachProbeDiagnostic _);
        if (approach == Point.Zero) return false;
        // The approach record carries the request's topology fingerprint and is stored under the
        // employee id before the route lookup. It therefore stays stored whichever way that lookup
        // ends.
        preparedEmployeeDoorApproaches[employee.Id] = new PreparedEmployeeDoorApproach(npc.currentLocation.NameOrUniqueName, request.ExitTile, approach, request.TopologyFingerprint);
        return TryGetPreparedEmployeeOutdoorRoute(employee, npc, npc.currentLocation, approach, false, out Stack<Point>? preparedPath) && preparedPath != null;
    }

    private bool TryPrepareEmployeeCommuteDirectTarget(EmployeeState employee, NPC npc, EmployeeCommutePrewarmRequest request)
    {
        // A missing location, a failed candidate search or a null path all return false and fall
        // back to the retry counting in the caller.
        if (npc.currentLocation == null || !TryFindEmployeeRouteCandidatePath(employee, npc, npc.currentLocation, request.TargetTile, "commute-prewarm-direct", out Stack<Point>? path, out _) || path == null) return false;
        PrepareEmployeeOutdoorRoute(employee, npc, npc.currentLocation, request.TargetTile, path);
        return true;
    }

    private void HandleStaffBreakCustomerPause()
    {
        // The window includes LunchBreakStartTime and excludes LunchBreakEndTime. Outside it
        // nothing is marked or saved.
        if (Game1.timeOfDay < LunchBreakStartTime || Game1.timeOfDay >= LunchBreakEndTime)
        {
            return;
        }

        int today = Game1.Date.TotalDays;
        Dictionary<string, List<EmployeeState>>? scopedBreakers = null;
        foreach (EmployeeState employee in GetAllScopedEmployees())
        {
            // Eligible employees are those active today, with a work location, and not yet handled
            // today. This makes the marking run once per employee per day.
            if (!IsActiveEmployeeOnDay(employee, today) || string.IsNullOrWhiteSpace(employee.WorkLocationName) || employee.LastBreakHandledDay == today)
            {
                continue;
            }

            // The dictionary is only created once someone qualifies and groups names ignoring
            // case. On most ticks in the window the method allocates nothing and returns early.
            scopedBreakers ??= new(StringComparer.OrdinalIgnoreCase);
            if (!scopedBreakers.TryGetValue(employee.WorkLocationName, out List<EmployeeState>? breakers))
            {
                breakers = new();
                scopedBreakers[employee.WorkLocationName] = breakers;
            }
            breakers.Add(employee);
        }
        if (scopedBreakers == null) return;

        bool saveNeeded = false;
        // One info line is logged per store. Each of its employees is stamped with today.
        foreach ((string locationName, List<EmployeeState> breakers) in scopedBreakers)
        {
            foreach (EmployeeState employee in breakers)
            {
                employee.LastBreakHandledDay = today;
                saveNeeded = true;
            }
            services.Monitor.Log($"COS staff lunch break paused new customer spawns for store={locationName}.", LogLevel.Info);
        }
        // A single save covers all employees marked this tick, rather than one save per employee.
        if (saveNeeded) services.Save.Save(false);
    }

    public void CleanupRuntimeEmployees()
    {
        // Every location is scanned, and returning true keeps the iteration going. Characters
        // whose names start with RuntimePrefix, ignoring case, are removed.
        Utility.ForEachLocation(location =>
        {
            // The index walks backward so RemoveAt does not shift the entries not yet visited.
            for (int i = location.characters.Count - 1; i >= 0; i--)
            {
                if (location.characters[i].Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    location.characters.RemoveAt(i);
                }
            }

            return true;
        }, true, true);
        // All per-employee route, prewarm, meal, restock, break and cache dictionaries are
        // emptied. A later UpdateEmployees therefore starts from freshly created NPCs with no
        // carried-over targets or retry ticks.
        runtimeEmployees.Clear();
        nextRouteRetryTicks.Clear();
        routeStepCache.Clear();
        routeStepFailureRetryTicks.Clear();
        routeStepFailureCounts.Clear();
        routeStepCandidateFailureRetryTicks.Clear();
        activeEmployeeRouteSteps.Clear();
        preparedEmployeeOutdoorRoutes.Clear();
        employeeCommutePrewarmQueue.Clear();
        readyEmployeeCommutePrewarms.Clear();
        employeeCommutePrewarmBypassRetryTicks.Clear();
        preparedEmployeeDoorApproaches.Clear();
        inboundEmployeeCommuteTransitions.Clear();
        employeeReturnCommuteTransitionIndices.Clear();
        lastEmployeeCommuteTransitions.Clear();
        activeEmployeePathTargets.Clear();
        activeEmployeePathLocations.Clear();
        activeEmployeePathReasons.Clear();
        nextLongEmployeeOffscreenRouteLogTicks.Clear();
        actionWarpRouteStepCache.Clear();
        nextRouteLogTicks.Clear();
        leisureAnimationKeyCache.Clear();
        mealAnimationKeyCache.Clear();
        nextRestockDebugLogTicks.Clear();
        nextRestockPlanTicks.Clear();
        lastRestockPlanDiagnostics.Clear();
        restockPlanProbeCursors.Clear();
        restockerDoorwayDispersalCursors.Clear();
        lastCashierStationDiagnostics.Clear();
        mealAssignments.Clear();
        activeMealSessions.Clear();
        mealAssignmentCursors.Clear();
        restAreaAssignments.Clear();
        nextBreakActivityTicks.Clear();
        breakReturnHandledDays.Clear();
        stableIndoorWorkTiles.Clear();
        preparedRandomWalkRoutes.Clear();
        employeeRouteStalls.Clear();
        employeeHatHeadRows.Clear();
        mealAssignmentBatchKeys.Clear();
        mealAssignmentAttemptTicks.Clear();
        // Source restoration runs before sourceNpcCache is cleared, so any use of that cache
        // during restoration still finds its entries.
        RestoreAllEmployeeSources();
        sourceNpcCache.Clear();
    }
}
