/*
 * Drives the path-following of mirror customers. EnsurePath reuses a live path, takes a prepared
 * path, or builds a new one through cursor, window, unseen-segment or full-search steps, and then
 * installs a controller. The return trip to the real NPC is continued until the customer is within
 * a tile of its target, and then the real NPC is restored. Progress is shared through dictionaries
 * keyed by GetPathKey ("id:phase"): active target, active location, reason text, next retry tick
 * and failure count. Route-state fields on MirrorCustomerState are shared as well. Failures and
 * transient blocks set retry deadlines on WorldSimulationClock ticks, with a per-key jitter so
 * customers do not all retry on the same tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Returns true when the return-anchor plan handled this tick, including when it only waits or
    /// schedules a retry. Returns false so the caller can take another route. The arrival check
    /// comes before the offscreen, controller and delay checks, so a customer within one tile of
    /// the anchor or the active target is restored even while a route is still running.
    /// </summary>
    private bool TryContinueReturnAnchorPlan(MirrorCustomerState state, NPC npc, GameLocation anchorLocation, Point anchorTile, NPC real)
    {
        if (state.Phase != MirrorCustomerPhase.ReturningToRealNpc || npc.currentLocation == null || npc.currentLocation != anchorLocation || state.PathNodes.Count < 2)
        {
            return false;
        }

        var pathKey = GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
        // The active path must be on the anchor map and have a non-zero target; Point.Zero is used
        // as "no target" throughout this file.
        if (!this.activePathLocations.TryGetValue(pathKey, out var activeLocation) || !activeLocation.Equals(anchorLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) || !this.activePathTargets.TryGetValue(pathKey, out var activeTarget) || activeTarget == Point.Zero)
        {
            return false;
        }

        if (!this.IsReturnAnchorPlanActive(state, npc, activeTarget, anchorTile))
        {
            return false;
        }

        if (Distance(npc.TilePoint, anchorTile) <= 1 || Distance(npc.TilePoint, activeTarget) <= 1)
        {
            this.services.Monitor.Log($"COS customer return anchor plan completed; restoring real NPC: realNpc={state.RealNpcName}, anchor={anchorLocation.NameOrUniqueName}@{anchorTile}, target={activeTarget}, current={npc.TilePoint}, original={real.currentLocation?.NameOrUniqueName}@{real.TilePoint}", LogLevel.Info);
            this.RemoveCustomerAndRestore(state, npc);
            return true;
        }

        // An offscreen route is moving the customer already, so nothing more is started here.
        if (state.OffscreenRouteActive)
        {
            return true;
        }

        if (npc.controller != null)
        {
            this.KeepPathActive(state, npc);
            return true;
        }

        // A start delay recorded in returnRoutePlanReadyTicks holds the walk back until its tick;
        // the log reports the ticks left.
        if (this.returnRoutePlanReadyTicks.TryGetValue(state.Id, out var startReadyTick) && this.services.WorldSimulationClock.Tick < startReadyTick)
        {
            this.LogReturnRoutePlan(state, npc, $"waiting-start-delay readyIn={startReadyTick - this.services.WorldSimulationClock.Tick} target={activeTarget} anchor={anchorTile}");
            return true;
        }

        // A visible window is tried before the offscreen cursor.
        if (this.TryStartVisibleRouteSlice(state, npc, anchorLocation, activeTarget, MirrorCustomerPhase.ReturningToRealNpc, "return-plan-window"))
        {
            this.LogReturnRoutePlan(state, npc, $"started-visible-window target={activeTarget} anchor={anchorTile}");
            return true;
        }

        if (this.TryStartDistantRouteCursor(state, npc, anchorLocation, activeTarget, MirrorCustomerPhase.ReturningToRealNpc, "return-plan-cursor"))
        {
            this.LogReturnRoutePlan(state, npc, $"continued-offscreen target={activeTarget} anchor={anchorTile}");
            return true;
        }

        // When neither a window nor a cursor can start, a short transient retry is scheduled and
        // true is still returned, so the plan keeps ownership of the customer rather than falling
        // back.
        this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + this.GetTransientPathRetryTicks(state, MirrorCustomerPhase.ReturningToRealNpc);
        this.LogReturnRoutePlan(state, npc, $"waiting-no-window target={activeTarget} anchor={anchorTile}");
        return true;
    }

    /// <summary>
    /// Throttled to one trace line per customer per 60 ticks. A call inside that window returns
    /// before building the message, so the reason it carries is dropped.
    /// </summary>
    private void LogReturnRoutePlan(MirrorCustomerState state, NPC npc, string reason)
    {
        if (this.nextReturnRoutePlanLogTicks.TryGetValue(state.Id, out var nextTick) && this.services.WorldSimulationClock.Tick < nextTick)
        {
            return;
        }

        this.nextReturnRoutePlanLogTicks[state.Id] = this.services.WorldSimulationClock.Tick + 60;
        var pathKey = this.GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
        // The id is cut to at most 8 characters, so ids shorter than 8 are logged whole rather
        // than throwing.
        this.services.Monitor.Log($"COS customer return route plan: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, controller={(npc.controller == null ? "none" : "active")}, offscreen={state.OffscreenRouteActive}, target={this.activePathTargets.GetValueOrDefault(pathKey)}, nodes={state.PathNodes.Count}, index={state.PathNodeIndex}, intent={state.RouteIntent}, reason={reason}", LogLevel.Trace);
    }

    /// <summary>
    /// Takes the target from activePathTargets and the anchor from state.ReturnAnchorTile, then
    /// defers to the overload below. That overload repeats the phase, node and location checks, so
    /// both entry points accept the same states.
    /// </summary>
    private bool IsReturnAnchorPlanActive(MirrorCustomerState state, NPC npc)
    {
        if (state.Phase != MirrorCustomerPhase.ReturningToRealNpc || npc.currentLocation == null || state.PathNodes.Count < 2 || string.IsNullOrWhiteSpace(state.ReturnAnchorLocationName) || !state.ReturnAnchorLocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var pathKey = this.GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
        if (!this.activePathTargets.TryGetValue(pathKey, out var target) || target == Point.Zero)
        {
            return false;
        }

        return this.IsReturnAnchorPlanActive(state, npc, target, state.ReturnAnchorTile);
    }

    /// <summary>
    /// Accepts the plan when RouteIntent carries one of the three driver markers written by the
    /// route starters, or when the target lies within 4 of the anchor by Distance. For example, a
    /// plain vanilla-controller intent with the target 6 from the anchor is rejected.
    /// </summary>
    private bool IsReturnAnchorPlanActive(MirrorCustomerState state, NPC npc, Point target, Point anchorTile) =>
        state.Phase == MirrorCustomerPhase.ReturningToRealNpc &&
        npc.currentLocation != null &&
        state.PathNodes.Count >= 2 &&
        !string.IsNullOrWhiteSpace(state.ReturnAnchorLocationName) &&
        state.ReturnAnchorLocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
        (state.RouteIntent.Contains("return-anchor-prewarm", StringComparison.OrdinalIgnoreCase) ||
         state.RouteIntent.Contains("offscreen-cursor", StringComparison.OrdinalIgnoreCase) ||
         state.RouteIntent.Contains("vanilla-controller-window", StringComparison.OrdinalIgnoreCase) ||
         Distance(target, anchorTile) <= 4);

    /// <summary>
    /// The real NPC must be placed in a location and stand on a tile that lies on that map.
    /// </summary>
    private bool IsValidRealNpcReturnTarget(NPC real) =>
        real.currentLocation is not null && real.currentLocation.isTileOnMap(real.TilePoint.ToVector2());

    /// <summary>
    /// Continues a return path already set up on the customer's current map. Returns false when
    /// there is none, so the caller can plan a new one. Arrival within one tile of the active
    /// target removes the customer and restores the real NPC.
    /// </summary>
    private bool TryContinueActiveReturnPath(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return false;
        }

        var pathKey = this.GetPathKey(state, MirrorCustomerPhase.ReturningToRealNpc);
        if (!this.activePathTargets.TryGetValue(pathKey, out var target) ||
            !this.activePathLocations.TryGetValue(pathKey, out var activeLocation) ||
            !activeLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (this.HasActiveManualOutdoorPath(state, npc, MirrorCustomerPhase.ReturningToRealNpc))
        {
            if (Distance(npc.TilePoint, target) <= 1)
            {
                this.RemoveCustomerAndRestore(state, npc);
            }

            return true;
        }

        // Without a manual path or a controller, nothing is moving the customer, so false lets a
        // new path be built.
        if (npc.controller == null)
        {
            return false;
        }

        this.KeepPathActive(state, npc);
        if (Distance(npc.TilePoint, target) <= 1)
        {
            this.RemoveCustomerAndRestore(state, npc);
        }

        return true;
    }

    /// <summary>
    /// Returns false for every state, NPC and phase, so HasActiveManualOutdoorPath is false and
    /// EnsurePath always takes the controller branch.
    /// </summary>
    private bool ShouldUseManualOutdoorStepper(MirrorCustomerState state, NPC npc, MirrorCustomerPhase phase) => false;

    /// <summary>
    /// A manual path counts as live only when no other map is recorded for it and PathNodeIndex
    /// still points inside PathNodes.
    /// </summary>
    private bool HasActiveManualOutdoorPath(MirrorCustomerState state, NPC npc, MirrorCustomerPhase phase)
    {
        if (!this.ShouldUseManualOutdoorStepper(state, npc, phase))
        {
            return false;
        }

        var pathKey = this.GetPathKey(state, phase);
        if (this.activePathLocations.TryGetValue(pathKey, out var activeLocation) && npc.currentLocation != null && !activeLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return state.PathNodeIndex >= 0 && state.PathNodeIndex < state.PathNodes.Count;
    }

    /// <summary>
    /// Returns true when the customer has a path to follow after the call, or is already on the
    /// first tile of a new one. Each step is tried in turn: reuse the live path, take a prepared
    /// path, then respect the retry deadline and transient blocks. After that come the distant
    /// cursor, the visible slice and a cheap unseen segment, and last a resolved target with a full
    /// search.
    /// </summary>
    private bool EnsurePath(MirrorCustomerState state, NPC npc, Point target, MirrorCustomerPhase phase)
    {
        if (target == Point.Zero || npc.currentLocation == null)
        {
            return false;
        }

        // Cleared on every call. The deferred branch below sets it, and it is read after
        // ResolveRouteTarget and after the search to tell deferred work from a real failure.
        this.lastRoutePathBuildDeferred = false;

        var pathKey = this.GetPathKey(state, phase);
        var activeManualOutdoorPath = this.HasActiveManualOutdoorPath(state, npc, phase);
        // An existing path is reused only on the same map and while a controller, or a manual
        // path, is driving it. A stale entry from another map falls through to planning.
        if (this.activePathTargets.TryGetValue(pathKey, out var activeTarget) &&
            this.activePathLocations.TryGetValue(pathKey, out var activeLocation) &&
            activeLocation != null &&
            activeLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
            (npc.controller != null || activeManualOutdoorPath))
        {
            // A manual path stalled for MaxRouteStallTicks or more is counted as a failure and
            // dropped rather than kept alive.
            if (activeManualOutdoorPath && state.PathBlockedTicks >= MaxRouteStallTicks)
            {
                this.RecordPathFailure(state, phase, $"manual-route-blocked target={target} block={this.DescribeActiveMovementBlock(state, npc)}");
                this.ClearPathForPhase(state, phase, false);
                return false;
            }

            this.KeepPathActive(state, npc);
            return true;
        }

        Point resolvedTarget;
        // A path prepared for this customer is preferred over a shared prepared route. Either one
        // is used toward the requested target without resolving it, and it wipes the retry
        // deadline and the failure count.
        var usedPrepared = this.TryTakePreparedCustomerPath(state, npc.currentLocation, npc.TilePoint, target, phase, out var path);
        if (!usedPrepared)
        {
            if (this.TryGetPreparedRoutePath(npc.currentLocation, npc.TilePoint, target, out path))
            {
                usedPrepared = true;
            }
        }

        if (usedPrepared)
        {
            resolvedTarget = target;
            this.ClearPreparedRoutePath();
            this.nextPathRetryTicks.Remove(pathKey);
            this.pathFailureCounts.Remove(pathKey);
        }
        else
        {
            // The retry deadline only holds back a customer that has no controller.
            if (this.nextPathRetryTicks.TryGetValue(pathKey, out var retryTick) && this.services.WorldSimulationClock.Tick < retryTick && npc.controller == null)
            {
                return false;
            }

            // A target reserved or occupied by another character waits a short transient delay and
            // is not counted as a failure.
            if (this.IsRouteTargetTransientlyBlocked(state, npc, target, phase))
            {
                this.lastRoutePathBuildDeferred = true;
                this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + this.GetTransientPathRetryTicks(state, phase);
                this.activePathReasons[pathKey] = $"route-target-deferred target={target} reason=transient-occupancy";
                return false;
            }

            if (this.TryStartDistantRouteCursor(state, npc, npc.currentLocation, target, phase, "continue-cursor"))
            {
                return true;
            }

            if (this.TryStartVisibleRouteSlice(state, npc, npc.currentLocation, target, phase, "continue-window"))
            {
                return true;
            }

            var cheapTarget = this.ResolveCheapUnseenRouteTarget(npc.currentLocation, target, npc);
            if (this.TryStartUnseenRouteSegment(state, npc, npc.currentLocation, cheapTarget, phase, $"same-map target={target}"))
            {
                return true;
            }

            // A Point.Zero result means no reachable target was found.
            resolvedTarget = this.ResolveRouteTarget(state, npc, target, phase);
            if (resolvedTarget == Point.Zero)
            {
                if (this.lastRoutePathBuildDeferred)
                {
                    // Deferred route work is retried on the very next tick, not after the longer
                    // failure delay.
                    this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + 1;
                    this.activePathReasons[pathKey] = $"route-work-deferred target={target}";
                    return false;
                }

                if (this.RecordTransientPathBlockIfNeeded(state, npc, phase, $"no-reachable-target target={target}"))
                {
                    return false;
                }

                this.RecordPathFailure(state, phase, $"no-reachable-target target={target}");
                return false;
            }

            if (!this.TryGetPreparedRoutePath(npc.currentLocation, npc.TilePoint, resolvedTarget, out path))
            {
                // The last search argument is true for every phase except LeavingStore.
                path = this.TryFindCustomerPath(npc.currentLocation, npc.TilePoint, resolvedTarget, npc, this.GetCustomerPathSearchLimit(state, phase), state.Id, phase is not MirrorCustomerPhase.LeavingStore, null, "");
            }

            this.ClearPreparedRoutePath();
        }

        // Failure handling runs in this order: deferred work retries next tick, a block by a
        // character waits briefly, and anything else is recorded as a failure and logged with the
        // retry time and nearby walkable tiles.
        if (path == null || path.Count == 0)
        {
            if (this.lastRoutePathBuildDeferred)
            {
                this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + 1;
                this.activePathReasons[pathKey] = $"route-work-deferred target={target} resolved={resolvedTarget}";
                return false;
            }

            if (this.RecordTransientPathBlockIfNeeded(state, npc, phase, $"path-transient-block target={target} resolved={resolvedTarget}"))
            {
                return false;
            }

            var failures = this.RecordPathFailure(state, phase, $"path-failed target={target} resolved={resolvedTarget}");
            // retryIn is clamped at 0, so a deadline already in the past shows 0 rather than a
            // negative count.
            var retryIn = this.nextPathRetryTicks.TryGetValue(this.GetPathKey(state, phase), out var retryTick) ? Math.Max(0, retryTick - this.services.WorldSimulationClock.Tick) : 0;
            this.services.Monitor.Log($"COS path failed: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, display={state.DisplayName}, runtime={npc.Name}, phase={phase}, location={npc.currentLocation.NameOrUniqueName}, from={npc.TilePoint}, target={target}, resolved={resolvedTarget}, targetWalkable={this.services.Store.IsNpcPathTileWalkable(npc.currentLocation, target, npc)}, failures={failures}, retryIn={retryIn}, activeReason={this.activePathReasons.GetValueOrDefault(this.GetPathKey(state, phase), "none")}, nearby={this.DescribeNearbyWalkable(npc.currentLocation, target, npc)}", LogLevel.Warn);
            return false;
        }

        // When the path held only the current tile, the customer is already there and true is
        // returned without setting up a controller.
        this.TrimCurrentTileFromPath(path, npc.TilePoint);
        if (path.Count == 0)
        {
            return true;
        }

        var usesManualStepper = this.ShouldUseManualOutdoorStepper(state, npc, phase);
        var router = this.services.CustomerPaths.ForLocation(npc.currentLocation);
        // On a map with at least one farmer, a path longer than VisibleRouteWindowNodeCount is
        // stored whole, with the current tile first, and driven through visible slices. If no
        // slice starts, the code falls through and sets up a controller for the full path.
        if (!usesManualStepper && CanShortcutLongOffscreenRoute(phase) &&
            npc.currentLocation.farmers.Any() &&
            path.Count > VisibleRouteWindowNodeCount)
        {
            var visiblePath = new List<Point> { npc.TilePoint };
            visiblePath.AddRange(path);
            state.PathPlanId = Guid.NewGuid().ToString("N");
            state.PathSegmentKind = $"{router.Domain}:{phase}:visible-cursor";
            state.PathNodes = visiblePath;
            state.PathNodeIndex = 0;
            state.PathBlockedTicks = 0;
            state.PathReplanCount++;
            state.RouteIntent = $"domain={router.Domain};target={target};resolved={resolvedTarget};driver=vanilla-controller-window;reason=initial-visible-long-path;count={path.Count}";
            this.activePathTargets[pathKey] = resolvedTarget;
            this.activePathLocations[pathKey] = npc.currentLocation.NameOrUniqueName;
            this.activePathReasons[pathKey] = $"visible-cursor target={target} resolved={resolvedTarget} count={path.Count}";
            if (this.TryStartVisibleRouteSlice(state, npc, npc.currentLocation, resolvedTarget, phase, "initial-visible-long-path"))
            {
                return true;
            }
        }

        // The temporary controller is cleared and object destruction turned off before the new
        // controller is attached.
        npc.temporaryController = null;
        npc.willDestroyObjectsUnderfoot = false;
        if (usesManualStepper)
        {
            npc.controller = null;
            npc.forceUpdateTimer = 0;
        }
        else
        {
            npc.controller = router.CreateController(path, npc.currentLocation, npc, resolvedTarget);
            this.ConfigureRouteController(state, npc);
        }
        state.PathPlanId = Guid.NewGuid().ToString("N");
        var routeDomain = router.Domain.ToString();
        state.PathSegmentKind = $"{routeDomain}:{phase}";
        // ToList on a Stack yields its top first, so PathNodes[0] is the next step and
        // PathNodeIndex starts at it.
        state.PathNodes = path.ToList();
        state.PathNodeIndex = 0;
        state.PathBlockedTicks = 0;
        state.PathReplanCount++;
        state.RouteIntent = $"domain={routeDomain};target={target};resolved={resolvedTarget};driver={(usesManualStepper ? "cos-stepper" : "vanilla-controller")}";
        this.activePathTargets[pathKey] = resolvedTarget;
        this.activePathLocations[pathKey] = npc.currentLocation.NameOrUniqueName;
        this.activePathReasons[pathKey] = $"new-path target={target} resolved={resolvedTarget} count={path.Count}";
        this.KeepPathActive(state, npc);
        this.ResetRouteStall(state);
        // A newly set path clears this phase's failure count, so the next search starts at the
        // smallest limit again.
        this.pathFailureCounts.Remove(pathKey);
        return true;
    }

    /// <summary>
    /// Only a block by another character counts as transient. It records the reason with a
    /// description of the block, sets a short retry and clears the path, and it does not raise the
    /// failure count.
    /// </summary>
    private bool RecordTransientPathBlockIfNeeded(MirrorCustomerState state, NPC npc, MirrorCustomerPhase phase, string reason)
    {
        if (!this.IsTemporarilyBlockedByCharacter(npc))
        {
            return false;
        }

        var pathKey = this.GetPathKey(state, phase);
        this.activePathReasons[pathKey] = reason + "; transient=" + this.DescribeTransientCharacterBlock(npc);
        this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + this.GetTransientPathRetryTicks(state, phase);
        this.ClearPathForPhase(state, phase, false);
        return true;
    }

    /// <summary>
    /// Reservations are not checked while leaving the store; a non-customer character on the target
    /// blocks in every phase. A customer already standing on the target is never treated as
    /// blocked.
    /// </summary>
    private bool IsRouteTargetTransientlyBlocked(MirrorCustomerState state, NPC npc, Point target, MirrorCustomerPhase phase)
    {
        if (npc.currentLocation == null || target == Point.Zero || this.IsAtTile(npc, target))
        {
            return false;
        }

        var locationName = npc.currentLocation.NameOrUniqueName;
        if (phase != MirrorCustomerPhase.LeavingStore && this.services.RuntimeRoutes.IsRuntimeNpcTileReserved(locationName, target, npc.Name, state.Id, null, true))
        {
            return true;
        }

        if (this.IsCustomerTileBlockedByNonCustomerCharacter(npc.currentLocation, target, npc))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pops every leading entry equal to the current tile, so repeated copies of it at the top are
    /// all removed.
    /// </summary>
    private void TrimCurrentTileFromPath(Stack<Point> path, Point currentTile)
    {
        while (path.Count > 0 && path.Peek() == currentTile)
        {
            path.Pop();
        }
    }

    /// <summary>
    /// For example, id "abc" in LeavingStore gives "abc:LeavingStore", so one customer keeps
    /// separate path state for each phase.
    /// </summary>
    private string GetPathKey(MirrorCustomerState state, MirrorCustomerPhase phase) => $"{state.Id}:{phase}";

    /// <summary>
    /// Inside an open retry window the failure is not counted again and the stored reason text is
    /// kept. Only LastRouteFailureReason changes, so failures within one window count once.
    /// </summary>
    private int RecordPathFailure(MirrorCustomerState state, MirrorCustomerPhase phase, string reason)
    {
        var pathKey = this.GetPathKey(state, phase);
        state.LastRouteFailureReason = reason;
        if (this.nextPathRetryTicks.TryGetValue(pathKey, out var retryTick) && this.services.WorldSimulationClock.Tick < retryTick)
        {
            return this.pathFailureCounts.GetValueOrDefault(pathKey);
        }

        this.activePathReasons[pathKey] = reason;
        this.nextPathRetryTicks[pathKey] = this.services.WorldSimulationClock.Tick + this.GetPathRetryTicks(state, phase);
        return this.IncrementPathFailure(pathKey);
    }

    /// <summary>
    /// The search is deferred only when nothing is driving the customer and the phase's retry
    /// deadline has not passed.
    /// </summary>
    private bool ShouldDeferRouteSearch(MirrorCustomerState state, NPC npc, MirrorCustomerPhase phase)
    {
        var pathKey = this.GetPathKey(state, phase);
        return npc.controller == null &&
              !this.HasActiveManualOutdoorPath(state, npc, phase) &&
              this.nextPathRetryTicks.TryGetValue(pathKey, out var retryTick) &&
              this.services.WorldSimulationClock.Tick < retryTick;
    }

    private int GetTransientPathRetryTicks(MirrorCustomerState state, MirrorCustomerPhase phase)
    {
        // RetryTicks is clamped to 10–45 before jitter is added; for example, 120 becomes 45 and 3
        // becomes 10, plus 0 up to SourceRouteDeferredRetryTicks − 1.
        var baseTicks = Math.Max(10, Math.Min(45, state.BehaviorSnapshot.PathFailurePolicy.RetryTicks));
        return baseTicks + this.GetStableJitterTicks(state.Id, phase.ToString(), SourceRouteDeferredRetryTicks);
    }

    private int GetPathRetryTicks(MirrorCustomerState state, MirrorCustomerPhase phase)
    {
        // Ordinary failures wait at least SourceRouteDeferredRetryTicks, plus a jitter of 0–29.
        var baseTicks = Math.Max(SourceRouteDeferredRetryTicks, state.BehaviorSnapshot.PathFailurePolicy.RetryTicks);
        return baseTicks + this.GetStableJitterTicks(state.Id, phase.ToString(), 30);
    }

    private int GetCustomerPathSearchLimit(MirrorCustomerState state, MirrorCustomerPhase phase)
    {
        // Store-interior phases always use the fixed interior limit. Other phases grow with
        // failures: none uses MaxPathSearchIterations, one uses RecoveryPathSearchIterations and
        // two or more use ExtendedRecoveryPathSearchIterations.
        if (phase is MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.LeavingStore or MirrorCustomerPhase.WaitingForPickupPosition)
        {
            return StoreInteriorPathSearchIterations;
        }

        var pathKey = this.GetPathKey(state, phase);
        var failures = this.pathFailureCounts.GetValueOrDefault(pathKey);
        return failures switch
        {
            <= 0 => MaxPathSearchIterations,
            1 => RecoveryPathSearchIterations,
            _ => ExtendedRecoveryPathSearchIterations,
        };
    }

    /// <summary>
    /// Backoff doubles the base once per failure after the first, at most three times, so failures
    /// 1, 2, 3 and 4+ wait base, 2x, 4x and 8x. It is capped at 900 ticks before a 0–29 jitter is
    /// added.
    /// </summary>
    private void CacheFailedRouteStep(string cacheKey)
    {
        this.totalDebugRouteStepFailureCount++;
        var failures = this.routeStepFailureCounts.TryGetValue(cacheKey, out var failureCount) ? failureCount + 1 : 1;
        this.routeStepFailureCounts[cacheKey] = failures;
        var retryTicks = RouteStepFailureBaseRetryTicks;
        for (var i = 1; i < Math.Min(failures, 4); i++)
        {
            retryTicks *= 2;
        }

        retryTicks = Math.Min(900, retryTicks);
        this.routeStepFailureRetryTicks[cacheKey] = this.services.WorldSimulationClock.Tick + retryTicks + this.GetStableJitterTicks(cacheKey, "route-step", 30);
    }

    /// <summary>
    /// The cooldown key is built from both locations and the NPC's current tile, so the same step
    /// tried from another tile is not held back.
    /// </summary>
    private bool IsRouteStepSearchCoolingDown(GameLocation current, GameLocation destination, NPC npc)
    {
        var cacheKey = GetRouteStepCacheKey(current, destination, npc.TilePoint);
        return this.routeStepFailureRetryTicks.TryGetValue(cacheKey, out var retryTick) && this.services.WorldSimulationClock.Tick < retryTick;
    }

    /// <summary>
    /// Gives a jitter that stays the same across calls and runs, unlike string.GetHashCode, which
    /// .NET randomizes per process. Overflow wraps in the default unchecked context, and masking
    /// with int.MaxValue clears the sign before the modulo. For example, value "a" with an empty
    /// salt gives 17*31+97 = 624, and 624 % 30 = 24.
    /// </summary>
    private int GetStableJitterTicks(string value, string salt, int maxExclusive)
    {
        if (maxExclusive <= 0)
        {
            return 0;
        }

        var hash = 17;
        foreach (var character in value)
        {
            hash = hash * 31 + character;
        }

        foreach (var character in salt)
        {
            hash = hash * 31 + character;
        }

        return (hash & int.MaxValue) % maxExclusive;
    }

    /// <summary>
    /// Raises both the per-key count and the overall debug counter, and returns the new per-key
    /// count, starting at 1 for a new key.
    /// </summary>
    private int IncrementPathFailure(string key)
    {
        this.totalDebugPathFailureCount++;
        var failures = this.pathFailureCounts.TryGetValue(key, out var failureCount) ? failureCount + 1 : 1;
        this.pathFailureCounts[key] = failures;
        return failures;
    }
}
