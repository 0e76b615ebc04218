/*
 * Works out how active employees affect the store, settles each owner's daily wages, and keeps the
 * in-world NPC copies of employees in step with their saved state. Welfare checks by role turn on
 * warehouse routing, guide capacity, checkout tips, the manager revenue bonus and the salary
 * discount. Settlement and the standalone payroll both set PaidThroughDay, so a wage booked by one
 * is not booked again by the other on the same day. The runtimeEmployees dictionary maps employee
 * Id to its spawned NPC, and meal keys ending in ":" plus that Id are shared by the load reset,
 * the departure cleanup and the termination cleanup. EnsureRuntimeEmployees spawns or removes
 * those NPCs, and UpdateEmployeeWork picks one routine per employee per update.
 */
using CommercializationOfStardewValley.Models;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buffs;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Pathfinding;
using StardewValley.TerrainFeatures;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// True as soon as any one active restocker or pet_manager passes the level-2 welfare check;
    /// the result does not depend on where that employee works.
    /// </summary>
    public bool ShouldRoutePurchasedStockToWarehouse()
    {
        return GetActiveEmployees().Any(employee =>
            (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase) ||
             employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase)) &&
            HasEmployeeWelfareLevel(employee, 2));
    }

    public bool RebalanceEmployeesForOpenStores()
    {
        // Saves only when some work location actually moved, but always forces a runtime sync
        // afterwards so the spawned NPCs match the current assignments.
        bool changed = RebalanceEmployeeWorkLocations(true, true);
        if (changed)
            services.Save.Save();

        EnsureRuntimeEmployees(force: true);
        return changed;
    }

    public void ResetRuntimeStateAfterLoad()
    {
        // Before the world is ready there are no locations or runtime NPCs to reset, so the whole
        // reset is skipped.
        if (!Context.IsWorldReady)
            return;

        activeMealSessions.Clear();
        ClearAllEmployeeCommuteRuntimeState();
        int today = Game1.Date.TotalDays;
        foreach (EmployeeState employee in GetAllScopedEmployees())
        {
            if (employee.HasQuit)
                continue;

            ClearEmployeePath(employee);
            // A false return means the restock plan could not be closed out, so the employee is
            // sent back into the shelf walk to finish it.
            bool fallbackPending = !CancelEmployeeRestockPlan(employee, "load-reset");
            ReleaseRestAreaAssignment(employee);
            // Route and commute fields are wiped; -1 marks a tick or day as unset, so the next
            // sync plans a fresh route.
            employee.TargetTile = Point.Zero;
            employee.RouteLocationName = "";
            employee.RouteTile = Point.Zero;
            employee.RouteUpdatedTick = -1;
            employee.CommuteSourceLocationName = "";
            employee.CommuteSourceTile = Point.Zero;
            employee.CommuteStartDay = -1;

            // Restart any work shift interrupted by save/exit instead of leaving final cleanup phases visible.
            if (fallbackPending)
            {
                employee.Phase = "walking_shelf";
                employee.StatusTextKey = "employee.dialogue.restocking";
            }
            else if (today > employee.HiredDay && !IsContractExpired(employee, today) && Game1.timeOfDay < ShiftEndTime)
            {
                employee.Phase = "walking_store_door";
                employee.StatusTextKey = "employee.dialogue.commuting";
            }
            else
            {
                employee.Phase = "idle";
                employee.StatusTextKey = "employee.dialogue.normal";
            }
        }
        // Dropping every runtime NPC and restoring the source NPCs lets the next
        // EnsureRuntimeEmployees call spawn clean copies.
        runtimeEmployees.Clear();
        RestoreAllEmployeeSources();
        sourceNpcCache.Clear();
    }

    public int GetGuideCustomerCapacityBonus()
    {
        // Counts rather than tests, so each qualifying guide adds one; two level-1 guides give a
        // bonus of 2, from any location.
        return GetActiveEmployees().Count(employee =>
            employee.Role.Equals("guide", StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(employee, 1));
    }

    public int GetGuideCustomerCapacityBonus(string locationName)
    {
        // Same count, limited to guides assigned to the given location.
        return GetActiveEmployees().Count(employee =>
            employee.Role.Equals("guide", StringComparison.OrdinalIgnoreCase) &&
            employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(employee, 1));
    }

    public bool HasActiveRole(string role)
    {
        return GetActiveEmployees().Any(employee => employee.Role.Equals(role, StringComparison.OrdinalIgnoreCase));
    }

    public bool HasActiveRoleAtLocation(string role, string locationName)
    {
        // Checks only the assigned location and phase, not where the NPC actually stands;
        // HasActiveRolePresentAtLocation adds that check.
        return GetActiveEmployees().Any(employee =>
            employee.Role.Equals(role, StringComparison.OrdinalIgnoreCase) &&
            employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) &&
            employee.Phase is not "returning_home" and not "sleeping");
    }

    public bool HasActiveEmployeeAtLocation(string locationName)
    {
        return GetActiveEmployees().Any(employee => IsEmployeePresentAtLocation(employee, locationName));
    }

    public bool HasActiveRolePresentAtLocation(string role, string locationName)
    {
        return GetActiveEmployees().Any(employee =>
            employee.Role.Equals(role, StringComparison.OrdinalIgnoreCase) &&
            IsEmployeePresentAtLocation(employee, locationName));
    }

    /// <summary>
    /// Present means assigned here, not heading home or asleep, spawned as a runtime NPC, and that
    /// NPC is currently standing in this location; with no runtime NPC the answer is false.
    /// </summary>
    private bool IsEmployeePresentAtLocation(EmployeeState employee, string locationName)
    {
        if (employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) &&
            employee.Phase is not "returning_home" and not "sleeping" &&
            runtimeEmployees.TryGetValue(employee.Id, out NPC npc))
        {
            // Comparing to true turns a null current location into false.
            return npc.currentLocation?.NameOrUniqueName.Equals(locationName, StringComparison.OrdinalIgnoreCase) == true;
        }

        return false;
    }

    public bool AllowsLowScorePurchases()
    {
        return GetActiveEmployees().Any(employee =>
            employee.Role.Equals("guide", StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(employee, 2));
    }

    public bool ShouldRefreshCustomerDemandAfterPurchase()
    {
        return GetActiveEmployees().Any(employee =>
            employee.Role.Equals("guide", StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(employee, 1));
    }

    public int CalculateCheckoutTip(int subtotal)
    {
        // With no current location the empty name is passed, so only employees whose work location
        // is the empty string can add a tip.
        return CalculateCheckoutTip(subtotal, Game1.currentLocation?.NameOrUniqueName ?? "");
    }

    public int CalculateCheckoutTip(int subtotal, string locationName)
    {
        // A zero or negative subtotal never earns a tip.
        if (subtotal <= 0)
            return 0;

        // Employees are read from the branch owner's scope, not the viewer's, so in multiplayer
        // the tip follows whoever owns the store.
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        int bestTipLevel = services.ProgressScopes.GetForPlayerId(ownerPlayerId).Employees
            .Where(employee => IsActiveEmployeeOnDay(employee, Game1.Date.TotalDays))
            .Where(employee => employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .Where(employee => employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase) || employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            .Select(employee => GetEmployeeWelfareLevel(employee))
            .DefaultIfEmpty(0)
            .Max();

        // The best welfare level among them picks the band. For a subtotal of 1000, level 2 gives
        // a random 15% to 20%, about 150 to 200, and level 1 gives 5% to 10%, about 50 to 100.
        if (bestTipLevel >= 2)
            return (int)MathF.Round(subtotal * (float)(0.15d + random.NextDouble() * 0.05d));
        if (bestTipLevel >= 1)
            return (int)MathF.Round(subtotal * (float)(0.05d + random.NextDouble() * 0.05d));
        return 0;
    }

    public int ApplyDailySettlement(int grossRevenue, int settlementDay, long ownerPlayerId)
    {
        int adjustedRevenue = grossRevenue;
        int bonus = 0;
        int day = settlementDay;
        // The bonus needs only one active level-2 manager working at one of this owner's branches,
        // and it is applied once, not once per manager.
        if (GetActiveEmployees(day).Any(employee =>
            services.Economy.ResolveBranchOwnerPlayerId(employee.WorkLocationName) == ownerPlayerId &&
            employee.Role.Equals("manager", StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(employee, 2)))
        {
            // 15% of gross: 2000 gives 300 and an adjusted 2300. Math.Max keeps a negative gross
            // from producing a negative bonus.
            bonus = Math.Max(0, (int)MathF.Round(grossRevenue * 0.15f));
            adjustedRevenue += bonus;
        }

        if (bonus > 0)
        {
            services.Economy.AddLedger(
                "ledger.type.employee_bonus",
                bonus,
                "ledger.detail.employee_bonus",
                "",
                day,
                ownerPlayerId);
        }

        ProgressionState ownerState = services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        // Loops over a snapshot copy, so the list can change during the loop without breaking
        // enumeration.
        foreach (EmployeeState employee in ownerState.Employees.ToArray())
        {
            // LastWorkDay == day makes a repeated settlement on the same day skip employees
            // already settled.
            if (services.Economy.ResolveBranchOwnerPlayerId(employee.WorkLocationName) != ownerPlayerId ||
                !IsActiveEmployeeOnDay(employee, day) ||
                employee.LastWorkDay == day)
                continue;

            bool isPet = employee.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase);
            bool caughtUp = true;
            if (isPet)
            {
                // If the wage was already handled today, for example by ApplyDailyPayroll, a pet
                // counts as caught up unless that attempt left it flagged unpaid. Otherwise
                // payment is tried now.
                caughtUp = employee.PaidThroughDay == day
                    ? !employee.StatusTextKey.Equals("employee.dialogue.pet_no_pay", StringComparison.OrdinalIgnoreCase)
                    : TryPayPetSalary(employee);
                if (caughtUp && employee.StatusTextKey.Equals("employee.dialogue.pet_no_pay", StringComparison.OrdinalIgnoreCase))
                    employee.StatusTextKey = "employee.dialogue.normal";
            }

            // An unpaid pet is marked paid through today so it is not retried this day, and it
            // gets no work-day credit or quit and contract handling.
            if (!caughtUp)
            {
                employee.StatusTextKey = "employee.dialogue.pet_no_pay";
                employee.PaidThroughDay = day;
                continue;
            }

            // Non-pet wages come out of the settled revenue unless payroll already booked today;
            // pets are paid only through TryPayPetSalary. A 500 salary turns 2300 into 1800.
            if (employee.PaidThroughDay != day && !isPet)
            {
                int salary = Math.Max(0, employee.DailySalary);
                adjustedRevenue -= salary;
                services.Economy.AddLedger(
                    "ledger.type.employee_salary",
                    -salary,
                    "ledger.detail.employee_salary",
                    employee.DisplayName,
                    day,
                    ownerPlayerId);
            }

            // The daily wage is deducted with the store settlement at closing. Reaching the same
            // in-game day later must not deduct it a second time.
            employee.PaidThroughDay = day;

            // WorkedDays rises once per settled day; the LastWorkDay guard stops it from counting
            // twice.
            employee.LastWorkDay = day;
            employee.WorkedDays++;
            if (IsSeverelyUnderpaid(employee, day))
                employee.WillQuitAfterToday = true;
            if (employee.WillQuitAfterToday)
            {
                MarkEmployeeQuit(employee, "low_pay");
            }
            else if (IsContractExpired(employee, day + 1))
            {
                employee.Phase = "idle";
                employee.StatusTextKey = "employee.dialogue.normal";
                employee.TargetTile = Point.Zero;
                employee.CommuteStartDay = -1;
            }
        }

        // Quitters are taken out of the world first, because the cleanup still needs their Id and
        // NpcName; only then are they dropped from the list.
        EmployeeState[] departingEmployees = ownerState.Employees
            .Where(employee => employee.HasQuit)
            .ToArray();
        foreach (EmployeeState departingEmployee in departingEmployees)
        {
            if (runtimeEmployees.Remove(departingEmployee.Id, out NPC runtimeNpc))
                RemoveRuntimeEmployeeFromAllLocations(runtimeNpc);
            RestoreEmployeeSource(departingEmployee.NpcName);
            ClearEmployeePath(departingEmployee);
            ClearEmployeeCommuteRoutePlan(departingEmployee);
            ReleaseRestAreaAssignment(departingEmployee);
            // Meal assignment keys end with ":" plus the employee Id, so the suffix match finds
            // every meal slot held by this employee.
            foreach (string key in mealAssignments.Keys
                .Where(key => key.EndsWith(":" + departingEmployee.Id, StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                mealAssignments.Remove(key);
                activeMealSessions.Remove(key);
            }
        }
        ownerState.Employees.RemoveAll(employee => employee.HasQuit);

        return adjustedRevenue;
    }

    public void ApplyPendingTerminations()
    {
        // Runs across every progression scope, not just the viewer's.
        int today = Game1.Date.TotalDays;
        bool changed = false;
        foreach (ProgressionState progressState in GetEmployeeProgressions())
        {
            foreach (EmployeeState employee in progressState.Employees.ToArray())
            {
                // A negative TerminationEffectiveDay means no termination is scheduled; a future
                // day waits until that day arrives.
                if (employee.TerminationEffectiveDay < 0 || employee.TerminationEffectiveDay > today)
                    continue;
                // If carried stock cannot be returned yet, the employee stays on the list and the
                // termination is tried again on a later call.
                if (!CancelEmployeeRestockPlan(employee, "contract-terminated"))
                {
                    services.Monitor.Log(
                        $"COS deferred final employee termination until carried stock can be returned: id={employee.Id}, name={employee.DisplayName}.",
                        LogLevel.Warn);
                    continue;
                }
                CleanupEmployeeRuntimeState(employee);
                progressState.Employees.Remove(employee);
                changed = true;
            }
        }

        // Saves once after the whole pass, and only if someone was removed.
        if (changed)
            services.Save.Save();
    }

    /// <summary>
    /// Same teardown as for quitting employees at settlement, plus the per-employee route and probe
    /// caches keyed by Id.
    /// </summary>
    private void CleanupEmployeeRuntimeState(EmployeeState employee)
    {
        if (runtimeEmployees.Remove(employee.Id, out NPC runtimeNpc))
            RemoveRuntimeEmployeeFromAllLocations(runtimeNpc);
        RestoreEmployeeSource(employee.NpcName);
        ClearEmployeePath(employee);
        ClearEmployeeCommuteRoutePlan(employee);
        ReleaseRestAreaAssignment(employee);
        preparedRandomWalkRoutes.Remove(employee.Id);
        restockPlanProbeCursors.Remove(employee.Id);
        restockerDoorwayDispersalCursors.Remove(employee.Id);
        foreach (string key in mealAssignments.Keys
            .Where(key => key.EndsWith(":" + employee.Id, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            mealAssignments.Remove(key);
            activeMealSessions.Remove(key);
        }
    }

    /// <summary>
    /// Books wages without any store revenue to deduct from; setting PaidThroughDay keeps the later
    /// settlement from charging the same day again.
    /// </summary>
    public void ApplyDailyPayroll()
    {
        int day = Game1.Date.TotalDays;
        foreach (EmployeeState employee in GetAllScopedEmployees())
        {
            if (!IsActiveEmployeeOnDay(employee, day))
                continue;
            // Already paid today, whether by settlement or by an earlier call, so nothing is
            // booked twice.
            if (employee.PaidThroughDay == day)
                continue;

            long ownerPlayerId = services.Economy.ResolveBranchOwnerPlayerId(employee.WorkLocationName);
            if (employee.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
            {
                // A pet that can't be paid is flagged but still marked paid through today, so it
                // is not retried this day.
                if (!TryPayPetSalary(employee))
                    employee.StatusTextKey = "employee.dialogue.pet_no_pay";
                else if (employee.StatusTextKey.Equals("employee.dialogue.pet_no_pay", StringComparison.OrdinalIgnoreCase))
                    employee.StatusTextKey = "employee.dialogue.normal";
            }
            else
            {
                int salary = Math.Max(0, employee.DailySalary);
                services.Economy.AddLedger(
                    "ledger.type.employee_salary",
                    -salary,
                    "ledger.detail.employee_salary",
                    employee.DisplayName,
                    day,
                    ownerPlayerId);
            }
            employee.PaidThroughDay = day;
        }
    }

    public int GetEffectiveExpectedSalary(EmployeeState employee)
    {
        // A base of zero or less always comes back as 0.
        int baseSalary = GetBaseExpectedSalary(employee);
        if (baseSalary <= 0)
            return 0;

        // Any active level-1 manager anywhere triggers the discount: a base of 250 becomes 200.
        bool welfareApplied = GetActiveEmployees().Any(candidate =>
            candidate.Role.Equals("manager", StringComparison.OrdinalIgnoreCase) &&
            HasEmployeeWelfareLevel(candidate, 1));
        if (!welfareApplied)
            return baseSalary;
        return Math.Max(0, (int)MathF.Round(baseSalary * 0.80f));
    }

    public string GetRoleName(string role)
    {
        // The role id is used as-is as the suffix of the translation key.
        return I18n.Get("employee.role." + role);
    }

    private static bool IsValidRole(string role)
    {
        return role is "manager" or "restocker" or "cashier" or "guide" or "delivery" or "pet_manager";
    }

    /// <summary>
    /// Returns the first match in list order, so an Id prefix that fits several employees picks the
    /// earliest.
    /// </summary>
    private EmployeeState? FindEmployee(string selector)
    {
        return SelectEmployees(selector).FirstOrDefault();
    }

    /// <summary>
    /// "all" selects every employee who has not quit in the viewer's scope. Otherwise Id is matched
    /// by prefix and the other three fields must match exactly, all without regard to case.
    /// </summary>
    private IEnumerable<EmployeeState> SelectEmployees(string selector)
    {
        if (selector.Equals("all", StringComparison.OrdinalIgnoreCase))
            return services.ProgressScopes.GetForViewer().Employees.Where(employee => !employee.HasQuit);

        return services.ProgressScopes.GetForViewer().Employees.Where(employee =>
            !employee.HasQuit &&
            (employee.Id.StartsWith(selector, StringComparison.OrdinalIgnoreCase) ||
             employee.CandidateId.Equals(selector, StringComparison.OrdinalIgnoreCase) ||
             employee.DisplayName.Equals(selector, StringComparison.OrdinalIgnoreCase) ||
             employee.NpcName.Equals(selector, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Syncs are throttled to once per RuntimeEmployeeSyncIntervalTicks; force or warp runs the
    /// sync at once.
    /// </summary>
    private void EnsureRuntimeEmployees(bool force = false, bool warp = false)
    {
        if (Game1.currentLocation == null)
            return;
        // warp: the employees are to be put in place now, so the sync is not put off either.
        if (!force && !warp && services.WorldSimulationClock.Tick < nextRuntimeEmployeeSyncTick)
            return;

        // The next sync is scheduled before the loop runs, so a forced sync also pushes back the
        // next regular one.
        nextRuntimeEmployeeSyncTick = services.WorldSimulationClock.Tick + RuntimeEmployeeSyncIntervalTicks;
        List<(EmployeeState Employee, NPC Npc, GameLocation Location)> prepared = [];
        List<NPC> newlyCreated = [];
        foreach (EmployeeState employee in GetRuntimeActiveEmployees())
        {
            GameLocation? location = ResolveEmployeeStoreLocation(employee);
            // An employee with no resolvable store loses its runtime NPC entirely.
            if (location == null)
            {
                if (runtimeEmployees.Remove(employee.Id, out NPC? missingLocationNpc))
                    RemoveRuntimeEmployeeFromAllLocations(missingLocationNpc);
                continue;
            }

            // An expired contract skips the employee without removing an NPC that is already
            // spawned.
            if (IsContractExpired(employee, Game1.Date.TotalDays))
                continue;

            bool storeOpen = services.Store.IsStoreOpenInLocation(location.NameOrUniqueName);
            // A commute that began today keeps the employee in the world after the store closes,
            // so a walk or shift already under way can finish.
            bool startedCommute = employee.CommuteStartDay == Game1.Date.TotalDays &&
                (employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase) ||
                 employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase) ||
                 employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase) ||
                 IsIndoorEmployeePhase(employee.Phase));
            // Store closed and no commute under way: the copy is removed and the source NPC is
            // given back to the world.
            if (!storeOpen && !startedCommute)
            {
                if (runtimeEmployees.Remove(employee.Id, out NPC? inactiveNpc))
                    RemoveRuntimeEmployeeFromAllLocations(inactiveNpc);
                RestoreEmployeeSource(employee.NpcName);
                continue;
            }

            // After shift end, an employee who already ended today's shift and has no NPC is not
            // spawned again.
            if (Game1.timeOfDay >= ShiftEndTime &&
                employee.LastShiftEndDay == Game1.Date.TotalDays &&
                !runtimeEmployees.ContainsKey(employee.Id))
            {
                continue;
            }

            EnsureEmployeeRouteDefaults(employee, location);
            // A commute begins only while the store is open, and not for an employee already in an
            // indoor phase, which would otherwise be pulled back to the door.
            if (storeOpen &&
                (Game1.timeOfDay < ShiftEndTime || employee.CommuteStartDay == Game1.Date.TotalDays) &&
                !IsIndoorEmployeePhase(employee.Phase))
            {
                BeginEmployeeCommute(employee, location, fromSleep: false);
            }
            var source = ResolveSourceNpc(employee);
            // An existing runtime NPC is reused; only new ones go into the batch that is cleared
            // of stale copies.
            if (!runtimeEmployees.TryGetValue(employee.Id, out NPC? runtimeNpc))
            {
                runtimeNpc = CreateRuntimeEmployee(employee, source);
                runtimeEmployees[employee.Id] = runtimeNpc;
                newlyCreated.Add(runtimeNpc);
            }

            // Hiding the source and reconfiguring on every sync keeps a reused NPC matched to the
            // current employee state.
            HideEmployeeSource(employee, source);
            ConfigureRuntimeEmployee(runtimeNpc, employee, source);
            prepared.Add((employee, runtimeNpc, location));
        }

        // Remove stale copies in one pass before spawning the batch. Calling the
        // per-NPC removal path while adding a batch would repeatedly remove
        // earlier copies already placed in memory.
        services.RuntimeRoutes.RemoveFromAllLocationsBatch(newlyCreated);
        // Registration waits until the batch removal is done, so the placements made here are not
        // removed again.
        foreach ((EmployeeState employee, NPC npc, GameLocation location) in prepared)
            EnsureEmployeeRegisteredForPhase(employee, npc, location);
    }

    private NPC CreateRuntimeEmployee(EmployeeState employee, NPC? source)
    {
        // With no source NPC, the Alex sprite and portrait are used.
        string sourceName = source?.Name ?? "Alex";
        Texture2D portrait = source?.Portrait ?? Game1.content.Load<Texture2D>(@"Portraits\Alex");
        NPC npc = new(
            new AnimatedSprite($@"Characters\{sourceName}", 0, EmployeeHatFrameSize, EmployeeOffscreenRouteTicksPerNode),
            Vector2.Zero,
            "",
            2,
            GetRuntimeName(employee),
            false,
            portrait
        );
        ConfigureRuntimeEmployee(npc, employee, source);
        return npc;
    }

    private void ConfigureRuntimeEmployee(NPC npc, EmployeeState employee, NPC? source)
    {
        // Runs on every sync as well as at creation, so name, speed and portrait changes in the
        // employee state reach a reused NPC.
        npc.Name = GetRuntimeName(employee);
        npc.displayName = GetDisplayNameForUi(employee.Kind, employee.NpcName, employee.DisplayName);
        npc.speed = 2;
        npc.SimpleNonVillagerNPC = true;
        npc.AllowDynamicAppearance = false;
        npc.Portrait = source?.Portrait ?? Game1.content.Load<Texture2D>(@"Portraits\Alex");
        npc.portraitOverridden = true;
        npc.EventActor = true;
        services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
    }

    private bool IsIndoorEmployeePhase(string phase)
    {
        // Sleeping and idle count as indoor. walking_store_door and returning_home do not, so
        // those employees can still be sent on a commute.
        return phase.Equals("idle", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("walking_warehouse", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("walking_shelf", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("cashiering", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("restocking", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("eating", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("sleeping", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("chatting", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("wandering", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("helping_customer", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("commenting", StringComparison.OrdinalIgnoreCase) ||
               phase.Equals("slacking", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateEmployeeWork(EmployeeState employee, NPC npc)
    {
        // Debug stress employees use a shorter chain with no return-home, shift-end, slacking,
        // forced-routine or underpay steps.
        if (IsDebugStressEmployee(employee))
        {
            if (TryRunLunchBreakRoutine(employee, npc))
            {
                LogRestockWorkGate(employee, npc, "debug-stress-lunch-break");
                return;
            }

            if (UpdateEmployeeEntryRoute(employee, npc))
            {
                employee.StatusTextKey = "employee.dialogue.commuting";
                return;
            }

            if (TryReturnToWorkAfterBreak(employee, npc))
                return;

            if (IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                employee.StatusTextKey = "employee.dialogue.commuting";
                return;
            }

            if (TryRunCashierWorkRoutine(employee, npc))
                return;

            if (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase) &&
                TryRunRestockRoutine(employee, npc, false))
            {
                return;
            }

            NormalizeNonCashierIndoorState(employee, npc);
            TryRunDefaultWanderWorkRoutine(employee, npc);
            return;
        }

        // Checks run in priority order and the first routine that takes the update ends it, so
        // reordering them changes which behaviour wins.
        if (UpdateEmployeeReturnHomeRoute(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "return-home-route");
            return;
        }

        if (TryRunShiftEndRoutine(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "shift-end");
            return;
        }

        if (TryRunLunchBreakRoutine(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "lunch-break");
            return;
        }

        if (UpdateEmployeeEntryRoute(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "entry-route");
            return;
        }

        if (TryReturnToWorkAfterBreak(employee, npc))
            return;

        if (IsEmployeeFollowingActiveIndoorRoute(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "active-indoor-route");
            return;
        }

        if (employee.IsSlacking)
        {
            // IdleUntilTick of zero never ends slacking here; once the tick is reached, the
            // employee falls through to the normal routines in the same update.
            if (employee.IdleUntilTick > 0 && services.WorldSimulationClock.Tick >= employee.IdleUntilTick)
            {
                employee.IsSlacking = false;
                employee.IdleUntilTick = 0;
                employee.Phase = "idle";
                employee.StatusTextKey = "employee.dialogue.normal";
                LogRestockWorkGate(employee, npc, "slacking-ended");
            }
            else
            {
                employee.Phase = "slacking";
                employee.StatusTextKey = "employee.dialogue.slacking";
                npc.Halt();
                // The sleep emote repeats every 180 ticks while slacking.
                if (services.WorldSimulationClock.Tick % 180 == 0)
                    npc.doEmote(SleepEmoteId, true);
                LogRestockWorkGate(employee, npc, "slacking");
                return;
            }
        }

        if (TryRunForcedRoutine(employee, npc))
        {
            LogRestockWorkGate(employee, npc, "forced-routine");
            return;
        }

        // An underpaid employee slacks for 900 ticks, and the next slack can start 2400 to 4199
        // ticks later.
        if (IsUnderpaid(employee) && services.WorldSimulationClock.Tick >= employee.NextIdleTick)
        {
            employee.IsSlacking = true;
            employee.IdleUntilTick = services.WorldSimulationClock.Tick + 900;
            employee.NextIdleTick = services.WorldSimulationClock.Tick + random.Next(2400, 4200);
            npc.doEmote(SleepEmoteId, true);
            LogRestockWorkGate(employee, npc, "underpaid-slacking-start");
            return;
        }

        if (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase) &&
            TryRunRestockRoutine(employee, npc, false))
        {
            return;
        }

        // Every role besides cashier and pet_manager ends up wandering, including a restocker
        // whose restock routine did not take the update.
        if (!employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase) &&
            !employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
        {
            NormalizeNonCashierIndoorState(employee, npc);
            TryRunDefaultWanderWorkRoutine(employee, npc);
            return;
        }

        // Cashiers and pet managers end on the cashier routine.
        TryRunCashierWorkRoutine(employee, npc);
    }
}
