/*
 * Drives a store employee's routines away from their main work: the lunch and dinner cycle at
 * store tables, the return to a work tile after the lunch break, the commute home at shift end,
 * forced debug routines, and ambient or fallback wandering. A meal starts as an entry in
 * mealAssignments under GetMealAssignmentKey. The employee walks to its TargetTile, then an
 * activeMealSessions entry holds them there until EndTick, after which the table meal is consumed
 * and LastLunchDay or LastDinnerDay is stamped; if this fails, MarkMealMissed is called. Going
 * home is two-step: StartEmployeeReturnHome sets the returning_home phase and commute index, then
 * UpdateEmployeeReturnHomeRoute is polled each tick until FinishEmployeeReturnHome removes the
 * runtime NPC. Most methods are tick-driven and return true when they have taken control of the
 * employee for that tick.
 */
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Runs only between LunchBreakEndTime and ShiftEndTime, at most once per employee per day.
        /// Returns true when it took control this tick, either by routing to the work tile or by
        /// handing off to the default wander routine. Returns false so other routines can run.
        /// </summary>
        private bool TryReturnToWorkAfterBreak(EmployeeState employee, NPC npc)
        {
            int today = Game1.Date.TotalDays;
            // Game1.timeOfDay uses the game's hhmm clock form, for example 1330 for half past one,
            // so the window compares clock times directly.
            if (Game1.timeOfDay < LunchBreakEndTime || Game1.timeOfDay >= ShiftEndTime)
            {
                return false;
            }

            // Lunch that was neither eaten nor marked missed today is closed out first, so the
            // break ends with a definite result.
            if (employee.LastLunchDay != today && employee.LastLunchMissedDay != today)
            {
                FinalizeLunchSessionAtBreakEnd(employee, npc);
            }

            // Checked again because FinalizeLunchSessionAtBreakEnd returns without stamping
            // anything when the employee had no lunch assignment; such an employee is left to the
            // other routines.
            if (employee.LastLunchDay != today && employee.LastLunchMissedDay != today)
            {
                return false;
            }

            // One key per employee with the day as value; once the return is recorded for today,
            // later ticks skip straight out.
            string returnKey = employee.Id + ":lunch-return";
            int handledDay;
            if (breakReturnHandledDays.TryGetValue(returnKey, out handledDay) && handledDay == today)
            {
                return false;
            }

            // Only break-related or already-returning phases are taken over; any other phase, such
            // as returning_home or a restock walk, is left alone.
            if (!employee.Phase.Equals("eating", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("sleeping", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("chatting", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("wandering", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("idle", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Phase.Equals("walking_work", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            StardewValley.GameLocation store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store == null)
            {
                return false;
            }

            // Roles other than cashier and pet_manager have no fixed station, so they are reset to
            // idle, released from the rest area and sent into the default wander routine, and the
            // return counts as handled at once.
            if (!employee.Role.Equals("cashier", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Role.Equals("pet_manager", System.StringComparison.OrdinalIgnoreCase))
            {
                ClearEmployeeActionState(npc);
                ReleaseRestAreaAssignment(employee);
                employee.Phase = "idle";
                employee.TargetTile = Point.Zero;
                // The next routine is pushed back by an offset computed from the employee, so that
                // employees released at the same moment do not all act on the same tick.
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + GetStableEmployeeJitterTicks(employee, EmployeeRoutineJitterTicks);
                employee.StatusTextKey = "employee.dialogue.normal";
                breakReturnHandledDays[returnKey] = today;
                LogEmployeeRouteTrace("break-return-wander-ready", employee, npc, store, npc.TilePoint, "role=" + employee.Role);
                TryRunDefaultWanderWorkRoutine(employee, npc);
                return true;
            }

            int facing;
            // Point.Zero marks that no station tile was found; returning false without stamping
            // the day lets a later tick try again.
            Point workTile = GetDefaultWorkTile(employee, store, npc, out facing);
            if (workTile == Point.Zero)
            {
                return false;
            }

            // An idle employee already on the station tile and outside the staff rest area needs
            // no walk. The day is stamped, but false is returned so the normal work routine still
            // runs this tick.
            if (employee.Phase.Equals("idle", System.StringComparison.OrdinalIgnoreCase)
                && IsAtTile(npc, workTile)
                && !IsEmployeeInAreaGroup(npc, store, StaffRestAreaGroupId))
            {
                breakReturnHandledDays[returnKey] = today;
                LogEmployeeRouteTrace("break-return-already-at-work", employee, npc, store, workTile, "role=" + employee.Role);
                return false;
            }

            // State is reset only when a new walk begins; if the employee is already walking_work
            // to this same tile, the running controller is kept so the route is not rebuilt every
            // tick.
            if (!employee.Phase.Equals("walking_work", System.StringComparison.OrdinalIgnoreCase) || employee.TargetTile != workTile)
            {
                ClearEmployeeActionState(npc);
                ReleaseRestAreaAssignment(employee);
            }

            // A true result from MoveEmployeeTo is taken as arrival, as in the wander fallback
            // below. Only then is the day stamped; the else branch leaves it unstamped, so the
            // method runs again each tick while walking_work passes the phase filter.
            if (MoveEmployeeTo(employee, npc, store, workTile, facing, "walking_work"))
            {
                employee.Phase = employee.Role.Equals("cashier", System.StringComparison.OrdinalIgnoreCase)
                    || employee.Role.Equals("pet_manager", System.StringComparison.OrdinalIgnoreCase) ? "cashiering" : "idle";
                employee.StatusTextKey = "employee.dialogue.normal";
                breakReturnHandledDays[returnKey] = today;
                LogEmployeeRouteTrace("break-return-complete", employee, npc, store, workTile, "role=" + employee.Role);
            }
            else
            {
                employee.StatusTextKey = "employee.dialogue.commuting";
                LogEmployeeRouteTrace("break-return-routing", employee, npc, store, workTile, "role=" + employee.Role);
            }

            return true;
        }

        /// <summary>
        /// Settles lunch at the break boundary. Lunch counts as eaten only if a session was active
        /// and the NPC is standing on the assigned seat inside the store when the food is consumed.
        /// Any other case marks lunch missed. Without an assignment nothing is changed.
        /// </summary>
        private void FinalizeLunchSessionAtBreakEnd(EmployeeState employee, NPC npc)
        {
            string assignmentKey = GetMealAssignmentKey(employee, "lunch");
            EmployeeMealAssignment assignment;
            if (!mealAssignments.TryGetValue(assignmentKey, out assignment))
            {
                return;
            }

            StardewValley.GameLocation store = Game1.getLocationFromName(employee.WorkLocationName);
            bool consumed = false;
            EmployeeMealRuntimeState session;
            // The session is removed and its animation stopped whatever happens next. An employee
            // who was still walking to the seat has no session, so they fall through to the missed
            // path.
            if (activeMealSessions.Remove(assignmentKey, out session))
            {
                StopEmployeeMealAnimation(npc, session.UsedVanillaAnimation);
                if (store != null && npc.currentLocation == store && IsAtTile(npc, assignment.TargetTile))
                {
                    string reason;
                    consumed = TryConsumeAssignedTableMeal(store, assignment, out reason);
                }
            }

            // The assignment is dropped on both outcomes, so a stale seat never carries past the
            // boundary.
            mealAssignments.Remove(assignmentKey);
            if (consumed)
            {
                employee.LastLunchDay = Game1.Date.TotalDays;
                employee.Phase = "wandering";
                employee.TargetTile = Point.Zero;
                // Setting NextRoutineTick to the current tick lets the next routine start at once
                // instead of waiting out a delay.
                employee.NextRoutineTick = services.WorldSimulationClock.Tick;
                LogEmployeeRouteTrace("meal-consumed", employee, npc, store, assignment.TargetTile, "period=lunch, after-break-boundary=true");
                return;
            }

            // Reached when no session was active, the employee was not on the seat, the store was
            // missing, or consuming the table meal failed.
            MarkMealMissed(employee, npc, "lunch");
            LogEmployeeRouteTrace("meal-missed-at-break-boundary", employee, npc, store, npc.TilePoint, "target=" + assignment.TargetTile);
        }

        /// <summary>
        /// True when the NPC's tile lies inside the bounds of any area in the given group for this
        /// store; a group with no areas gives false.
        /// </summary>
        private bool IsEmployeeInAreaGroup(NPC npc, GameLocation store, string groupId)
        {
            return services.Store.GetAreasByGroup(store.NameOrUniqueName, groupId)
                .Any(delegate(StoreAreaState area) { return StoreService.GetAreaBounds(area).Contains(npc.TilePoint.X, npc.TilePoint.Y); });
        }

        /// <summary>
        /// When CancelEmployeeRestockPlan returns false, the method exits without changing
        /// anything, so the employee keeps their current phase and a later call can try again.
        /// Otherwise the employee is put into returning_home with target, idle timer and path
        /// cleared.
        /// </summary>
        private void StartEmployeeReturnHome(EmployeeState employee, NPC npc)
        {
            if (!CancelEmployeeRestockPlan(employee, "return-home"))
            {
                return;
            }

            ReleaseRestAreaAssignment(employee);
            employee.Phase = "returning_home";
            employee.StatusTextKey = "employee.dialogue.returning_home";
            employee.TargetTile = Point.Zero;
            employee.IdleUntilTick = 0;
            ClearEmployeePath(employee);
            List<EmployeeCommuteTransition> inbound;
            // The trip home walks the inbound commute transitions in reverse, starting at the last
            // one: with 3 inbound transitions the index starts at 2. When none are recorded the
            // index entry is removed.
            if (inboundEmployeeCommuteTransitions.TryGetValue(employee.Id, out inbound) && inbound.Count > 0)
            {
                employeeReturnCommuteTransitionIndices[employee.Id] = inbound.Count - 1;
            }
            else
            {
                employeeReturnCommuteTransitionIndices.Remove(employee.Id);
            }
            // The last recorded transition for the returning_home key is dropped, so the trip home
            // does not begin from a transition recorded earlier.
            lastEmployeeCommuteTransitions.Remove(GetEmployeeCommuteTransitionKey(employee, "returning_home"));
            // Both controllers are cleared so that any path still in progress from work does not
            // keep moving the NPC.
            npc.controller = null;
            npc.temporaryController = null;
        }

        /// <summary>
        /// Polled each tick. Returns false only when the employee is not in returning_home;
        /// otherwise it moves the NPC one step closer to home and returns true. The NPC first
        /// changes maps toward the source location, then walks to the source tile, and finishes the
        /// trip on arrival.
        /// </summary>
        private bool UpdateEmployeeReturnHomeRoute(EmployeeState employee, NPC npc)
        {
            if (!employee.Phase.Equals("returning_home", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string reason;
            StardewValley.GameLocation sourceLocation = ResolveReturnHomeLocation(employee, out reason);
            // With nowhere to go, the trip is finished at once: the NPC is removed and the source
            // restored instead of being left stuck in place.
            if (sourceLocation == null)
            {
                LogEmployeeReturnHomeDiagnostic(employee, npc, null, Point.Zero, "destination=null reason=" + reason);
                FinishEmployeeReturnHome(employee, npc);
                return true;
            }
            LogEmployeeReturnHomeDiagnostic(employee, npc, sourceLocation, employee.CommuteSourceTile, "destination=" + sourceLocation.NameOrUniqueName + " reason=" + reason);

            if (npc.currentLocation != sourceLocation)
            {
                // An NPC that is in no location is registered again, at the work location or at
                // the source location if the work location cannot be found, before any routing is
                // tried.
                if (npc.currentLocation == null)
                {
                    EnsureEmployeeRegisteredForPhase(employee, npc, Game1.getLocationFromName(employee.WorkLocationName) ?? sourceLocation);
                }
                else if (!TryRouteEmployeeTowardLocation(employee, npc, sourceLocation, "returning_home"))
                {
                    // A failed route step is only logged; the phase stays returning_home, so the
                    // next tick tries again.
                    LogEmployeeRouteFailure(employee, npc, npc.currentLocation, employee.CommuteSourceTile, "returning_home",
                        "route-step-failed from=" + npc.currentLocation.NameOrUniqueName + " to=" + sourceLocation.NameOrUniqueName);
                }
                return true;
            }

            // CommuteSourceTile of Point.Zero means no tile was recorded, so the current tile
            // stands in. preferredTile is used only in the diagnostic log; the actual target is
            // the walkable tile found near it.
            Point preferredTile = employee.CommuteSourceTile == Point.Zero ? npc.TilePoint : employee.CommuteSourceTile;
            Point sourceTile = employee.CommuteSourceTile == Point.Zero
                ? FindNearbyWalkable(sourceLocation, npc.TilePoint, npc, employee.Id)
                : FindNearbyWalkable(sourceLocation, employee.CommuteSourceTile, npc, employee.Id);
            LogEmployeeReturnHomeDiagnostic(employee, npc, sourceLocation, sourceTile, "same-map-home requested=" + preferredTile + ", resolved=" + sourceTile);
            // Facing 2 is the game's downward direction. The trip ends only after the move reports
            // true.
            if (MoveEmployeeTo(employee, npc, sourceLocation, sourceTile, 2, "returning_home"))
            {
                FinishEmployeeReturnHome(employee, npc);
            }

            return true;
        }

        /// <summary>
        /// Picks the destination in priority order: the recorded commute source location if it
        /// still resolves, otherwise wherever the live source NPC currently is. It returns null
        /// with a missing-source reason when neither resolves. The reason string always records
        /// which rule applied.
        /// </summary>
        private GameLocation ResolveReturnHomeLocation(EmployeeState employee, out string reason)
        {
            if (!string.IsNullOrWhiteSpace(employee.CommuteSourceLocationName))
            {
                StardewValley.GameLocation commuteSource = Game1.getLocationFromName(employee.CommuteSourceLocationName);
                if (commuteSource != null)
                {
                    reason = "commute-source-preferred source=" + employee.NpcName + ", commute=" + employee.CommuteSourceLocationName + "@" + employee.CommuteSourceTile;
                    return commuteSource;
                }
            }

            // Fallback used when the commute location name is blank or no longer resolves: the
            // source NPC's current location, with its hidden and shadow flags logged.
            NPC sourceNpc = ResolveSourceNpc(employee);
            if (sourceNpc?.currentLocation != null)
            {
                reason = "live-source-fallback source=" + sourceNpc.Name
                    + ", loc=" + sourceNpc.currentLocation.NameOrUniqueName
                    + ", tile=" + sourceNpc.TilePoint
                    + ", hidden=" + sourceNpc.IsInvisible + "/" + sourceNpc.HideShadow
                    + ", commute=" + employee.CommuteSourceLocationName + "@" + employee.CommuteSourceTile;
                return sourceNpc.currentLocation;
            }

            reason = "missing-source source=" + employee.NpcName + ", commute=@" + employee.CommuteSourceTile;
            return null;
        }

        /// <summary>
        /// Completes the trip home: removes the runtime NPC from every location, drops it from
        /// runtimeEmployees and restores the source NPC. It then resets route and commute state so
        /// the next shift starts clean. The restock-cancel guard repeats the one in
        /// StartEmployeeReturnHome; if it fails, nothing is removed.
        /// </summary>
        private void FinishEmployeeReturnHome(EmployeeState employee, NPC npc)
        {
            if (!CancelEmployeeRestockPlan(employee, "returned-home"))
            {
                return;
            }

            services.RuntimeRoutes.RemoveFromAllLocations(npc);
            runtimeEmployees.Remove(employee.Id);
            RestoreEmployeeSource(employee.NpcName);
            employee.Phase = "idle";
            // LastShiftEndDay records that today's shift is over; CommuteStartDay of -1 below
            // marks that no commute is in progress.
            employee.LastShiftEndDay = Game1.Date.TotalDays;
            employee.RouteLocationName = "";
            employee.RouteTile = Point.Zero;
            employee.TargetTile = Point.Zero;
            ClearEmployeePath(employee);
            ClearEmployeeCommuteRoutePlan(employee);
            employee.CommuteStartDay = -1;
            ReleaseRestAreaAssignment(employee);
            // The id is cut to at most 8 characters; Math.Min keeps Substring valid for shorter
            // ids.
            services.Monitor.Log("COS employee returned home: id="
                + employee.Id.Substring(0, System.Math.Min(8, employee.Id.Length))
                + ", name=" + employee.DisplayName
                + ", source=" + employee.CommuteSourceLocationName + "@" + employee.CommuteSourceTile, LogLevel.Info);
        }

        /// <summary>
        /// Runs the routine named in RoutineOverride. Every name except stock runs once and is then
        /// cleared. Stock stays set for as long as a restock plan is still in progress, so it keeps
        /// running across ticks. Returns whether the chosen routine reported success.
        /// </summary>
        private bool TryRunForcedRoutine(EmployeeState employee, NPC npc)
        {
            if (string.IsNullOrWhiteSpace(employee.RoutineOverride))
            {
                return false;
            }

            string routine = employee.RoutineOverride;
            bool stockDebug = routine.Equals("stock", System.StringComparison.OrdinalIgnoreCase);
            if (!stockDebug)
            {
                // Cleared before dispatch, so a non-stock override runs at most once even when its
                // routine returns false.
                employee.RoutineOverride = "";
            }

            bool forced = false;
            // Matching is case-insensitive; a name that matches no case leaves forced false, and
            // the override is already cleared.
            switch (routine.ToLowerInvariant())
            {
                case "meal":
                case "eat":
                    forced = TryRunMealRoutine(employee, npc, true);
                    break;
                case "sleep":
                    forced = TryRunSleepRoutine(employee, npc, true);
                    break;
                case "wander":
                    forced = TryRunWanderRoutine(employee, npc);
                    break;
                case "chat":
                    forced = TryRunStaffChatRoutine(employee, npc);
                    break;
                case "customer":
                    forced = TryRunCustomerCareRoutine(employee, npc);
                    break;
                case "goods":
                case "comment":
                    forced = TryRunProductCommentRoutine(employee, npc);
                    break;
                case "stock":
                    forced = TryRunAutomaticRestock(employee, npc, true);
                    break;
                case "cashier":
                    forced = TryMoveToCashierStation(employee, npc);
                    break;
            }

            // Stock stays set while a restock plan is still visible: a probe cursor exists, the
            // employee is walking to the warehouse or a shelf, or an item is being carried. Once
            // none holds, the override is cleared.
            if (stockDebug)
            {
                bool restockPlanActive = restockPlanProbeCursors.ContainsKey(employee.Id)
                    || employee.Phase.Equals("walking_warehouse", System.StringComparison.OrdinalIgnoreCase)
                    || employee.Phase.Equals("walking_shelf", System.StringComparison.OrdinalIgnoreCase)
                    || employee.CarriedItemSnapshot != null;
                employee.RoutineOverride = restockPlanActive ? "stock" : "";
            }

            return forced;
        }

        /// <summary>
        /// Rate-limited wander. The next routine tick is set before trying, so even a failed
        /// attempt waits 420 to 899 ticks, since Random.Next excludes its upper bound.
        /// </summary>
        private bool TryRunAmbientRoutine(EmployeeState employee, NPC npc)
        {
            if (services.WorldSimulationClock.Tick < employee.NextRoutineTick)
            {
                return false;
            }

            employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(420, 900);
            // In a crowded indoor room the wait is replaced by the longer
            // CrowdedIndoorAmbientDelayTicks plus 0 to 359 ticks, and nothing moves this tick.
            if (ShouldThrottleIndoorAmbientRoutine(npc.currentLocation))
            {
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + CrowdedIndoorAmbientDelayTicks + random.Next(0, 360);
                LogEmployeeRouteTrace("ambient-throttled-crowded-room", employee, npc, npc.currentLocation, npc.TilePoint, "nextRoutine=" + employee.NextRoutineTick);
                return false;
            }

            bool moved = TryRunWanderRoutine(employee, npc);
            if (!moved)
            {
                LogEmployeeRouteTrace("ambient-no-route", employee, npc, npc.currentLocation, npc.TilePoint, "nextRoutine=" + employee.NextRoutineTick);
            }
            return moved;
        }

        /// <summary>
        /// Default routine for roles without a fixed station. It lets a wander in progress
        /// continue, starts a rest on arrival and respects NextRoutineTick. When a meal is due it
        /// takes priority; otherwise a new wander is started.
        /// </summary>
        private bool TryRunDefaultWanderWorkRoutine(EmployeeState employee, NPC npc)
        {
            // A live controller with a wandering target means the walk is still running, so it
            // counts as handled.
            if (npc.controller != null && employee.Phase.Equals("wandering", System.StringComparison.OrdinalIgnoreCase) && employee.TargetTile != Point.Zero)
            {
                return true;
            }

            // Arrived with no controller left: the target is cleared and a rest from
            // EmployeeWanderRestMinTicks to EmployeeWanderRestMaxTicks follows; the +1 makes the
            // maximum reachable.
            if (employee.Phase.Equals("wandering", System.StringComparison.OrdinalIgnoreCase)
                && npc.controller == null
                && employee.TargetTile != Point.Zero
                && IsAtTile(npc, employee.TargetTile))
            {
                employee.TargetTile = Point.Zero;
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(EmployeeWanderRestMinTicks, EmployeeWanderRestMaxTicks + 1);
                employee.StatusTextKey = "employee.dialogue.normal";
                return false;
            }

            if (services.WorldSimulationClock.Tick < employee.NextRoutineTick)
            {
                return false;
            }

            // The unforced meal check runs first; it returns false outside meal periods and when
            // today's meal is already done.
            if (TryRunMealRoutine(employee, npc, false))
            {
                return true;
            }

            bool moved = TryRunWanderRoutine(employee, npc);
            if (!moved)
            {
                // With no wander route, the next try comes after
                // EmployeeRestockPlanCheckIntervalTicks to 600 ticks.
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(EmployeeRestockPlanCheckIntervalTicks, 601);
            }
            if (!moved)
            {
                LogEmployeeRouteTrace("default-wander-no-route", employee, npc, npc.currentLocation, npc.TilePoint, "nextRoutine=" + employee.NextRoutineTick);
            }
            return moved;
        }

        /// <summary>
        /// Used when the store gives the employee nothing better to do. It only acts while the NPC
        /// is inside its store. It picks a random safe walkable tile, or a safe tile near the
        /// interior door or the NPC when that fails. It returns true when idling or walking was
        /// arranged.
        /// </summary>
        private bool TryRunFullStoreFallbackRoutine(EmployeeState employee, NPC npc)
        {
            StardewValley.GameLocation store = Game1.getLocationFromName(employee.WorkLocationName);
            if (store == null || npc.currentLocation != store)
            {
                return false;
            }

            if (npc.controller != null && employee.Phase.Equals("wandering", System.StringComparison.OrdinalIgnoreCase)
                && employee.TargetTile != Point.Zero)
            {
                return true;
            }

            // The two true flags are passed through to FindRandomWalkableTile unchanged;
            // Point.Zero back means no tile was found, which triggers the door-centred search.
            Point target = FindRandomWalkableTile(store, npc, employee, true, true);
            if (target == Point.Zero)
            {
                Point fallbackCenter = employee.StoreInteriorDoorTile == Point.Zero
                    ? npc.TilePoint
                    : employee.StoreInteriorDoorTile;
                target = FindNearbySafeIndoorWalkable(store, fallbackCenter, npc, npc.TilePoint);
            }

            // With no usable target, or one equal to the current tile, the employee idles for 180
            // to 419 ticks; true is still returned so the caller treats the tick as handled.
            if (target == Point.Zero || target == npc.TilePoint)
            {
                employee.Phase = "idle";
                employee.TargetTile = Point.Zero;
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(180, 420);
                LogEmployeeRouteTrace("full-store-fallback-idle", employee, npc, store, npc.TilePoint, "no-safe-wander-target");
                return true;
            }

            employee.StatusTextKey = "employee.dialogue.wandering";
            // random.Next(4) gives a facing of 0 to 3, covering the game's four directions.
            bool arrived = MoveEmployeeTo(employee, npc, store, target, random.Next(4), "wandering");
            // Handled when the NPC has arrived or is still routed to this target; otherwise false
            // lets the caller try something else.
            bool handled = arrived || IsEmployeeCurrentTarget(employee, npc, store, target, "wandering");
            if (handled)
            {
                employee.NextRoutineTick = services.WorldSimulationClock.Tick + random.Next(360, 720);
                LogEmployeeRouteTrace("full-store-fallback-wander", employee, npc, store, target, "arrived=" + arrived);
            }
            return handled;
        }

        /// <summary>
        /// True only when the work location exists, the NPC is currently in it, and its tile counts
        /// as near the interior door.
        /// </summary>
        private bool IsEmployeeNearStoreDoor(EmployeeState employee, NPC npc)
        {
            StardewValley.GameLocation store = Game1.getLocationFromName(employee.WorkLocationName);
            return store != null && npc.currentLocation == store && IsNearInteriorDoor(employee, store, npc.TilePoint);
        }

        /// <summary>
        /// Overload with no forced period; the period comes from the game clock, or from the next
        /// required meal when forced.
        /// </summary>
        private bool TryRunMealRoutine(EmployeeState employee, NPC npc, bool force)
        {
            return TryRunMealRoutine(employee, npc, force, "");
        }

        /// <summary>
        /// Runs one tick of the meal cycle: assign a seat, walk to it, dwell until EndTick, then
        /// consume the table meal and stamp the day. Returns true whenever meal logic owns the
        /// employee this tick, including while walking or waiting for a seat. With force, outcomes
        /// that would otherwise return false call MarkMealMissed instead.
        /// </summary>
        private bool TryRunMealRoutine(EmployeeState employee, NPC npc, bool force, string forcedPeriod)
        {
            int today = Game1.Date.TotalDays;
            // An empty period means the clock is outside meal times; only a forced call continues
            // past that.
            string period = string.IsNullOrWhiteSpace(forcedPeriod) ? GetMealPeriod() : forcedPeriod;
            if (string.IsNullOrWhiteSpace(period) && !force)
            {
                return false;
            }

            // A forced call outside meal times targets the next meal still required today; if none
            // is left, nothing happens.
            if (string.IsNullOrWhiteSpace(period))
            {
                period = GetNextRequiredMealPeriod(employee, today);
            }

            if (string.IsNullOrWhiteSpace(period))
            {
                return false;
            }

            // A meal already eaten today stops the routine even when forced, so no employee eats
            // the same meal twice in one day.
            if (period == "lunch" && employee.LastLunchDay == today)
            {
                return false;
            }

            if (period == "dinner" && employee.LastDinnerDay == today)
            {
                return false;
            }

            if (!force && ((period == "lunch" && employee.LastLunchDay == today) || (period == "dinner" && employee.LastDinnerDay == today)))
            {
                return false;
            }

            StardewValley.GameLocation store = Game1.getLocationFromName(employee.WorkLocationName);
            // With no store, a forced call marks the meal missed so the request is settled; an
            // unforced call quietly yields.
            if (store == null)
            {
                if (force)
                {
                    LogEmployeeRouteTrace("meal-no-store", employee, npc, npc.currentLocation, npc.TilePoint, "period=" + period);
                    MarkMealMissed(employee, npc, period);
                    return true;
                }
                return false;
            }

            string assignmentKey = GetMealAssignmentKey(employee, period);
            EmployeeMealAssignment assignment;
            if (!mealAssignments.TryGetValue(assignmentKey, out assignment))
            {
                // Assignments are made for the whole store and period in one batch, then the
                // lookup is repeated for this employee.
                EnsureMealAssignments(store, period, false);
                if (!mealAssignments.TryGetValue(assignmentKey, out assignment))
                {
                    int tableFood = CountAssignableTableMeals(store);
                    int activeAssignments = CountMealAssignments(store, period);
                    LogEmployeeRouteTrace("meal-unassigned", employee, npc, store, npc.TilePoint,
                        "period=" + period + ", tableFood=" + tableFood + ", activeAssignments=" + activeAssignments);
                    // Waits instead of giving up when path building was deferred, or when at least
                    // one seat is in use and there is more table food than active assignments.
                    // With tableFood 3 and 2 assignments it waits; with 2 and 2, or with no
                    // assignments, it does not.
                    if (lastEmployeeRoutePathBuildDeferred
                        || ShouldWaitForMealSeat(store, period, tableFood, activeAssignments))
                    {
                        PrepareEmployeeToWaitForMeal(employee, npc);
                        string reason = lastEmployeeRoutePathBuildDeferred ? "assignment-deferred" : "verified-seat-in-use";
                        LogEmployeeRouteTrace("meal-waiting-for-seat", employee, npc, store, npc.TilePoint,
                            "period=" + period + ", reason=" + reason + ", tableFood=" + tableFood + ", activeAssignments=" + activeAssignments);
                        return true;
                    }
                    // Forced with no seat and no reason to wait, the meal is marked missed;
                    // unforced, other routines get the tick.
                    if (force)
                    {
                        MarkMealMissed(employee, npc, period);
                        return true;
                    }
                    return false;
                }
            }

            EmployeeMealRuntimeState session;
            if (activeMealSessions.TryGetValue(assignmentKey, out session))
            {
                // A session must match today, this period, this store and the assignment's current
                // tile. Any mismatch stops the animation and drops both the session and the
                // assignment.
                if (session.Day != today || !session.Period.Equals(period, System.StringComparison.OrdinalIgnoreCase) ||
                    !session.LocationName.Equals(store.NameOrUniqueName, System.StringComparison.OrdinalIgnoreCase) ||
                    assignment.TargetTile != session.TargetTile)
                {
                    StopEmployeeMealAnimation(npc, session.UsedVanillaAnimation);
                    activeMealSessions.Remove(assignmentKey);
                    mealAssignments.Remove(assignmentKey);
                }
                else
                {
                    // The session is live but the employee is not on the seat, so the tick is
                    // claimed and nothing else is done.
                    if (npc.currentLocation != store || !IsAtTile(npc, assignment.TargetTile))
                    {
                        return true;
                    }

                    employee.Phase = "eating";
                    employee.TargetTile = assignment.TargetTile;
                    employee.StatusTextKey = "employee.dialogue.eating";
                    // The NPC is held still on the seat for the whole dwell.
                    npc.stopWithoutChangingFrame();
                    npc.xVelocity = 0f;
                    npc.yVelocity = 0f;
                    if (!session.FirstBubbleShown)
                    {
                        ShowEmployeeMealBubble(npc, "employee.bubble.eating.good", employee, session.FoodName);
                        session.FirstBubbleShown = true;
                    }
                    // The leftovers bubble shows once, during the final 240 ticks: with EndTick
                    // 5000 it appears from tick 4760 onward.
                    if (!session.SecondBubbleShown && services.WorldSimulationClock.Tick >= session.EndTick - 240)
                    {
                        ShowEmployeeMealBubble(npc, "employee.bubble.eating.leftovers", employee, session.FoodName);
                        session.SecondBubbleShown = true;
                    }

                    if (services.WorldSimulationClock.Tick < session.EndTick)
                    {
                        return true;
                    }

                    StopEmployeeMealAnimation(npc, session.UsedVanillaAnimation);
                    activeMealSessions.Remove(assignmentKey);
                    // Debug stress employees skip consuming real table food but are otherwise
                    // treated as having eaten.
                    bool virtualStress = IsDebugStressEmployee(employee);
                    string consumeReason;
                    // Food is consumed only after the full dwell; if it is gone by then, the meal
                    // is marked missed instead of counted.
                    if (!virtualStress && !TryConsumeAssignedTableMeal(store, assignment, out consumeReason))
                    {
                        mealAssignments.Remove(assignmentKey);
                        LogEmployeeRouteTrace("meal-consume-failed", employee, npc, store, assignment.TargetTile,
                            "period=" + period + ", table=" + assignment.TableTile + ", reason=" + consumeReason + ", after-dwell=true");
                        MarkMealMissed(employee, npc, period);
                        return true;
                    }
                    mealAssignments.Remove(assignmentKey);
                    // After a successful meal the batch key and cursor for today, this period and
                    // this store are cleared, as when a seat is released below.
                    ReopenMealAssignmentBatch(store, period);
                    employee.StatusTextKey = "employee.dialogue.eating";
                    if (period.Equals("lunch", System.StringComparison.OrdinalIgnoreCase))
                    {
                        employee.LastLunchDay = today;
                    }
                    else
                    {
                        employee.LastDinnerDay = today;
                    }
                    employee.Phase = "wandering";
                    employee.TargetTile = Point.Zero;
                    // NextRoutineTick is set to the current tick, so the next routine can run on
                    // the following tick.
                    employee.NextRoutineTick = services.WorldSimulationClock.Tick;
                    LogEmployeeRouteTrace("meal-consumed", employee, npc, store, assignment.TargetTile,
                        "period=" + period + ", table=" + assignment.TableTile + ", after-dwell=true, virtualStress=" + virtualStress);
                    Game1.addHUDMessage(new HUDMessage(I18n.Get("employee.meal.ate", new { name = employee.DisplayName }), HUDMessage.newQuest_type));
                    return true;
                }
            }

            // Already routed to the seat with the eating phase, so the walk continues untouched.
            if (IsEmployeeCurrentTarget(employee, npc, store, assignment.TargetTile, "eating"))
            {
                return true;
            }

            string unusableReason;
            // When the seat can no longer be used, the assignment, the batch key and cursor, and
            // any prepared random-walk route are dropped before a replacement seat is sought.
            if (!IsMealAssignmentUsable(employee, npc, store, assignment, out unusableReason))
            {
                LogEmployeeRouteTrace("meal-assignment-released", employee, npc, store, assignment.TargetTile,
                    "period=" + period + ", table=" + assignment.TableTile + ", reason=" + unusableReason);
                mealAssignments.Remove(assignmentKey);
                // Batch keys are "day:period:store", for example "12:lunch:" followed by the
                // store's unique name; the same form is built in ReopenMealAssignmentBatch.
                string batchKey = today + ":" + period + ":" + store.NameOrUniqueName;
                mealAssignmentBatchKeys.Remove(batchKey);
                mealAssignmentCursors.Remove(batchKey);
                preparedRandomWalkRoutes.Remove(employee.Id);
                EmployeeMealAssignment replacement;
                if (TryReassignMealSeat(store, period, employee, npc, out replacement))
                {
                    assignment = replacement;
                    mealAssignments[assignmentKey] = replacement;
                    LogEmployeeRouteTrace("meal-assignment-replaced", employee, npc, store, replacement.TargetTile,
                        "period=" + period + ", table=" + replacement.TableTile + ", previousReason=" + unusableReason);
                }
                else
                {
                    // When path building was deferred, the tick is claimed and the next tick tries
                    // again.
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        LogEmployeeRouteTrace("meal-assignment-retry-deferred", employee, npc, store, assignment.TargetTile,
                            "period=" + period + ", previousReason=" + unusableReason);
                        return true;
                    }
                    if (ShouldWaitForMealSeat(store, period))
                    {
                        PrepareEmployeeToWaitForMeal(employee, npc);
                        LogEmployeeRouteTrace("meal-assignment-retry-waiting", employee, npc, store, assignment.TargetTile,
                            "period=" + period + ", previousReason=" + unusableReason);
                        return true;
                    }
                    if (force)
                    {
                        MarkMealMissed(employee, npc, period);
                    }
                    // No seat and no reason to wait: the employee goes back to wandering now. Only
                    // a forced call records the meal as missed, so an unforced meal can be tried
                    // again later in the period.
                    employee.Phase = "wandering";
                    employee.TargetTile = Point.Zero;
                    employee.NextRoutineTick = services.WorldSimulationClock.Tick;
                    return true;
                }
            }

            // On arrival a dwell session starts, lasting EmployeeMealDwellTicks. The session
            // records whether the vanilla eating animation was used, so StopEmployeeMealAnimation
            // can undo the matching one.
            if (MoveEmployeeTo(employee, npc, store, assignment.TargetTile, assignment.Facing, "eating"))
            {
                employee.Phase = "eating";
                employee.TargetTile = assignment.TargetTile;
                employee.StatusTextKey = "employee.dialogue.eating";
                // When the table holds nothing edible, a localized default food name is used for
                // bubbles and logs.
                string mealName = GetAssignedTableMealName(store, assignment) ?? I18n.Get("employee.meal.default_food");
                bool usedVanillaAnimation = TryPlayEmployeeMealAnimation(employee, npc, assignment.Facing);
                activeMealSessions[assignmentKey] = new EmployeeMealRuntimeState(
                    today,
                    period,
                    store.NameOrUniqueName,
                    assignment.TargetTile,
                    mealName,
                    services.WorldSimulationClock.Tick + EmployeeMealDwellTicks,
                    usedVanillaAnimation);
                LogEmployeeRouteTrace("meal-dwell-start", employee, npc, store, assignment.TargetTile,
                    "period=" + period + ", table=" + assignment.TableTile + ", dwellTicks=" + EmployeeMealDwellTicks + ", food=" + mealName + ", vanillaAnimation=" + usedVanillaAnimation);
                ShowEmployeeMealBubble(npc, "employee.bubble.eating.good", employee, mealName);
                // The first bubble is flagged as shown so the session branch does not show it
                // again on the next tick.
                activeMealSessions[assignmentKey].FirstBubbleShown = true;
            }

            // True is returned while still walking, so meal logic keeps the employee until
            // arrival.
            return true;
        }

        /// <summary>
        /// Counts every assignment entry for this period whose location matches the store,
        /// case-insensitively, whichever employee holds it.
        /// </summary>
        private int CountMealAssignments(StardewValley.GameLocation store, string period)
        {
            return mealAssignments.Values.Count(delegate(EmployeeMealAssignment assignment)
            {
                return assignment.Period.Equals(period, System.StringComparison.OrdinalIgnoreCase)
                    && assignment.LocationName.Equals(store.NameOrUniqueName, System.StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Convenience overload that computes the table-food and assignment counts itself.
        /// </summary>
        private bool ShouldWaitForMealSeat(StardewValley.GameLocation store, string period)
        {
            return ShouldWaitForMealSeat(store, period, CountAssignableTableMeals(store), CountMealAssignments(store, period));
        }

        /// <summary>
        /// Waiting makes sense only while someone is eating and food remains beyond the seats
        /// already taken; the store argument and period are unused in this test.
        /// </summary>
        private bool ShouldWaitForMealSeat(StardewValley.GameLocation store, string period, int tableFood, int activeAssignments)
        {
            return activeAssignments > 0 && tableFood > activeAssignments;
        }

        /// <summary>
        /// The eating status shows right away, but an NPC that still has a controller is left to
        /// keep moving; only a stationary NPC is halted and set idle.
        /// </summary>
        private void PrepareEmployeeToWaitForMeal(EmployeeState employee, NPC npc)
        {
            employee.StatusTextKey = "employee.dialogue.eating";
            if (npc.controller != null || npc.temporaryController != null)
            {
                return;
            }

            npc.Halt();
            employee.Phase = "idle";
            employee.TargetTile = Point.Zero;
        }

        /// <summary>
        /// Removes the batch key and cursor for today, this period and this store, in the same form
        /// as built in the seat-release path.
        /// </summary>
        private void ReopenMealAssignmentBatch(StardewValley.GameLocation store, string period)
        {
            string batchKey = StardewValley.Game1.Date.TotalDays + ":" + period + ":" + store.NameOrUniqueName;
            mealAssignmentBatchKeys.Remove(batchKey);
            mealAssignmentCursors.Remove(batchKey);
        }

        /// <summary>
        /// Finds the table on the assignment's table tile that overlaps a staff food area. Returns
        /// the display name of the item it holds when that item is edible and has a positive stack;
        /// otherwise it returns null.
        /// </summary>
        private string GetAssignedTableMealName(StardewValley.GameLocation store, EmployeeMealAssignment assignment)
        {
            StardewValley.Objects.Furniture furniture = store.furniture.FirstOrDefault(delegate(StardewValley.Objects.Furniture candidate)
            {
                return candidate.IsTable()
                    && candidate.TileLocation.ToPoint() == assignment.TableTile
                    && FurnitureIntersectsStaffFoodArea(store, candidate);
            });
            StardewValley.Object held = furniture?.heldObject.Value;
            // In the game, an Edibility of -300 or lower marks an item that cannot be eaten.
            if (held == null || held.Edibility <= -300 || held.Stack <= 0)
            {
                return null;
            }
            return held.DisplayName;
        }
    }
}
