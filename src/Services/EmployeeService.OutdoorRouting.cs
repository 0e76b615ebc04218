/*
 * Moves employee NPCs within and between game locations while limiting how much path building
 * happens each simulation tick. TryRouteEmployeeTowardLocation picks a route step (exit tile,
 * approach tile, next location) for each employee, phase and location pair and caches it. It warps
 * the NPC through the exit once the NPC is next to it, and otherwise walks toward the approach
 * tile through EnsureEmployeeOutdoorPath. Path searches go through RuntimeRoutes along with a flag
 * saying whether this tick's budget has room, and lastEmployeeRoutePathBuildDeferred lets callers
 * tell a postponed search from a real failure. When no farmer is in the location, the walk can run
 * as an offscreen route stored on EmployeeState, which DriveOffscreenEmployeePath validates,
 * advances, or reveals once a farmer arrives. Point.Zero stands for "no tile" throughout, so tile
 * (0,0) cannot serve as a target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Pathfinding;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Returns true while the employee is still being handled: moving, warped, waiting on a
    /// prewarm, or held back by budget or a retry delay. It returns false only when routing failed
    /// on this call. Time spent resolving the step, resolving the approach and ensuring the path is
    /// measured separately and passed to every diagnostic log call.
    /// </summary>
    private bool TryRouteEmployeeTowardLocation(EmployeeState employee, NPC npc, GameLocation destination, string phase)
    {
        // Without a current location there is nothing to route from, so this fails without
        // logging.
        if (npc.currentLocation is null)
        {
            return false;
        }

        var totalStopwatch = Stopwatch.StartNew();
        long stepMilliseconds = 0;
        long approachMilliseconds = 0;
        long ensureMilliseconds = 0;
        var current = npc.currentLocation;
        // A recent failure stored a retry tick. Until that tick passes, this reports success
        // without searching, so the caller keeps waiting instead of failing on every tick.
        if (ShouldDeferEmployeeRouteSearch(employee, phase))
        {
            LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, null, null, default, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, "deferred");
            return true;
        }

        // The key includes topology fingerprints of both maps, so a change in either map's routing
        // topology produces a new key and the old cached step is no longer found.
        var stepKey = GetActiveEmployeeRouteStepKey(employee, phase, current, destination);
        if (!activeEmployeeRouteSteps.TryGetValue(stepKey, out var step))
        {
            var commuteKey = GetEmployeeCommutePrewarmKey(employee, EmployeeCommutePrewarmKind.RouteStep, current, npc.TilePoint, destination.NameOrUniqueName, Point.Zero, Point.Zero, phase);
            // A step is resolved only after the commute prewarm for this start tile, destination
            // and phase is ready. Remove both checks that readiness and uses it up, so each ready
            // prewarm allows one resolve. Otherwise the prewarm is queued and the call reports
            // that it is in progress.
            if (!readyEmployeeCommutePrewarms.Remove(commuteKey) && !IsEmployeeCommutePrewarmBypassed(commuteKey))
            {
                EnqueueEmployeeCommuteRoutePrewarm(employee, current, npc.TilePoint, destination, phase, "route-step");
                LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, null, null, default, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, "prewarm-pending");
                return true;
            }

            var stepStopwatch = Stopwatch.StartNew();
            var resolvedStep = ResolveEmployeeRouteStep(current, destination, npc, employee);
            stepStopwatch.Stop();
            stepMilliseconds = stepStopwatch.ElapsedMilliseconds;
            // When no step comes back, the deferred flag decides the result: a budget postponement
            // returns true so the next tick retries, and a genuine miss returns false.
            if (!resolvedStep.HasValue)
            {
                var detail = lastEmployeeRoutePathBuildDeferred ? "route-step-budget-deferred" : "no-route-step";
                LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, null, null, default, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, detail);
                return lastEmployeeRoutePathBuildDeferred;
            }

            step = resolvedStep.Value;
            activeEmployeeRouteSteps[stepKey] = step;
        }

        // Being within one tile of the exit by Distance is close enough to warp, so no walking
        // path is built for that last stretch.
        if (Distance(npc.TilePoint, step.ExitTile) <= 1)
        {
            var warped = TryWarpEmployeeThroughExit(employee, npc, current, step.ExitTile, step.NextLocationName);
            if (warped)
            {
                // A successful warp clears any retry delay for this phase, so routing in the next
                // location is not held back.
                nextRouteRetryTicks.Remove(GetEmployeeRouteKey(employee, phase));
            }
            else
            {
                // A failed warp removes the step from both the active map and the per-tile step
                // cache, so the next call resolves a fresh step instead of retrying the same exit.
                activeEmployeeRouteSteps.Remove(stepKey);
                routeStepCache.Remove(GetEmployeeRouteStepCacheKey(current, destination, npc.TilePoint));
            }

            LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, step, step.ApproachTile, default, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, warped ? "warp" : "warp-failed");
            return warped;
        }

        // If a path toward this approach tile is already running for this phase, it is kept and
        // the approach is not resolved again.
        if (TryContinueActiveEmployeeRouteStepPath(employee, npc, current, phase, step.ApproachTile))
        {
            LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, step, step.ApproachTile, default, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, "active-route-step");
            return true;
        }

        var approachStopwatch = Stopwatch.StartNew();
        // The result can differ from the stored approach tile when that tile is not reachable;
        // Point.Zero means no usable tile was found.
        var approach = ResolveReachableEmployeeApproachTile(employee, current, npc, step.ExitTile, step.ApproachTile, out var approachDiagnostic);
        approachStopwatch.Stop();
        approachMilliseconds = approachStopwatch.ElapsedMilliseconds;
        if (approach == Point.Zero)
        {
            // A budget-deferred miss keeps the cached step for a retry. A genuine miss removes it
            // from both caches so that a different step can be chosen next time.
            var approachDetail = lastEmployeeRoutePathBuildDeferred;
            if (!approachDetail)
            {
                activeEmployeeRouteSteps.Remove(stepKey);
                routeStepCache.Remove(GetEmployeeRouteStepCacheKey(current, destination, npc.TilePoint));
            }

            LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, step, approach, approachDiagnostic, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, approachDetail ? "approach-budget-deferred" : "approach-zero");
            return approachDetail;
        }

        if (approach != step.ApproachTile)
        {
            // The replacement approach tile is written back to both caches. The route step cache
            // entry is keyed by the NPC's current tile.
            step = step with { ApproachTile = approach };
            activeEmployeeRouteSteps[stepKey] = step;
            routeStepCache[GetEmployeeRouteStepCacheKey(current, destination, npc.TilePoint)] = step;
        }

        var ensureStopwatch = Stopwatch.StartNew();
        // An NPC already on the approach tile counts as started, and no path is requested.
        var arrived = IsAtTile(npc, approach);
        var pathResult = arrived
            ? EmployeeOutdoorPathResult.Started
            : EnsureEmployeeOutdoorPath(employee, npc, current, approach, phase, $"route-step exit={step.ExitTile} next={step.NextLocationName}");
        ensureStopwatch.Stop();
        ensureMilliseconds = ensureStopwatch.ElapsedMilliseconds;
        var deferred = pathResult == EmployeeOutdoorPathResult.Deferred;
        // The move also counts as started when the employee's current target already matches this
        // approach tile, even if EnsureEmployeeOutdoorPath reported Failed.
        var started = arrived || pathResult == EmployeeOutdoorPathResult.Started || IsEmployeeCurrentTarget(employee, npc, current, approach, phase);
        if (started)
        {
            nextRouteRetryTicks.Remove(GetEmployeeRouteKey(employee, phase));
        }

        // The log detail is checked in this order: budget-deferred, then arrived, then
        // controller-active, then move-not-started.
        LogEmployeeOutdoorRouteDiagnostic(employee, npc, current, destination, phase, step, approach, approachDiagnostic, totalStopwatch, stepMilliseconds, approachMilliseconds, ensureMilliseconds, deferred ? "budget-deferred" : started ? arrived ? "arrived" : "controller-active" : "move-not-started");
        // A deferred path still returns true so the caller waits. Only a move that did not start
        // and was not deferred returns false.
        return started || deferred;
    }

    /// <summary>
    /// Keys start with the employee Id and a colon, which ClearActiveEmployeeRouteSteps relies on
    /// for its prefix match. The fingerprints are printed as 16-digit hexadecimal.
    /// </summary>
    private string GetActiveEmployeeRouteStepKey(EmployeeState employee, string phase, GameLocation current, GameLocation destination)
    {
        var currentFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(current);
        var destinationFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(destination);
        return $"{employee.Id}:{phase}:{current.NameOrUniqueName}->{destination.NameOrUniqueName}:topology={currentFingerprint:X16}-{destinationFingerprint:X16}";
    }

    private void ClearActiveEmployeeRouteSteps(EmployeeState employee)
    {
        var prefix = employee.Id + ":";
        // ToArray takes a snapshot of the matching keys, so entries can be removed without
        // changing the dictionary while it is being enumerated.
        foreach (var key in activeEmployeeRouteSteps.Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            activeEmployeeRouteSteps.Remove(key);
        }
    }

    /// <summary>
    /// Example: a failed search at tick 1000 stores 1180 in EnsureEmployeeOutdoorPath. This method
    /// then returns true for ticks 1000 through 1179 and false from tick 1180 on.
    /// </summary>
    private bool ShouldDeferEmployeeRouteSearch(EmployeeState employee, string phase)
    {
        var key = GetEmployeeRouteKey(employee, phase);
        return nextRouteRetryTicks.TryGetValue(key, out var retryTick)
            && services.WorldSimulationClock.Tick < retryTick;
    }

    /// <summary>
    /// Unlike the step key, this key contains no location. Retry delays, active path records and
    /// path reasons therefore follow the employee's phase in whatever location they are in.
    /// </summary>
    private string GetEmployeeRouteKey(EmployeeState employee, string phase)
    {
        return employee.Id + ":" + phase;
    }

    /// <summary>
    /// Gates the outdoor path code. EnsureEmployeeOutdoorPath, KeepEmployeePathActive and the
    /// offscreen driver do nothing for other phases.
    /// </summary>
    private bool IsProtectedEmployeeOutdoorRoutePhase(string phase)
    {
        return phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase)
            || phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts the same two phases as IsProtectedEmployeeOutdoorRoutePhase. It decides whether a
    /// path search may end on a target that is reserved.
    /// </summary>
    private bool IsSharedEmployeeOutdoorTargetPhase(string phase)
    {
        return phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase)
            || phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The counters cover one simulation tick. The first call in a new tick resets the build count,
    /// the elapsed time and the deferred flag. The method also records the tick on which the
    /// player's location name changed, using an empty name when Game1.currentLocation is null.
    /// </summary>
    private void UpdateEmployeeRouteWorkFrame()
    {
        if (employeeRouteWorkFrameTick != services.WorldSimulationClock.Tick)
        {
            employeeRouteWorkFrameTick = services.WorldSimulationClock.Tick;
            employeeRouteWorkPathBuildsThisTick = 0;
            employeeRouteWorkPathBuildElapsedStopwatchTicks = 0;
            lastEmployeeRoutePathBuildDeferred = false;
        }

        var playerLocationName = Game1.currentLocation?.NameOrUniqueName ?? "";
        if (!playerLocationName.Equals(employeeRouteWorkPlayerLocationName, StringComparison.OrdinalIgnoreCase))
        {
            employeeRouteWorkPlayerLocationName = playerLocationName;
            employeeRouteWorkPlayerLocationEnteredTick = services.WorldSimulationClock.Tick;
        }
    }

    private bool HasEmployeeRoutePathBuildCapacity()
    {
        UpdateEmployeeRouteWorkFrame();
        // Converts the millisecond budget into stopwatch ticks, with a floor of one tick. For
        // example, at 10,000,000 ticks per second a 2 ms budget becomes 20,000 ticks.
        var elapsedBudget = Math.Max(1, Stopwatch.Frequency * EmployeeRouteWorkPathBuildBudgetMs / 1000);
        // Capacity needs room under both limits, the build count and the elapsed time. Reaching
        // either one stops further builds this tick.
        return employeeRouteWorkPathBuildsThisTick < EmployeeRouteWorkMaxPathBuildsPerTick
            && employeeRouteWorkPathBuildElapsedStopwatchTicks < elapsedBudget;
    }

    /// <summary>
    /// A reveal counts as one path build but adds no elapsed time. When the budget is full, the
    /// reason is recorded under the employee's current phase and the reveal is refused.
    /// </summary>
    private bool TrySpendEmployeeRevealWork(EmployeeState employee, NPC npc, GameLocation location)
    {
        if (!HasEmployeeRoutePathBuildCapacity())
        {
            var key = GetEmployeeRouteKey(employee, employee.Phase);
            activeEmployeePathReasons[key] = $"routeWork=reveal budget=deferred reason=budget-exhausted elapsedMs={GetEmployeeRoutePathBuildElapsedMilliseconds()}";
            return false;
        }

        employeeRouteWorkPathBuildsThisTick++;
        services.Monitor.Log(
            $"COS employee route work budget: routeWork=reveal, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, used={employeeRouteWorkPathBuildsThisTick}/3",
            LogLevel.Trace);
        return true;
    }

    private void RecordEmployeeRoutePathWork(EmployeeState employee, NPC npc, GameLocation location, string workKind, RuntimePathWork pathWork)
    {
        // Only builds that actually started are counted. Negative elapsed values are clamped to
        // zero so the running total never decreases.
        if (pathWork.PathBuildStarted)
        {
            employeeRouteWorkPathBuildsThisTick++;
            employeeRouteWorkPathBuildElapsedStopwatchTicks += Math.Max(0, pathWork.ElapsedStopwatchTicks);
            services.Monitor.Log(
                $"COS employee route work budget: routeWork={workKind}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, phase={employee.Phase}, loc={location.NameOrUniqueName}, tile={npc.TilePoint}, used={employeeRouteWorkPathBuildsThisTick}/3",
                LogLevel.Trace);
        }

        // Setting the shared deferred flag is how TryRouteEmployeeTowardLocation learns that a
        // miss was a postponement. The reason is keyed by the employee's current phase, not by a
        // passed-in phase.
        if (pathWork.Deferred)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            var key = GetEmployeeRouteKey(employee, employee.Phase);
            activeEmployeePathReasons[key] = $"routeWork={workKind} budget=deferred reason=path-build-budget-exhausted elapsedMs={GetEmployeeRoutePathBuildElapsedMilliseconds()}";
        }
    }

    private bool TryCreateBudgetedEmployeeController(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        int finalFacingDirection,
        out PathFindController? controller,
        out string failureReason,
        string workKind = "",
        bool requireUnreservedTarget = false,
        bool useCharacterBoundsEndpoint = false,
        string? tracePrefix = null, bool stopOnBlocked = false, bool allowCharacterBoundsReachability = false, bool allowSlowCriticalMove = false)
    {
        // Other names callers use: tracePrefix for workKind, stopOnBlocked (a reserved target stops the search) for
        // requireUnreservedTarget, allowCharacterBoundsReachability for useCharacterBoundsEndpoint. allowSlowCriticalMove lets a
        // move that must happen build its path even when this tick's path budget is spent.
        workKind = tracePrefix ?? workKind;
        requireUnreservedTarget |= stopOnBlocked;
        useCharacterBoundsEndpoint |= allowCharacterBoundsReachability;
        controller = null;
        failureReason = "";
        UpdateEmployeeRouteWorkFrame();
        // Static reachability is checked before any budget is spent. A deferred probe sets the
        // flag so callers retry later, and an unreachable target fails at once with both tiles in
        // the reason.
        var staticReachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, npc.TilePoint, target);
        if (staticReachability == StaticRouteReachability.Deferred)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            failureReason = "static-reachability-deferred";
            return false;
        }

        if (staticReachability == StaticRouteReachability.Unreachable)
        {
            failureReason = $"static-unreachable from={npc.TilePoint} target={target}";
            return false;
        }

        // Budget availability is passed on rather than checked here. Whether a build ran or was
        // deferred comes back in pathWork, and each search is capped at 10,000 nodes.
        var pathBudgetAvailable = HasEmployeeRoutePathBuildCapacity() || allowSlowCriticalMove;
        var created = useCharacterBoundsEndpoint
            ? services.RuntimeRoutes.TryCreateBudgetedControllerWithCharacterBoundsEndpoint(
                npc,
                location,
                target,
                finalFacingDirection,
                out controller,
                out failureReason,
                out var pathWork,
                SharedSimulationBudgetDomain.Employee,
                pathBudgetAvailable,
                maximumSearchNodes: 10000,
                ownerServiceLabel: employee.Id,
                requireUnreservedTarget: requireUnreservedTarget)
            : services.RuntimeRoutes.TryCreateBudgetedController(
                npc,
                location,
                target,
                finalFacingDirection,
                out controller,
                out failureReason,
                out pathWork,
                SharedSimulationBudgetDomain.Employee,
                pathBudgetAvailable,
                maximumSearchNodes: 10000,
                ownerServiceLabel: employee.Id,
                requireUnreservedTarget: requireUnreservedTarget);
        // Every call's work is recorded, so the tick counters and the deferred flag reflect this
        // attempt even when it failed.
        RecordEmployeeRoutePathWork(employee, npc, location, workKind, pathWork);
        return created;
    }

    private bool TryFindEmployeeRouteCandidatePath(
        EmployeeState employee,
        NPC npc,
        GameLocation location,
        Point target,
        string workKind,
        out Stack<Point>? path,
        out string failureReason)
    {
        // The flag is reset first, so a caller reading it after this returns sees only this
        // search's deferral and not one left from earlier in the tick.
        lastEmployeeRoutePathBuildDeferred = false;
        path = null;
        failureReason = "";
        var staticReachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, npc.TilePoint, target);
        if (staticReachability == StaticRouteReachability.Deferred)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            failureReason = "static-reachability-deferred";
            return false;
        }

        if (staticReachability == StaticRouteReachability.Unreachable)
        {
            failureReason = $"static-unreachable from={npc.TilePoint} target={target}";
            return false;
        }

        // Candidate searches allow the target to be reserved by others. Success needs both a found
        // result and a non-null path.
        var found = services.RuntimeRoutes.TryFindBudgetedVanillaPath(npc, location, target, out path, out failureReason, out var pathWork, SharedSimulationBudgetDomain.Employee, HasEmployeeRoutePathBuildCapacity(), maximumSearchNodes: 10000, ownerServiceLabel: employee.Id, requireUnreservedTarget: false);
        RecordEmployeeRoutePathWork(employee, npc, location, workKind, pathWork);
        return found && path is not null;
    }

    private void PrepareEmployeeOutdoorRoute(EmployeeState employee, NPC npc, GameLocation location, Point target, Stack<Point> path)
    {
        // Each employee holds at most one prepared route, and a new one replaces the old. The
        // start tile is stored so the route is only used from that exact position.
        preparedEmployeeOutdoorRoutes[employee.Id] = new PreparedEmployeeOutdoorRoute(location.NameOrUniqueName, npc.TilePoint, target, path);
    }

    private bool TryGetPreparedEmployeeOutdoorRoute(EmployeeState employee, NPC npc, GameLocation location, Point target, bool consume, out Stack<Point>? path)
    {
        path = null;
        // The route matches only if the NPC is still in the same location on the same start tile
        // and the target is unchanged. A route that does not match is ignored but stays stored
        // until it is replaced or consumed.
        if (!preparedEmployeeOutdoorRoutes.TryGetValue(employee.Id, out var prepared)
            || !prepared.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || prepared.StartTile != npc.TilePoint
            || prepared.TargetTile != target)
        {
            return false;
        }

        path = prepared.Path;
        // Passing consume as false lets EnsureEmployeeOutdoorPath check that a route exists
        // without taking it.
        if (consume)
        {
            preparedEmployeeOutdoorRoutes.Remove(employee.Id);
        }

        return true;
    }

    private long GetEmployeeRoutePathBuildElapsedMilliseconds()
    {
        // Integer division truncates. For example, 15,000 stopwatch ticks at 10,000,000 ticks per
        // second give 1 ms.
        return employeeRouteWorkPathBuildElapsedStopwatchTicks * 1000 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Applies only in protected phases. If a controller exists, it is set to non-destructive
    /// schedule pathing, bound to the NPC's current location, and the NPC's forceUpdateTimer is
    /// raised to at least 250. Without a controller, only the underfoot flag is cleared.
    /// </summary>
    private void KeepEmployeePathActive(EmployeeState employee, NPC npc)
    {
        if (!IsProtectedEmployeeOutdoorRoutePhase(employee.Phase))
        {
            return;
        }

        npc.willDestroyObjectsUnderfoot = false;
        if (npc.controller is not null)
        {
            npc.controller.nonDestructivePathing = true;
            npc.controller.NPCSchedule = true;
            if (npc.currentLocation is not null)
            {
                npc.controller.location = npc.currentLocation;
            }

            npc.forceUpdateTimer = Math.Max(npc.forceUpdateTimer, 250);
        }
    }

    private bool TryContinueActiveEmployeeRouteStepPath(EmployeeState employee, NPC npc, GameLocation location, string phase, Point requestedTarget)
    {
        if (!IsProtectedEmployeeOutdoorRoutePhase(phase))
        {
            return false;
        }

        var key = GetEmployeeRouteKey(employee, phase);
        // Continuing needs a recorded, non-zero target in the same location as the recorded path.
        if (!activeEmployeePathTargets.TryGetValue(key, out var activeTarget)
            || activeTarget == Point.Zero
            || !activeEmployeePathLocations.TryGetValue(key, out var activeLocationName)
            || !activeLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A Point.Zero request accepts any active target; any other request must match the
        // recorded target exactly.
        if (requestedTarget != Point.Zero && activeTarget != requestedTarget)
        {
            return false;
        }

        // A running offscreen route or an existing controller means the path is still live. Its
        // settings are refreshed and the call reports that it is continuing.
        if (employee.OffscreenRouteActive || npc.controller is not null)
        {
            KeepEmployeePathActive(employee, npc);
            return true;
        }

        // Otherwise movement restarts toward the recorded target, trying the distant cursor first
        // and then a visible window slice; this returns false if neither starts.
        return TryStartDistantEmployeeRouteCursor(employee, npc, location, activeTarget, phase, "continue-active-cursor")
            || TryStartVisibleEmployeeRouteSlice(employee, npc, location, activeTarget, phase, "continue-active-window");
    }

    private EmployeeOutdoorPathResult EnsureEmployeeOutdoorPath(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase, string reason)
    {
        // Outside protected phases, with no target, or when the NPC is not in this location, no
        // path is built.
        if (!IsProtectedEmployeeOutdoorRoutePhase(phase) || target == Point.Zero || npc.currentLocation != location)
        {
            return EmployeeOutdoorPathResult.Failed;
        }

        var key = GetEmployeeRouteKey(employee, phase);
        // A path already recorded for the same target and location is reused before any new
        // search. If neither a live path nor a restart works, execution falls through to a fresh
        // search.
        if (activeEmployeePathTargets.TryGetValue(key, out var activeTarget)
            && activeTarget == target
            && activeEmployeePathLocations.TryGetValue(key, out var activeLocationName)
            && activeLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            if (employee.OffscreenRouteActive || npc.controller is not null)
            {
                KeepEmployeePathActive(employee, npc);
                return EmployeeOutdoorPathResult.Started;
            }

            if (TryStartDistantEmployeeRouteCursor(employee, npc, location, target, phase, "reuse-cursor " + reason)
                || TryStartVisibleEmployeeRouteSlice(employee, npc, location, target, phase, "reuse-window " + reason))
            {
                return EmployeeOutdoorPathResult.Started;
            }
        }

        // The retry delay is checked only after reuse, so a live path keeps running during the
        // delay.
        if (ShouldDeferEmployeeRouteSearch(employee, phase))
        {
            return EmployeeOutdoorPathResult.Deferred;
        }

        // If no prepared route matches the current tile, a direct-target prewarm is queued and the
        // call waits, unless that prewarm is bypassed.
        if (!TryGetPreparedEmployeeOutdoorRoute(employee, npc, location, target, consume: false, out _))
        {
            var targetPrewarmKey = EnqueueEmployeeCommuteDirectTargetPrewarm(employee, npc, location, target, phase, reason);
            if (!IsEmployeeCommutePrewarmBypassed(targetPrewarmKey))
            {
                return EmployeeOutdoorPathResult.Deferred;
            }
        }

        // With no farmer in the location, an unseen route segment is tried first. NotApplicable
        // falls through to the normal path build.
        if (!location.farmers.Any())
        {
            var unseenResult = TryStartUnseenEmployeeRouteSegment(employee, npc, location, target, phase, reason);
            if (unseenResult != EmployeeOutdoorPathResult.NotApplicable)
            {
                return unseenResult;
            }
        }

        var diagnostic = "";
        // A prepared route is consumed when one exists, and only otherwise does a budgeted search
        // run.
        var found = TryGetPreparedEmployeeOutdoorRoute(employee, npc, location, target, consume: true, out var path);
        if (!found)
        {
            var pathBudgetAvailable = HasEmployeeRoutePathBuildCapacity();
            // The guard admits only protected phases, and both are shared-target phases, so this
            // search does not require an unreserved target.
            found = services.RuntimeRoutes.TryFindBudgetedVanillaPath(
                npc,
                location,
                target,
                out path,
                out diagnostic,
                out var pathWork,
                SharedSimulationBudgetDomain.Employee,
                pathBudgetAvailable,
                maximumSearchNodes: 10000,
                ownerServiceLabel: employee.Id,
                requireUnreservedTarget: !IsSharedEmployeeOutdoorTargetPhase(phase));
            RecordEmployeeRoutePathWork(employee, npc, location, "path-build", pathWork);
            // A deferred build returns without setting a retry delay, so the next tick can try
            // again at once.
            if (pathWork.Deferred)
            {
                return EmployeeOutdoorPathResult.Deferred;
            }
        }

        if (!found || path is null)
        {
            // A real failure blocks new searches for this phase for 180 ticks through
            // ShouldDeferEmployeeRouteSearch.
            nextRouteRetryTicks[key] = services.WorldSimulationClock.Tick + 180;
            LogEmployeeRouteFailure(employee, npc, location, target, phase, diagnostic);
            return EmployeeOutdoorPathResult.Failed;
        }

        // An empty path means the NPC is already at the target, so nothing needs to start.
        if (path.Count == 0)
        {
            return EmployeeOutdoorPathResult.Started;
        }

        // The nodes start with the current tile, followed by the stack in pop order. Node 0 is the
        // starting point and the index moves toward the target; for example, a 5-step path gives 6
        // nodes.
        var nodes = new List<Point>(path.Count + 1) { npc.TilePoint };
        nodes.AddRange(path);
        // Each successful plan gets a new id, resets the node index and blocked count, and
        // increments the replan count.
        employee.PathPlanId = Guid.NewGuid().ToString("N");
        employee.PathSegmentKind = phase + ":vanilla";
        employee.PathNodes = nodes;
        employee.PathNodeIndex = 0;
        employee.PathBlockedTicks = 0;
        employee.PathReplanCount++;
        employee.RouteIntent = $"target={target};driver=employee-route-budget;reason={reason};pathCount={path.Count}";
        employee.TargetTile = target;
        employee.Phase = phase;
        // Reservations are invalidated after the employee's target tile is set, so earlier
        // reservation data is not reused for this plan.
        services.RuntimeRoutes.InvalidateReservations();
        // These records are what the reuse branch above and TryContinueActiveEmployeeRouteStepPath
        // check.
        activeEmployeePathTargets[key] = target;
        activeEmployeePathLocations[key] = location.NameOrUniqueName;
        activeEmployeePathReasons[key] = $"path target={target} count={path.Count} reason={reason}";
        // With no farmer present, the path runs as an offscreen route instead of a visible
        // controller.
        if (!location.farmers.Any() && path.Count > 0)
        {
            StartOffscreenProtectedEmployeeRoute(employee, npc, location, npc.TilePoint, target, path.Count, nodes);
            return EmployeeOutdoorPathResult.Started;
        }

        // A long path seen by a farmer starts as a visible window slice. If the slice fails to
        // start, the full controller below is used instead.
        if (path.Count > EmployeeVisibleRouteWindowNodeCount
            && TryStartVisibleEmployeeRouteSlice(employee, npc, location, target, phase, "initial-visible-window " + reason))
        {
            return EmployeeOutdoorPathResult.Started;
        }

        npc.temporaryController = null;
        npc.willDestroyObjectsUnderfoot = false;
        // The controller walks the whole path without destroying objects and finishes facing the
        // NPC's current direction.
        npc.controller = new PathFindController(path, location, npc, target)
        {
            nonDestructivePathing = true,
            NPCSchedule = true,
            finalFacingDirection = npc.FacingDirection
        };
        services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
        KeepEmployeePathActive(employee, npc);
        return EmployeeOutdoorPathResult.Started;
    }

    private EmployeeOffscreenRouteDriveResult DriveOffscreenEmployeePath(EmployeeState employee, NPC npc)
    {
        // An active offscreen route is validated first, and an invalid one is recovered before any
        // other check.
        if (employee.OffscreenRouteActive)
        {
            var invalidReason = DescribeInvalidOffscreenEmployeeRoute(employee, npc);
            if (!string.IsNullOrWhiteSpace(invalidReason))
            {
                RecoverInvalidOffscreenEmployeeRoute(employee, npc, invalidReason);
                return EmployeeOffscreenRouteDriveResult.RecoveredInvalid;
            }
        }

        if (npc.currentLocation is null || !IsProtectedEmployeeOutdoorRoutePhase(employee.Phase))
        {
            return EmployeeOffscreenRouteDriveResult.Inactive;
        }

        var location = npc.currentLocation;
        var current = npc.TilePoint;
        // When a farmer is present, an active offscreen route either keeps advancing in simulation
        // while the reveal is deferred, or is revealed as visible movement.
        if (location.farmers.Any())
        {
            if (employee.OffscreenRouteActive)
            {
                if (ShouldDeferEmployeeOffscreenRouteReveal(employee, npc, location))
                {
                    TryAdvanceOffscreenProtectedEmployeePath(employee, npc, location, current);
                    if (!employee.OffscreenRouteActive)
                    {
                        return EmployeeOffscreenRouteDriveResult.Inactive;
                    }

                    return EmployeeOffscreenRouteDriveResult.Active;
                }

                RevealOffscreenEmployeeRoute(employee, npc, location, reason: "offscreen-reveal");
            }

            // Whether the route is still active after a reveal decides the result.
            if (!employee.OffscreenRouteActive)
            {
                return EmployeeOffscreenRouteDriveResult.Inactive;
            }

            return EmployeeOffscreenRouteDriveResult.Active;
        }

        // With no farmer present, an active offscreen route advances in simulation.
        if (employee.OffscreenRouteActive)
        {
            TryAdvanceOffscreenProtectedEmployeePath(employee, npc, location, current);
            if (!employee.OffscreenRouteActive)
            {
                return EmployeeOffscreenRouteDriveResult.Inactive;
            }

            return EmployeeOffscreenRouteDriveResult.Active;
        }

        // A visible controller with no farmer present is also passed to the advance step. The
        // result comes from OffscreenRouteActive afterwards.
        if (npc.controller is not null)
        {
            TryAdvanceOffscreenProtectedEmployeePath(employee, npc, location, current);
        }

        if (!employee.OffscreenRouteActive)
        {
            return EmployeeOffscreenRouteDriveResult.Inactive;
        }

        return EmployeeOffscreenRouteDriveResult.Active;
    }

    /// <summary>
    /// Returns the first problem found, and an empty string means the route is valid. Stored state
    /// is checked first, then the tick range, duration limits and node bookkeeping, and finally map
    /// bounds and walkability.
    /// </summary>
    private string DescribeInvalidOffscreenEmployeeRoute(EmployeeState employee, NPC npc)
    {
        if (!employee.OffscreenRouteActive)
        {
            return "";
        }

        if (!IsProtectedEmployeeOutdoorRoutePhase(employee.Phase))
        {
            return $"phase-not-protected phase={employee.Phase}";
        }

        if (npc.currentLocation is null)
        {
            return "runtime-location-missing";
        }

        if (string.IsNullOrWhiteSpace(employee.OffscreenRouteLocationName))
        {
            return "route-location-missing";
        }

        if (!employee.OffscreenRouteLocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return $"route-location-mismatch expected={employee.OffscreenRouteLocationName} actual={npc.currentLocation.NameOrUniqueName}";
        }

        if (string.IsNullOrWhiteSpace(employee.OffscreenRoutePhase))
        {
            return "route-phase-missing";
        }

        if (!employee.OffscreenRoutePhase.Equals(employee.Phase, StringComparison.OrdinalIgnoreCase))
        {
            return $"route-phase-mismatch expected={employee.OffscreenRoutePhase} actual={employee.Phase}";
        }

        if (employee.OffscreenRouteStartTile == Point.Zero)
        {
            return "route-start-missing";
        }

        if (employee.OffscreenRouteTargetTile == Point.Zero)
        {
            return "route-target-missing";
        }

        // The start tick must lie between zero and the current tick.
        if (employee.OffscreenRouteStartedTick < 0)
        {
            return $"route-start-tick-invalid value={employee.OffscreenRouteStartedTick}";
        }

        if (employee.OffscreenRouteStartedTick > services.WorldSimulationClock.Tick)
        {
            return $"route-start-tick-future value={employee.OffscreenRouteStartedTick} now={services.WorldSimulationClock.Tick}";
        }

        if (employee.OffscreenRouteDurationTicks < EmployeeOffscreenRouteMinDurationTicks
            || employee.OffscreenRouteDurationTicks > EmployeeOffscreenRouteMaxDurationTicks)
        {
            return $"route-duration-invalid value={employee.OffscreenRouteDurationTicks}";
        }

        if (employee.OffscreenRoutePathCount <= 0)
        {
            return $"route-path-count-invalid value={employee.OffscreenRoutePathCount}";
        }

        if (employee.PathNodes.Count < 2)
        {
            return $"route-nodes-missing count={employee.PathNodes.Count}";
        }

        // The node index must point inside PathNodes.
        if (employee.PathNodeIndex < 0 || employee.PathNodeIndex >= employee.PathNodes.Count)
        {
            return $"route-node-index-invalid value={employee.PathNodeIndex} count={employee.PathNodes.Count}";
        }

        if (!npc.currentLocation.isTileOnMap(employee.OffscreenRouteStartTile.ToVector2()))
        {
            return $"route-start-off-map tile={employee.OffscreenRouteStartTile}";
        }

        if (!npc.currentLocation.isTileOnMap(employee.OffscreenRouteTargetTile.ToVector2()))
        {
            return $"route-target-off-map tile={employee.OffscreenRouteTargetTile}";
        }

        // A Point.Zero projection means no projected tile and is not checked. Any other projected
        // tile must be on the map and walkable for this NPC.
        var projectedTile = GetProjectedOffscreenEmployeeRouteTile(employee);
        if (projectedTile != Point.Zero
            && (!npc.currentLocation.isTileOnMap(projectedTile.ToVector2())
                || !services.Store.IsNpcPathTileWalkable(npc.currentLocation, projectedTile, npc)))
        {
            return $"route-projected-static-block tile={projectedTile}";
        }

        // The target tile must be walkable for this NPC.
        if (!services.Store.IsNpcPathTileWalkable(npc.currentLocation, employee.OffscreenRouteTargetTile, npc))
        {
            return $"route-target-static-block tile={employee.OffscreenRouteTargetTile}";
        }

        return "";
    }
}
