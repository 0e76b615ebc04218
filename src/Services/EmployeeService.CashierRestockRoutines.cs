/*
 * Runs the shift behaviour of store staff by role. Cashier and pet_manager employees work the
 * checkout counter, and restocker and pet_manager employees run a restock cycle that carries a
 * batch from a warehouse tile to a shelf tile, so a pet_manager passes the role check of both
 * routines. The restock cycle is a per-employee state machine kept in employee.Phase
 * ("walking_warehouse", then "walking_shelf", then "restocking", with any other phase treated as
 * idle), and each call moves it at most one step. Per-employee timing lives in
 * nextRestockPlanTicks, which serves as the next-plan throttle and as a wait at the shelf.
 * lastRestockPlanDiagnostics holds the latest outcome text, which is logged when a plan cannot be
 * found.
 */
using Microsoft.Xna.Framework;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.GameData.Shops;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Pathfinding;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        /// <summary>
        /// Returns false only when the role is neither cashier nor pet_manager. For either of those
        /// roles it always returns true, meaning the tick counts as handled even when the employee
        /// is only waiting or commuting.
        /// </summary>
        private bool TryRunCashierWorkRoutine(EmployeeState employee, NPC npc)
        {
            if (!employee.Role.Equals("cashier", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Role.Equals("pet_manager", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool waitingCheckout = this.HasWaitingCheckout();

            // A true result from TryMoveToCashierStation means the employee works the counter this
            // tick. A false result falls through to the commuting and retry handling below.
            if (this.TryMoveToCashierStation(employee, npc))
            {
                employee.Phase = "cashiering";
                employee.StatusTextKey = employee.Role.Equals("pet_manager", System.StringComparison.OrdinalIgnoreCase)
                    ? "employee.dialogue.pet_working"
                    : "employee.dialogue.cashiering";

                // Settle waiting checkouts only on a coarse cadence instead of every tick.
                if (this.services.WorldSimulationClock.Tick % EmployeeLongOffscreenRouteNodeThreshold == 0)
                {
                    this.services.Customers.TryCompleteWaitingCheckoutAutomatically(false);
                }

                // Read again after the automatic settlement attempt, so the pet manager's choice
                // below sees the state that attempt left behind.
                waitingCheckout = this.HasWaitingCheckout();

                // Cashiers stay at the counter. Pet managers are store support staff, so they keep
                // the ambient schedule alive.
                if (employee.Role.Equals("cashier", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // A pet manager tries the ambient routine only when no checkout is waiting.
                // Whatever that routine returns, the counter work still counts as handled.
                if (waitingCheckout || !this.TryRunAmbientRoutine(employee, npc))
                {
                    return true;
                }

                return true;
            }

            // The employee is off the station but already walking an indoor route, so it reports
            // commuting and lets that route continue instead of requesting a new one.
            if (this.IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                employee.StatusTextKey = "employee.dialogue.commuting";
                return true;
            }

            if (employee.Role.Equals("cashier", System.StringComparison.OrdinalIgnoreCase))
            {
                // If the last route request deferred its path build, the trip is retried on the
                // next tick instead of entering the station wait.
                if (this.lastEmployeeRoutePathBuildDeferred)
                {
                    this.ScheduleEmployeeRouteRetryNextTick(employee, npc, "walking_work");
                    employee.StatusTextKey = "employee.dialogue.commuting";
                    return true;
                }

                // A cashier who is away from the station only ever waits for the station. Cashiers
                // never reach the full-store or ambient fallbacks below.
                this.WaitForCashierStationRetry(employee, npc, "normal-work");
                return true;
            }

            // Only a pet manager away from the station reaches this point. It tries the full-store
            // fallback first and runs the ambient routine only when that fallback declines.
            employee.StatusTextKey = "employee.dialogue.normal";

            if (this.TryRunFullStoreFallbackRoutine(employee, npc))
            {
                return true;
            }

            this.TryRunAmbientRoutine(employee, npc);
            return true;
        }

        private bool TryRunAutomaticRestock(EmployeeState employee, NPC npc, bool force)
        {
            // Only restocker/pet_manager staff perform the automatic restock routine.
            if (!employee.Role.Equals("restocker", System.StringComparison.OrdinalIgnoreCase)
                && !employee.Role.Equals("pet_manager", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // force skips the shift-end check but not the role check above.
            if (!force && Game1.timeOfDay >= ShiftEndTime)
            {
                return false;
            }

            return this.TryRunRestockRoutine(employee, npc, force);
        }

        /// <summary>
        /// A true result means the restock routine occupied the employee this tick, including while
        /// walking or waiting. A false result means there is no work location or no plan is
        /// available, so the caller may choose something else.
        /// </summary>
        private bool TryRunRestockRoutine(EmployeeState employee, NPC npc, bool force = false)
        {
            // Every restock step is resolved against the work location. Without it nothing is
            // moved, and false lets the caller pick another routine.
            GameLocation location = Game1.getLocationFromName(employee.WorkLocationName);
            if (location is null)
            {
                return false;
            }

            if (employee.Phase.Equals("walking_warehouse", System.StringComparison.OrdinalIgnoreCase))
            {
                // The employee stands on the warehouse tile facing the chest tile, and 2 is the
                // facing passed as the fallback to GetFacingTowardTile.
                int detourFacing = GetFacingTowardTile(employee.WarehouseTile, employee.WarehouseChestTile, 2);
                if (this.MoveEmployeeTo(employee, npc, location, employee.WarehouseTile, detourFacing, "walking_warehouse"))
                {
                    // A failed pickup abandons the whole plan and pushes the next plan check one
                    // full interval out, so the same pickup is not retried on the next call.
                    if (!TryPickupPlannedRestockItem(employee, location, out string pickupFailureReason))
                    {
                        this.lastRestockPlanDiagnostics[employee.Id] = "pickup-failed:" + pickupFailureReason + ";" + this.DescribeRestockPlan(employee, location);
                        this.LogEmployeeRestockDebug(employee, "pickup-failed", this.DescribeRestockPlan(employee, location) + ", reason=" + pickupFailureReason, LogLevel.Warn, 0);
                        this.CancelEmployeeRestockPlan(employee, "pickup-failed");
                        employee.Phase = "idle";
                        employee.StatusTextKey = "employee.dialogue.normal";
                        this.nextRestockPlanTicks[employee.Id] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;
                        return true;
                    }

                    this.lastRestockPlanDiagnostics[employee.Id] = "carrying-batch:" + this.DescribeRestockPlan(employee, location);
                    this.LogEmployeeRestockDebug(employee, "pickup-arrived", this.DescribeRestockPlan(employee, location), LogLevel.Info, 0);
                    // With the batch in hand, the next call takes the walking_shelf branch.
                    employee.Phase = "walking_shelf";
                    employee.StatusTextKey = "employee.dialogue.restocking";
                }
                return true;
            }

            if (employee.Phase.Equals("walking_shelf", System.StringComparison.OrdinalIgnoreCase))
            {
                // While the employee holds a carried snapshot and stands on the shelf tile, the
                // tick stored in nextRestockPlanTicks acts as a wait. The shelf step does not run
                // until the clock reaches that tick.
                if (employee.CarriedItemSnapshot != null
                    && IsAtTile(npc, employee.ShelfTile)
                    && this.nextRestockPlanTicks.TryGetValue(employee.Id, out int arrivalPauseUntilTick)
                    && this.services.WorldSimulationClock.Tick < arrivalPauseUntilTick)
                {
                    return true;
                }

                int shelfFacing = this.GetPlannedShelfFacing(employee, location);
                if (this.MoveEmployeeTo(employee, npc, location, employee.ShelfTile, shelfFacing, "walking_shelf"))
                {
                    // movedCount and completeFailureReason are used only in the diagnostics and
                    // log text.
                    bool completed = this.TryCompletePlannedRestock(employee, location, out int movedCount, out string completeFailureReason);
                    employee.Phase = completed ? "restocking" : "idle";
                    employee.StatusTextKey = completed ? "employee.dialogue.restocking" : "employee.dialogue.normal";
                    if (completed)
                    {
                        this.lastRestockPlanDiagnostics[employee.Id] = "stocked-batch:" + this.DescribeRestockPlan(employee, location);
                        this.LogEmployeeRestockDebug(employee, "shelf-stocked", this.DescribeRestockPlan(employee, location) + ", moved=" + movedCount, LogLevel.Info, 0);
                        employee.LastRestockDay = Game1.Date.TotalDays;
                        employee.LastRestockTime = Game1.timeOfDay;
                    }
                    else
                    {
                        this.lastRestockPlanDiagnostics[employee.Id] = "complete-failed:" + completeFailureReason + ";" + this.DescribeRestockPlan(employee, location);
                        this.LogEmployeeRestockDebug(employee, "complete-failed", this.DescribeRestockPlan(employee, location) + ", reason=" + completeFailureReason, LogLevel.Warn, 0);
                        // A failed completion holds off the next routine for 600 ticks; for
                        // example, at tick 1000 NextRoutineTick becomes 1600.
                        employee.NextRoutineTick = this.services.WorldSimulationClock.Tick + 600;
                    }
                    // A completed plan is cleared and a failed plan is cancelled with its reason,
                    // and both calls report whether the plan was actually removed.
                    bool clearedCompletedPlan = completed
                        ? this.ClearCompletedRestockPlan(employee)
                        : this.CancelEmployeeRestockPlan(employee, "complete-failed:" + completeFailureReason);
                    // When the clear or cancel reports false, the phase goes back to
                    // walking_shelf. This overrides the restocking or idle phase set above, so the
                    // next call returns to the shelf step.
                    if (!clearedCompletedPlan)
                    {
                        employee.Phase = "walking_shelf";
                        employee.StatusTextKey = "employee.dialogue.restocking";
                    }
                    // A completed batch uses the continuation delay before the next plan and a
                    // failed one uses the plan check interval. On a completed batch, this stored
                    // tick is also what the shelf wait above compares against.
                    this.nextRestockPlanTicks[employee.Id] = this.services.WorldSimulationClock.Tick + (completed ? EmployeeRestockContinuationDelayTicks : EmployeeRestockPlanCheckIntervalTicks);
                    if (completed)
                    {
                        // Completed batch work should not wait for the ordinary ambient schedule,
                        // so ask the employee schedule for the next routine immediately.
                        employee.NextRoutineTick = this.services.WorldSimulationClock.Tick + 1;
                    }
                }
                return true;
            }

            // The restocking phase lasts exactly one call. It drops to idle so the following call
            // reaches planning.
            if (employee.Phase.Equals("restocking", System.StringComparison.OrdinalIgnoreCase))
            {
                // Leave restocking before the next item transition.
                employee.Phase = "idle";
                return true;
            }

            // Unless forced, planning runs only once the stored tick is reached. Waiting still
            // returns true, so the caller treats the employee as busy.
            if (!force && this.nextRestockPlanTicks.TryGetValue(employee.Id, out int nextPlanTick)
                && this.services.WorldSimulationClock.Tick < nextPlanTick)
            {
                return true;
            }

            // The throttle moves forward before probing, so a probe that finds nothing waits a
            // full interval.
            this.nextRestockPlanTicks[employee.Id] = this.services.WorldSimulationClock.Tick + EmployeeRestockPlanCheckIntervalTicks;

            RestockPlanProbeResult planProbe = this.TryPrepareRestockPlan(employee, npc, location, out string reason);
            if (planProbe != RestockPlanProbeResult.Found)
            {
                // A probe that is deferred for budget or still in progress is retried after the
                // continuation delay instead of the full interval.
                if (planProbe == RestockPlanProbeResult.PendingBudget || planProbe == RestockPlanProbeResult.PendingProbe)
                {
                    this.nextRestockPlanTicks[employee.Id] = this.services.WorldSimulationClock.Tick + EmployeeRestockContinuationDelayTicks;
                }
                string decision = planProbe switch
                {
                    RestockPlanProbeResult.PendingBudget => "plan-probe-budget-deferred",
                    RestockPlanProbeResult.PendingProbe => "plan-probe-progress",
                    _ => "plan-unavailable"
                };
                string diagnostic = this.lastRestockPlanDiagnostics.TryGetValue(employee.Id, out string value) ? value : "none";
                this.LogEmployeeRestockDebug(
                    employee,
                    decision,
                    "reason=" + reason + ", loc=" + location.NameOrUniqueName + ", npcTile=" + npc.TilePoint + ", diagnostic=" + diagnostic,
                    LogLevel.Trace,
                    600);
                // Pending probes return true so the employee keeps waiting on this routine. An
                // unavailable plan returns false so the caller can fall back.
                return planProbe == RestockPlanProbeResult.PendingBudget || planProbe == RestockPlanProbeResult.PendingProbe;
            }

            employee.StatusTextKey = "employee.dialogue.restocking";
            this.LogEmployeeRestockDebug(employee, "plan-start", this.DescribeRestockPlan(employee, location), LogLevel.Info, 0);

            // Walk to warehouse first.
            this.restockerDoorwayDispersalCursors.Remove(employee.Id);
            employee.Phase = "walking_warehouse";
            employee.TargetTile = employee.WarehouseTile;
            this.services.RuntimeRoutes.InvalidateReservations();
            int facing = GetFacingTowardTile(employee.WarehouseTile, employee.WarehouseChestTile, 2);
            // The result of this first move is ignored. Arrival is detected by the
            // walking_warehouse branch on later calls.
            this.MoveEmployeeTo(employee, npc, location, employee.WarehouseTile, facing, "walking_warehouse");

            return true;
        }
    }
}
