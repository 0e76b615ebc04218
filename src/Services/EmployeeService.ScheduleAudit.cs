/*
 * Audits hired employees' runtime NPCs against the schedule the employee should be following, and
 * writes throttled diagnostics about schedules and routes. GetEmployeeScheduleIssues builds short
 * issue codes from the employee state, the resolved NPC and the list that
 * GetRuntimeEmployeeRegistrations gathers by scanning every location.
 * IsCriticalEmployeeScheduleStateValid judges the lunch-start and lunch-end checkpoints. Both the
 * issue collector and AuditCriticalEmployeeScheduleTransitions use it, and the audit records one
 * observation per day, checkpoint and employee in criticalScheduleObservations for
 * LogCriticalScheduleObservation to read back. The route loggers share nextRouteLogTicks as a
 * per-key cooldown, so a message with the same key stays silent until the simulation clock reaches
 * the stored tick.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData;
using StardewValley.Locations;
using StardewValley.Objects;
using System.Diagnostics;
using HarmonyPatch = HarmonyLib.Harmony;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Does nothing when the farmer holds no item. Otherwise it asks the store service to consume
    /// one unit of the held item. If the stack then falls to zero or below, the item is removed
    /// from the inventory so an empty stack does not stay in the slot.
    /// </summary>
    private void ConsumeHeldContract(Farmer who)
    {
        if (who.CurrentItem == null) return;
        services.Store.ConsumeFront(who.CurrentItem, 1);
        if (who.CurrentItem.Stack <= 0) who.removeItemFromInventory(who.CurrentItem);
    }
    /// <summary>
    /// Matches case-insensitively against the names GetRuntimeName produces and returns the first
    /// hit or null. Because ordinary names keep at most twelve id characters, ids that share their
    /// first twelve characters map to the same name, and the first match wins.
    /// </summary>
    private EmployeeState? FindEmployeeByRuntimeName(string name) => GetRuntimeActiveEmployees().FirstOrDefault(employee => GetRuntimeName(employee).Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Pet employees always resolve to the player's pet, whatever NpcName holds. Other kinds need a
    /// non-blank NpcName, or the method returns null.
    /// </summary>
    private NPC? ResolveSourceNpc(EmployeeState employee)
    {
        if (employee.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase)) return Game1.player.getPet();
        if (string.IsNullOrWhiteSpace(employee.NpcName)) return null;
        // A cached entry is used only if its target is still alive and still carries the same
        // name. Otherwise the method falls through to a fresh lookup.
        if (this.sourceNpcCache.TryGetValue(employee.NpcName, out var reference) && reference.TryGetTarget(out var cached) && cached.Name.Equals(employee.NpcName, StringComparison.OrdinalIgnoreCase)) return cached;
        var npc = Game1.getCharacterFromName(employee.NpcName, true);
        // Found NPCs are cached through a weak reference, so the cache does not keep them alive. A
        // failed lookup drops the entry so a stale reference is not kept.
        if (npc != null) this.sourceNpcCache[employee.NpcName] = new WeakReference<NPC>(npc); else this.sourceNpcCache.Remove(employee.NpcName);
        return npc;
    }
    /// <summary>
    /// Stress-test employees keep their whole id after a STRESS_ tag. Other employees get at most
    /// the first twelve characters of their id, and Math.Min keeps shorter ids from throwing. For
    /// example, a 16-character id contributes only its first 12, and a 3-character id is used
    /// whole.
    /// </summary>
    private string GetRuntimeName(EmployeeState employee) => IsDebugStressEmployee(employee)
        ? $"{RuntimePrefix}STRESS_{employee.Id}"
        : RuntimePrefix + employee.Id[..Math.Min(12, employee.Id.Length)];
    /// <summary>
    /// Walks every location and records each character whose name equals runtimeName, ignoring
    /// case, as "location@tile". The callback returns true so the walk continues through all
    /// locations. The schedule audit expects exactly one entry, so duplicates across locations show
    /// up here.
    /// </summary>
    private List<string> GetRuntimeEmployeeRegistrations(string runtimeName)
    {
        var registrations = new List<string>();
        Utility.ForEachLocation(location =>
        {
            foreach (var character in location.characters)
                if (character.Name.Equals(runtimeName, StringComparison.OrdinalIgnoreCase))
                    registrations.Add($"{location.NameOrUniqueName}@{character.TilePoint}");
            return true;
        }, true, true);
        return registrations;
    }
    private List<string> GetEmployeeScheduleIssues(EmployeeState employee, NPC? npc, IReadOnlyCollection<string> registrations)
    {
        var issues = new List<string>();
        var today = Game1.Date.TotalDays;
        // On a day the employee should not work, any runtime presence is the only thing checked,
        // and the method returns early.
        var shouldBePresent = IsActiveEmployeeOnDay(employee, today);
        if (!shouldBePresent)
        {
            if (npc != null || registrations.Count > 0) issues.Add("inactive-runtime-present");
            return issues;
        }

        // A blank work location name adds both "work-location-empty" and "work-location-missing",
        // because the lookup is skipped and workLocation stays null.
        if (string.IsNullOrWhiteSpace(employee.WorkLocationName)) issues.Add("work-location-empty");
        var workLocation = string.IsNullOrWhiteSpace(employee.WorkLocationName) ? null : Game1.getLocationFromName(employee.WorkLocationName);
        if (workLocation == null) issues.Add("work-location-missing");
        // Once the shift has ended today, only leftover runtime presence and a phase other than
        // idle count as issues. The later checks assume the employee is on shift.
        if (employee.LastShiftEndDay == today)
        {
            if (npc != null || registrations.Count > 0) issues.Add("runtime-present-after-shift-complete");
            if (!employee.Phase.Equals("idle", StringComparison.OrdinalIgnoreCase)) issues.Add($"phase-after-shift={employee.Phase}");
            return issues;
        }
        // Every check below reads the NPC, so a missing runtime NPC ends the audit with a single
        // issue.
        if (npc == null)
        {
            issues.Add("runtime-missing");
            return issues;
        }

        // Zero registrations or duplicate registrations across locations both report their actual
        // count.
        if (registrations.Count != 1) issues.Add($"runtime-registration-count={registrations.Count}");
        // Phases protected as outdoor route phases are exempt from the work-location check,
        // because during them the NPC is expected to be away from the store.
        if (npc.currentLocation == null) issues.Add("runtime-location-null");
        else if (!IsProtectedEmployeeOutdoorRoutePhase(employee.Phase) &&
            !npc.currentLocation.NameOrUniqueName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase))
            issues.Add($"runtime-outside-work-location={npc.currentLocation.NameOrUniqueName}");
        // The path-controller checks run only while a controller exists. Among them, the
        // controller must be in the same location as the NPC.
        if (npc.controller != null)
        {
            if (!npc.controller.NPCSchedule) issues.Add("controller-schedule-flag-false");
            if (!npc.controller.nonDestructivePathing) issues.Add("controller-destructive");
            if (npc.controller.location != npc.currentLocation) issues.Add($"controller-location={npc.controller.location?.NameOrUniqueName ?? "null"}");
        }
        // Villager-based employees must have their original NPC recorded in hiddenEmployeeSources
        // under NpcName.
        if (employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase) && !this.hiddenEmployeeSources.ContainsKey(employee.NpcName)) issues.Add("source-not-hidden-by-cos");

        // The clock is split into three windows: the lunch window from its start up to but not
        // including its end time, exactly the end time, and everything else. The first two reuse
        // the checkpoint validator.
        if (Game1.timeOfDay >= LunchBreakStartTime && Game1.timeOfDay < LunchBreakEndTime)
        {
            if (!IsCriticalEmployeeScheduleStateValid(employee, npc, LunchBreakStartTime, out var reason))
                issues.Add($"lunch-transition={reason}");
        }
        else if (Game1.timeOfDay == LunchBreakEndTime)
        {
            if (!IsCriticalEmployeeScheduleStateValid(employee, npc, LunchBreakEndTime, out var reason))
                issues.Add($"return-transition={reason}");
        }
        else
        {
            // After shift end, only eating, sleeping, returning_home and idle are accepted. Before
            // shift end, outside lunch, the first three of those count as off-duty phases during
            // work time.
            if (Game1.timeOfDay >= ShiftEndTime)
            {
                if (employee.Phase is not ("eating" or "sleeping" or "returning_home" or "idle")) issues.Add($"shift-end-phase={employee.Phase}");
            }
            else if (employee.Phase is "eating" or "sleeping" or "returning_home")
                issues.Add($"work-time-phase={employee.Phase}");
        }
        return issues;
    }
    /// <summary>
    /// Returns a label for what the employee should be doing now. Order matters: quit, hired today
    /// or later, and expired contract are checked before the shift-complete flag, which is checked
    /// before the time windows. So a quit employee reads inactive even at lunch.
    /// </summary>
    private string DescribeExpectedEmployeeSchedule(EmployeeState employee)
    {
        var today = Game1.Date.TotalDays;
        if (employee.HasQuit) return "inactive:quit";
        if (today <= employee.HiredDay) return "inactive:hired-today";
        if (IsContractExpired(employee, today)) return "inactive:contract-expired";
        if (employee.LastShiftEndDay == today) return "off-duty:returned-home";
        if (Game1.timeOfDay >= ShiftEndTime) return "shift-end:dinner-rest-return-home";
        if (Game1.timeOfDay >= LunchBreakStartTime && Game1.timeOfDay < LunchBreakEndTime) return "12:00-14:00:lunch-break";
        // Exactly at the lunch end time the label comes from the checkpoint expectation, which
        // tells cashier-like roles apart from other roles.
        if (Game1.timeOfDay == LunchBreakEndTime) return GetCriticalEmployeeScheduleExpectation(employee, LunchBreakEndTime);
        return "work:" + employee.Role;
    }
    /// <summary>
    /// Only the two lunch checkpoint times map to an expectation. Any other time returns
    /// "not-a-critical-checkpoint".
    /// </summary>
    private string GetCriticalEmployeeScheduleExpectation(EmployeeState employee, int checkpointTime)
    {
        if (checkpointTime == LunchBreakStartTime) return "lunch-break-eating-or-resting";
        if (checkpointTime == LunchBreakEndTime) return !IsCashierLikeRole(employee) ? "return-to-role-work"
            : "return-to-cashier-station";
        return "not-a-critical-checkpoint";
    }
    private bool IsCriticalEmployeeScheduleStateValid(EmployeeState employee, NPC? npc, int checkpointTime, out string reason)
    {
        var today = Game1.Date.TotalDays;
        // For an inactive employee, the check passes only when no runtime NPC exists, and the
        // reason records which case applied.
        if (!IsActiveEmployeeOnDay(employee, today))
        {
            var absent = npc == null;
            reason = absent ? "inactive-no-runtime" : "inactive-runtime-present";
            return absent;
        }
        // Both checkpoints require the NPC to exist and to stand in the employee's work location.
        // Anything else fails before any phase logic runs.
        if (npc?.currentLocation == null) { reason = "runtime-missing"; return false; }
        if (!npc.currentLocation.NameOrUniqueName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase))
        { reason = $"not-in-work-location:{npc.currentLocation.NameOrUniqueName}"; return false; }

        if (checkpointTime == LunchBreakStartTime)
        {
            // Lunch counts as handled when either a lunch or a missed lunch was recorded for
            // today.
            var consumedOrRecorded = employee.LastLunchDay == today || employee.LastLunchMissedDay == today;
            var restPhase = employee.Phase is "sleeping" or "wandering" or "idle" or "eating";
            var store = npc.currentLocation;
            var areas = this.services.Store.GetAreasByGroup(store.NameOrUniqueName, StaffRestAreaGroupId);
            // The employee counts as heading to a meal when all of these hold: the phase is
            // eating, a target tile is set, a meal assignment in this store points at that tile,
            // and the NPC is on that tile or following an active indoor route.
            var walkingToMeal = employee.Phase.Equals("eating", StringComparison.OrdinalIgnoreCase) &&
                employee.TargetTile != Point.Zero &&
                this.mealAssignments.Values.Any(assignment => assignment.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
                    assignment.TargetTile == employee.TargetTile) &&
                (npc.TilePoint == employee.TargetTile || IsEmployeeFollowingActiveIndoorRoute(employee, npc));
            // When the store defines no rest areas, every tile counts as a rest area. Otherwise
            // the NPC must be inside one, or be routing to a target tile inside one.
            var atRestArea = areas.Count == 0 || areas.Any(area => StoreService.GetAreaBounds(area).Contains(npc.TilePoint.X, npc.TilePoint.Y)) ||
                (employee.TargetTile != Point.Zero &&
                 areas.Any(area => StoreService.GetAreaBounds(area).Contains(employee.TargetTile.X, employee.TargetTile.Y)) &&
                 IsEmployeeFollowingActiveIndoorRoute(employee, npc));
            // The && binds before ||, so a valid state is a rest phase plus either walking to a
            // meal, or lunch handled while at a rest area. The reason text is picked separately.
            // For example, an unhandled lunch while walking to a meal yields
            // "lunch-routing-or-eating" even though the state is valid.
            var valid = restPhase && (walkingToMeal || consumedOrRecorded && atRestArea);
            reason = !consumedOrRecorded
                ? walkingToMeal ? $"lunch-routing-or-eating:phase={employee.Phase},target={employee.TargetTile}" : $"lunch-not-handled:phase={employee.Phase}"
                : !restPhase ? $"break-phase:{employee.Phase}" : !atRestArea ? $"not-at-or-routing-to-rest-area:tile={npc.TilePoint},target={employee.TargetTile}" : employee.LastLunchDay == today ? "lunch-consumed-and-break-active" : "lunch-missed-recorded-and-break-active";
            return valid;
        }
        if (checkpointTime == LunchBreakEndTime)
        {
            // Employees whose role is exactly "cashier" only need to be at or routing to a stand.
            // Other cashier-like roles must also have had their lunch return handled today.
            if (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase))
                return IsCashierAtOrRoutingToStation(employee, npc, out reason);
            var key = employee.Id + ":lunch-return";
            // The return counts as handled only when breakReturnHandledDays holds
            // "id:lunch-return" with today's day number.
            var returned = this.breakReturnHandledDays.TryGetValue(key, out var handledDay) && handledDay == today;
            if (IsCashierLikeRole(employee))
            {
                var cashierValid = IsCashierAtOrRoutingToStation(employee, npc, out var cashierReason);
                reason = returned ? cashierReason : $"return-not-handled:{cashierReason}";
                return returned && cashierValid;
            }
            // Non-cashier roles pass when the lunch return was handled and the phase is no longer
            // a break or commute phase.
            var roleActive = employee.Phase is not ("eating" or "sleeping" or "walking_store_door" or "returning_home") && returned;
            reason = !returned ? $"return-not-handled:phase={employee.Phase}" : roleActive ? $"role-work:{employee.Phase}" : $"still-on-break:{employee.Phase}";
            return roleActive;
        }
        // Any checkpoint other than the two lunch times fails with "unsupported-checkpoint".
        reason = "unsupported-checkpoint";
        return false;
    }
    /// <summary>
    /// A cashier standing on any stand tile passes at once. Otherwise it must be in walking_work,
    /// with a non-zero target that is a stand tile, and following an active indoor route. Each
    /// failed condition returns its own reason.
    /// </summary>
    private bool IsCashierAtOrRoutingToStation(EmployeeState employee, NPC npc, out string reason)
    {
        var cashierLocation = npc.currentLocation;
        if (cashierLocation == null) { reason = "cashier-location-missing"; return false; }
        if (IsCashierStandTile(cashierLocation, npc.TilePoint)) { reason = "cashier-at-station"; return true; }
        if (!employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase))
        { reason = $"cashier-phase:{employee.Phase}"; return false; }
        if (employee.TargetTile == Point.Zero || !IsCashierStandTile(cashierLocation, employee.TargetTile))
        { reason = $"cashier-station-target-missing:{employee.TargetTile}"; return false; }
        if (!IsEmployeeFollowingActiveIndoorRoute(employee, npc))
        { reason = "cashier-station-controller-missing"; return false; }
        reason = "cashier-routing-to-station";
        return true;
    }
    private void AuditCriticalEmployeeScheduleTransitions()
    {
        var timeQuarterHourOfDay = Game1.timeOfDay;
        // The audit runs only while the game clock reads exactly one of the two lunch checkpoint
        // times.
        if (timeQuarterHourOfDay is not (LunchBreakStartTime or LunchBreakEndTime)) return;
        var day = Game1.Date.TotalDays;
        // Observations from earlier days are dropped first, so the dictionary only holds entries
        // for the current day.
        var stale = this.criticalScheduleObservations.Where(pair => pair.Value.Day != day).Select(pair => pair.Key).ToArray();
        foreach (var key in stale) this.criticalScheduleObservations.Remove(key);
        // Ordering by id keeps the log lines in a stable order from one pass to the next.
        foreach (var employee in GetActiveEmployees().OrderBy(employee => employee.Id, StringComparer.OrdinalIgnoreCase))
        {
            this.runtimeEmployees.TryGetValue(employee.Id, out var npc);
            var ok = IsCriticalEmployeeScheduleStateValid(employee, npc, timeQuarterHourOfDay, out var reason);
            // The key format day:time:id must match the one LogCriticalScheduleObservation builds,
            // or the history lookup finds nothing.
            var key = $"{day}:{timeQuarterHourOfDay}:{employee.Id}";
            // The first pass at a checkpoint stores the starting tick. Later passes measure
            // elapsed ticks from it.
            if (!this.criticalScheduleObservations.TryGetValue(key, out var observation))
            {
                observation = new EmployeeCriticalScheduleObservation
                {
                    Day = day,
                    Time = timeQuarterHourOfDay,
                    StartedTick = this.services.WorldSimulationClock.Tick,
                    Expected = GetCriticalEmployeeScheduleExpectation(employee, timeQuarterHourOfDay)
                };
                this.criticalScheduleObservations[key] = observation;
            }
            // A completed observation is frozen, so later passes do not overwrite the state that
            // first passed.
            if (!observation.Completed)
            {
                observation.ActualPhase = employee.Phase;
                observation.LocationName = npc?.currentLocation?.NameOrUniqueName ?? "runtime-missing";
                observation.Tile = npc?.TilePoint ?? Point.Zero;
                observation.Reason = reason;
                // Clamped at zero in case the clock tick is lower than the stored start.
                observation.TransitionTicks = Math.Max(0, this.services.WorldSimulationClock.Tick - observation.StartedTick);
                // The status depends on the warning threshold. Suppose the threshold is T: a state
                // that turns valid after T+5 ticks is "slow", one valid sooner is "ok", and an
                // invalid state is "pending" until T ticks have passed and "late" after that.
                if (ok)
                {
                    observation.Completed = true;
                    observation.Status = observation.TransitionTicks >= CriticalScheduleTransitionWarningTicks ? "slow" : "ok";
                }
                else
                    observation.Status = observation.TransitionTicks >= CriticalScheduleTransitionWarningTicks ? "late" : "pending";
            }
            // The snapshot is logged once, after the first evaluation, so it can already show
            // "ok".
            if (!observation.InitialSnapshotLogged)
            {
                observation.InitialSnapshotLogged = true;
                this.services.Monitor.Log($"COS employee schedule checkpoint: checkpoint={timeQuarterHourOfDay / 100:00}:{timeQuarterHourOfDay % 100:00}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, expected={observation.Expected}, actual={observation.ActualPhase}, loc={observation.LocationName}@{observation.Tile}, status={observation.Status}, reason={observation.Reason}", LogLevel.Info);
            }
            // The warning is logged at most once per observation. The wording says "slow" if this
            // pass succeeded and "invalid" otherwise.
            if ((observation.Status is "late" or "slow") && !observation.WarningLogged)
            {
                observation.WarningLogged = true;
                this.services.Monitor.Log($"COS employee schedule transition {(ok ? "slow" : "invalid")}: checkpoint={timeQuarterHourOfDay / 100:00}:{timeQuarterHourOfDay % 100:00}, elapsedTicks={observation.TransitionTicks}, threshold={CriticalScheduleTransitionWarningTicks}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, expected={observation.Expected}, actual={observation.ActualPhase}, loc={observation.LocationName}@{observation.Tile}, target={employee.TargetTile}, controller={(npc?.controller == null ? "none" : "active")}, reason={observation.Reason}", LogLevel.Warn);
            }
        }
    }
    /// <summary>
    /// Reads back the observation the audit stored today for this checkpoint. If there is none, the
    /// line shows "not-observed" with the expected label, and "late" or "slow" entries are logged
    /// as warnings.
    /// </summary>
    private void LogCriticalScheduleObservation(EmployeeState employee, int checkpointTime)
    {
        var key = $"{Game1.Date.TotalDays}:{checkpointTime}:{employee.Id}";
        if (!this.criticalScheduleObservations.TryGetValue(key, out var observation))
        {
            this.services.Monitor.Log($"COS employee schedule checkpoint history: checkpoint={checkpointTime / 100:00}:{checkpointTime % 100:00}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, expected={GetCriticalEmployeeScheduleExpectation(employee, checkpointTime)}, status=not-observed", LogLevel.Info);
            return;
        }
        this.services.Monitor.Log($"COS employee schedule checkpoint history: checkpoint={checkpointTime / 100:00}:{checkpointTime % 100:00}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, expected={observation.Expected}, actual={observation.ActualPhase}, loc={observation.LocationName}@{observation.Tile}, status={observation.Status}, transitionTicks={observation.TransitionTicks}, reason={observation.Reason}", observation.Status is "late" or "slow" ? LogLevel.Warn : LogLevel.Info);
    }
    /// <summary>
    /// The target location depends on the phase: home for returning_home, the store exterior for
    /// walking_store_door, and the work location otherwise. Failure keys starting with
    /// "current-&gt;target:" that have a positive count are summarised, at most three of them, in
    /// dictionary order. Each shows as "countx/retryIn=ticks", clamped at 0, and 0 when no retry
    /// tick is stored, such as "3x/retryIn=40".
    /// </summary>
    private string DescribeEmployeeRouteStepFailures(NPC? npc, EmployeeState employee)
    {
        var currentName = npc?.currentLocation?.NameOrUniqueName ?? employee.RouteLocationName;
        var targetName = employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)
            ? employee.CommuteSourceLocationName
            : employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase) ? employee.StoreExteriorLocationName : employee.WorkLocationName;
        var prefix = $"{currentName}->{targetName}:";
        var parts = this.routeStepFailureCounts.Where(pair => pair.Value > 0 && pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Take(3)
            .Select(pair => $"{pair.Value}x/retryIn={(this.routeStepFailureRetryTicks.TryGetValue(pair.Key, out var retryTick) ? Math.Max(0, retryTick - this.services.WorldSimulationClock.Tick) : 0)}")
            .ToList();
        return parts.Count == 0 ? "none" : string.Join(",", parts);
    }
    private void RemoveRuntimeEmployeeFromAllLocations(NPC npc)
    {
        this.services.RuntimeRoutes.RemoveFromAllLocations(npc);
    }
    /// <summary>
    /// A new retry time is set only when none is pending or the pending one has passed, so repeated
    /// failures do not keep pushing the retry later. This happens before the log throttle, so the
    /// retry is scheduled even when the message is suppressed.
    /// </summary>
    private void LogEmployeeRouteFailure(EmployeeState employee, NPC npc, GameLocation location, Point target, string phase, string reason)
    {
        if (IsDebugStressEmployee(employee)) this.debugStressEmployeeRouteFailureCount++;
        var routeKey = GetEmployeeRouteKey(employee, phase);
        if (!this.nextRouteRetryTicks.ContainsKey(routeKey) || this.nextRouteRetryTicks[routeKey] <= this.services.WorldSimulationClock.Tick)
            this.nextRouteRetryTicks[routeKey] = this.services.WorldSimulationClock.Tick + EmployeeRoutineJitterTicks;
        var key = $"{employee.Id}:{phase}:{target}";
        // Messages are throttled per employee, phase and target for the restock-check interval in
        // ticks.
        if (this.nextRouteLogTicks.TryGetValue(key, out var nextTick) && this.services.WorldSimulationClock.Tick < nextTick)
            return;
        this.nextRouteLogTicks[key] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log($"COS employee route blocked: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={phase}, location={location.NameOrUniqueName}, from={npc.TilePoint}, target={target}, reason={reason}, nearby={DescribeNearbyWalkable(location, target, npc)}", LogLevel.Info);
    }
    /// <summary>
    /// The throttle key includes the current location, destination, target and detail text, so each
    /// distinct combination gets its own cooldown.
    /// </summary>
    private void LogEmployeeReturnHomeDiagnostic(EmployeeState employee, NPC npc, GameLocation? destination, Point target, string detail)
    {
        var current = npc.currentLocation?.NameOrUniqueName ?? "null";
        var destinationName = destination?.NameOrUniqueName ?? "null";
        var key = $"employee-return-home:{employee.Id}:{current}:{destinationName}:{target}:{detail}";
        if (this.nextRouteLogTicks.TryGetValue(key, out var nextTick) && this.services.WorldSimulationClock.Tick < nextTick) return;
        this.nextRouteLogTicks[key] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log($"COS employee return-home diagnostic: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, loc={current}@{npc.TilePoint}, destination={destinationName}, target={target}, controller={(npc.controller == null ? "none" : "active")}, moving={npc.isMoving()}, targetTile={employee.TargetTile}, route={employee.RouteLocationName}@{employee.RouteTile}, commute={employee.CommuteSourceLocationName}@{employee.CommuteSourceTile}, {detail}", LogLevel.Info);
    }
    /// <summary>
    /// The caller's stopwatch is stopped first, even when nothing is logged. A log needs either a
    /// slow total, approach or move time (step time alone never qualifies), or one of the listed
    /// failure results.
    /// </summary>
    private void LogEmployeeOutdoorRouteDiagnostic(EmployeeState employee, NPC npc, GameLocation current, GameLocation destination, string phase, EmployeeRouteStepState? step, Point? approach, EmployeeApproachProbeDiagnostic approachDiagnostic, Stopwatch stopwatch, long stepMs, long approachMs, long moveMs, string result)
    {
        stopwatch.Stop();
        var slow = stopwatch.ElapsedMilliseconds >= EmployeeRouteDiagnosticSlowWarningMs || approachMs >= EmployeeRouteDiagnosticSlowWarningMs || moveMs >= EmployeeRouteDiagnosticSlowWarningMs;
        if (!slow && result is not "approach-zero" and not "approach-budget-deferred" and not "move-not-started" and not "warp-failed" and not "no-route-step") return;
        var stepDetail = step.HasValue ? $"stepExit={step.Value.ExitTile}, stepApproach={step.Value.ApproachTile}, next={step.Value.NextLocationName}" : "step=null";
        var approachDetail = approach.HasValue ? $"approach={approach.Value}" : "approach=null";
        var key = $"employee-route-diagnostic:{employee.Id}:{phase}:{current.NameOrUniqueName}:{destination.NameOrUniqueName}:{employee.TargetTile}:{result}";
        if (this.nextRouteLogTicks.TryGetValue(key, out var nextTick) && this.services.WorldSimulationClock.Tick < nextTick) return;
        this.nextRouteLogTicks[key] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log($"COS employee route diagnostic: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={phase}, result={result}, loc={current.NameOrUniqueName}@{npc.TilePoint}, destination={destination.NameOrUniqueName}, targetTile={employee.TargetTile}, controller={(npc.controller == null ? "none" : "active")}, moving={npc.isMoving()}, totalMs={stopwatch.ElapsedMilliseconds}, stepMs={stepMs}, approachMs={approachMs}, moveMs={moveMs}, {stepDetail}, {approachDetail}, probes={approachDiagnostic.Probes}, chosen={approachDiagnostic.ChosenTile}, radius={approachDiagnostic.Radius}, probeMs={approachDiagnostic.ElapsedMs}, probePathCount={approachDiagnostic.PathCount}, lastProbeFailure={approachDiagnostic.LastFailure}", LogLevel.Warn);
    }
    /// <summary>
    /// Without an employee the id reads "system". The throttle key leaves out detail, so different
    /// details for the same kind, employee, location and target share one cooldown. Kinds starting
    /// with "meal-" log at Trace level, and all others at Info.
    /// </summary>
    private void LogEmployeeRouteTrace(string kind, EmployeeState? employee, Character? character, GameLocation? location, Point target, string detail)
    {
        var id = employee?.Id ?? "system";
        var key = $"{kind}:{id}:{location?.NameOrUniqueName ?? "none"}:{target}";
        if (this.nextRouteLogTicks.TryGetValue(key, out var nextTick) && this.services.WorldSimulationClock.Tick < nextTick) return;
        this.nextRouteLogTicks[key] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;
        var shortId = employee == null ? "system" : employee.Id[..Math.Min(8, employee.Id.Length)];
        this.services.Monitor.Log($"COS employee indoor debug: kind={kind}, id={shortId}, role={employee?.Role ?? "-"}, phase={employee?.Phase ?? "-"}, location={location?.NameOrUniqueName ?? "-"}, character={character?.Name ?? "-"}, from={(character != null ? character.TilePoint.ToString() : "-")}, target={target}, {detail}", kind.StartsWith("meal-", StringComparison.OrdinalIgnoreCase) ? LogLevel.Trace : LogLevel.Info);
    }
}
