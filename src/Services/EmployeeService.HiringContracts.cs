/*
 * Manages employee contracts. A villager or the player's pet becomes a hire candidate when the
 * player uses the held contract item on them. SignOrRenewEmployee turns an offered candidate into
 * an employee record, or renews an existing one, applying the role and salary-floor rules. The
 * daily and after-load entry points start commutes for active staff. Debug setters edit records
 * directly. Every method reads and writes the ProgressionState returned by
 * services.ProgressScopes.GetForViewer(), and most mutating paths finish with
 * services.Save.Save().
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.TerrainFeatures;
using xTile.Dimensions;
using xTile.Layers;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Returning true means the interaction was handled, either as a refusal or as an offer.
    /// Returning false lets the caller treat the click normally. Pets go to the pet flow, while
    /// monsters and ineligible NPCs are turned away with false.
    /// </summary>
    public bool TryOfferContract(NPC npc, Farmer who, GameLocation location)
    {
        // A null CurrentItem makes the comparison null, which is not equal to the contract id, so
        // an empty hand returns false.
        if (!Context.IsWorldReady || who.CurrentItem?.QualifiedItemId != "(O)bratelio.COS.EmployeeContract")
        {
            return false;
        }

        if (npc is Pet pet)
        {
            return TryOfferPetContract(pet, who);
        }

        if (npc is Monster || !IsEligibleEmployeeNpc(npc))
        {
            return false;
        }

        string candidateId = GetNpcCandidateId(npc.Name);
        // The lookup is case-insensitive. Only a former employee who left for the "low_pay" reason
        // refuses. That refusal still returns true and leaves the contract item in the player's
        // hand.
        EmployeeFormerState? formerState = services.ProgressScopes.GetForViewer().FormerEmployees
            .FirstOrDefault(state => state.CandidateId.Equals(candidateId, StringComparison.OrdinalIgnoreCase));
        if (formerState?.Reason.Equals("low_pay", StringComparison.OrdinalIgnoreCase) == true)
        {
            Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get("employee.contract.low_pay_refusal", new { npcName = npc.displayName })));
            return true;
        }

        // EnsureCandidate reuses or creates the candidate record. Setting the offer flag is what
        // later makes the candidate appear in GetHireableCandidates.
        EmployeeCandidateState candidate = EnsureCandidate(candidateId, "Npc", npc.Name, npc.displayName);
        candidate.ContractOffered = true;
        candidate.OfferedDay = Game1.Date.TotalDays;
        // This is called before the held item is consumed and before the final Save, so both
        // happen only after it returns.
        services.Save.RequireVanillaSaveBeforeOrdinaryPersist("employee contract offer consumes player inventory item");
        ConsumeHeldContract(who);

        Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get("employee.contract.consider", new { npcName = npc.displayName })));
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// The candidate id and display name come from the player's pet display name rather than
    /// pet.Name. pet.Name is stored only as the candidate's NpcName, and the pet itself speaks the
    /// dialogue.
    /// </summary>
    public bool TryOfferPetContract(Pet pet, Farmer who)
    {
        if (!Context.IsWorldReady || who.CurrentItem?.QualifiedItemId != "(O)bratelio.COS.EmployeeContract")
        {
            return false;
        }

        string petName = Game1.player.getPetDisplayName();
        string candidateId = GetPetCandidateId(petName);
        EmployeeCandidateState candidate = EnsureCandidate(candidateId, "Pet", pet.Name, petName);
        candidate.ContractOffered = true;
        candidate.OfferedDay = Game1.Date.TotalDays;
        services.Save.RequireVanillaSaveBeforeOrdinaryPersist("employee contract offer consumes player inventory item");
        ConsumeHeldContract(who);
        Game1.DrawDialogue(new Dialogue(pet, null, I18n.Get("employee.contract.pet_consider", new { petName })));
        services.Save.Save();
        return true;
    }

    public void GiveContractItem()
    {
        Item item = ItemRegistry.Create("(O)bratelio.COS.EmployeeContract", 1, 0);
        // If the inventory is full, the game offers the item through a menu instead of adding it
        // silently.
        Game1.player.addItemByMenuIfNecessary(item);
    }

    /// <summary>
    /// This debug path skips the item and the offer dialogue and signs the NPC directly as a
    /// seven-day restocker. An unexpired existing record counts as success with
    /// "already-registered". An expired record falls through and is renewed.
    /// </summary>
    public bool RegisterNpcAsEmployeeForDebug(string npcSelector, out EmployeeState? employee, out string reason)
    {
        employee = null;
        if (!Context.IsWorldReady)
        {
            reason = "world-not-ready";
            return false;
        }

        if (!TryFindEmployeeNpcForDebug(npcSelector, out NPC? npc, out reason) || npc is null)
        {
            return false;
        }

        string candidateId = GetNpcCandidateId(npc.Name);
        EmployeeState? existingEmployee = FindEmployeeByCandidateId(candidateId);
        if (existingEmployee is not null && !IsContractExpired(existingEmployee, Game1.Date.TotalDays))
        {
            employee = existingEmployee;
            reason = "already-registered";
            return true;
        }

        // Eligibility is checked only after the existing-record check. An already registered NPC
        // therefore reports success even if it is no longer eligible.
        if (!IsEligibleEmployeeNpc(npc))
        {
            reason = "npc-not-eligible";
            return false;
        }

        EmployeeCandidateState candidate = EnsureCandidate(candidateId, "Npc", npc.Name, npc.displayName);
        candidate.ContractOffered = true;
        candidate.OfferedDay = Game1.Date.TotalDays;
        // The salary is the larger of the restocker floor and the candidate's expected salary, so
        // the signature check cannot refuse on pay.
        int salary = Math.Max(GetMinimumSalaryForRole(candidate.Kind, "restocker"), GetDefaultSalary(candidate, "restocker"));
        bool hired = SignOrRenewEmployee(candidate.Id, "restocker", salary, 7, out string signMessageKey);
        // The record is read again after signing so the caller receives the new or renewed record.
        // On failure, the sign message key becomes the reason.
        employee = FindEmployeeByCandidateId(candidate.Id);
        reason = hired ? "registered" : signMessageKey;
        return hired;
    }

    public IReadOnlyList<EmployeeCandidateState> GetHireableCandidates()
    {
        // Only candidates with a pending offer are hireable. Signing clears the flag, so a signed
        // candidate drops out of this list.
        return services.ProgressScopes.GetForViewer().EmployeeCandidates
            .Where(candidate => candidate.ContractOffered)
            .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<EmployeeState> GetEmployeesForMenu()
    {
        int today = Game1.Date.TotalDays;
        // An employee is listed when they have not quit and their termination is unset (negative)
        // or still in the future. For example, a TerminationEffectiveDay equal to today hides
        // them, while today+1 still shows them. Records that ShouldRemoveRecord marks for removal
        // are also hidden.
        return services.ProgressScopes.GetForViewer().Employees
            .Where(employee => !employee.HasQuit && (employee.TerminationEffectiveDay < 0 || employee.TerminationEffectiveDay > today)
                && !EmployeeContractAlgorithms.ShouldRemoveRecord(employee.HiredDay, employee.ContractDays, today))
            .OrderBy(employee => employee.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Names are resolved from live game data first. Pets use the player's current pet name. NPCs
    /// use the villager's current displayName. Otherwise the stored fallback is used, or npcName
    /// when the fallback is blank.
    /// </summary>
    public string GetDisplayNameForUi(string kind, string npcName, string fallback)
    {
        if (kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            string petName = Game1.player?.getPetDisplayName() ?? "";
            if (!string.IsNullOrWhiteSpace(petName))
            {
                return petName;
            }
        }
        else if (!string.IsNullOrWhiteSpace(npcName))
        {
            // Event actors are excluded, so a temporary event copy of a villager does not supply
            // the name.
            NPC? npc = Game1.getCharacterFromName(npcName, mustBeVillager: true, includeEventActors: false);
            if (!string.IsNullOrWhiteSpace(npc?.displayName))
            {
                return npc.displayName;
            }
        }

        return string.IsNullOrWhiteSpace(fallback) ? npcName : fallback;
    }

    public EmployeeState? FindEmployeeByCandidateId(string candidateId)
    {
        // Quit records are skipped. The first remaining case-insensitive match wins.
        return services.ProgressScopes.GetForViewer().Employees
            .FirstOrDefault(employee => !employee.HasQuit && employee.CandidateId.Equals(candidateId, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsEmployeeContractVisibleForUi(EmployeeState employee)
    {
        // This uses the same visibility rule as GetEmployeesForMenu, applied to a single record.
        return !employee.HasQuit && (employee.TerminationEffectiveDay < 0 || employee.TerminationEffectiveDay > Game1.Date.TotalDays)
            && !EmployeeContractAlgorithms.ShouldRemoveRecord(employee.HiredDay, employee.ContractDays, Game1.Date.TotalDays);
    }

    public IReadOnlyList<EmployeeStoreChoice> GetContractStoreChoices()
    {
        // Stores already opened come first in opening order. A negative ordinal marks an unopened
        // store and sorts as int.MaxValue, so those go last. Ties are broken by culture-aware
        // display name, then by location name.
        return GetEmployeeStoreCandidates(preferOpenStores: false)
            .Select(locationName => new EmployeeStoreChoice(
                locationName,
                GetEmployeeStoreDisplayName(locationName),
                services.Store.GetOpenedStoreOrdinal(locationName)))
            .OrderBy(choice => choice.OpenedOrdinal < 0 ? int.MaxValue : choice.OpenedOrdinal)
            .ThenBy(choice => choice.DisplayName, StringComparer.CurrentCulture)
            .ThenBy(choice => choice.LocationName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public bool HireCandidate(string candidateId, string role, int salary, int days)
    {
        // The message key is discarded and no store choice is passed.
        return SignOrRenewEmployee(candidateId, role, salary, days, out _);
    }

    public bool SignOrRenewEmployee(string candidateId, string role, int salary, int days, out string messageKey)
    {
        // An empty work location name is passed on to NormalizeContractStoreChoice.
        return SignOrRenewEmployee(candidateId, role, salary, days, "", out messageKey);
    }

    /// <summary>
    /// Either an existing unquit employee is renewed or an offered candidate is hired. Every
    /// validation runs before any field is modified, so a refusal leaves state unchanged.
    /// </summary>
    public bool SignOrRenewEmployee(string candidateId, string role, int salary, int days, string? workLocationName, out string messageKey)
    {
        ProgressionState state = services.ProgressScopes.GetForViewer();
        EmployeeCandidateState? candidate = state.EmployeeCandidates.FirstOrDefault(state => state.Id.Equals(candidateId, StringComparison.OrdinalIgnoreCase));
        EmployeeState? existingEmployee = FindEmployeeByCandidateId(candidateId);
        if (candidate is null && existingEmployee is null)
        {
            messageKey = "employee.ui.sign.failed";
            return false;
        }

        // The kind comes from the candidate first, then from the existing employee. When both are
        // missing, the kind is "" and the record is treated as non-pet.
        bool isPet = (candidate?.Kind ?? existingEmployee?.Kind ?? "").Equals("Pet", StringComparison.OrdinalIgnoreCase);
        // Pets always get the pet_manager role, whatever role was requested, so the role checks
        // below apply only to non-pets.
        string assignedRole = isPet ? "pet_manager" : role;
        if (!isPet && !IsValidRole(assignedRole))
        {
            messageKey = "employee.ui.sign.role_locked";
            return false;
        }

        // Delivery passes IsValidRole but is still refused with its own message key.
        if (!isPet && assignedRole.Equals("delivery", StringComparison.OrdinalIgnoreCase))
        {
            messageKey = "employee.ui.sign.delivery_pending";
            return false;
        }

        int minimumSalary = GetMinimumSalaryForRole(candidate?.Kind ?? existingEmployee?.Kind, assignedRole);
        if (!isPet && salary < minimumSalary)
        {
            messageKey = "employee.ui.sign.refuse_floor";
            return false;
        }

        // Pets are paid 0. Non-pets have already passed the floor check, and Math.Max keeps the
        // salary at or above the floor.
        salary = isPet ? 0 : Math.Max(minimumSalary, salary);
        // Pet contracts are one day long. Other contracts last at least one day, so a request for
        // 0 or negative days becomes 1.
        int safeDays = isPet ? 1 : Math.Max(1, days);
        string safeWorkLocationName = NormalizeContractStoreChoice(workLocationName);

        if (existingEmployee is not null)
        {
            int today = Game1.Date.TotalDays;
            bool expired = IsContractExpired(existingEmployee, today);
            bool graceRenewal = EmployeeContractAlgorithms.IsRenewalGraceDay(existingEmployee.HiredDay, existingEmployee.ContractDays, today);
            // A contract that is expired and past its renewal grace day needs a fresh offer, like
            // a new hire. Within the grace day, renewal works without one.
            if (expired && !graceRenewal)
            {
                if (candidate?.ContractOffered != true)
                {
                    messageKey = "employee.ui.sign.failed";
                    return false;
                }
            }

            // Changing the role first cancels any restock plan. If cancellation fails, the whole
            // sign-up aborts before the record is touched.
            if (!existingEmployee.Role.Equals(assignedRole, StringComparison.OrdinalIgnoreCase)
                && !CancelEmployeeRestockPlan(existingEmployee, "contract-role-change"))
            {
                messageKey = "employee.ui.sign.failed";
                return false;
            }
            restockerDoorwayDispersalCursors.Remove(existingEmployee.Id);
            existingEmployee.Role = assignedRole;
            existingEmployee.DailySalary = salary;
            // Pets expect 0. Others keep a positive stored expectation; otherwise it is taken from
            // the candidate, or set to the minimum when no candidate exists. The result is floored
            // at MinimumExpectedEmployeeSalary.
            existingEmployee.ExpectedSalary = isPet
                ? 0
                : Math.Max(MinimumExpectedEmployeeSalary, existingEmployee.ExpectedSalary > 0
                    ? existingEmployee.ExpectedSalary
                    : candidate is null ? MinimumExpectedEmployeeSalary : GetCandidateExpectedSalary(candidate));
            // An expired contract restarts today with the new length. This includes grace-day
            // renewals, because expired is still true. An unexpired contract is extended by adding
            // the new days to the remaining days and converting the sum back into a total measured
            // from the original HiredDay.
            if (expired)
            {
                existingEmployee.HiredDay = Game1.Date.TotalDays;
                existingEmployee.ContractDays = safeDays;
            }
            else
            {
                existingEmployee.ContractDays = GetTotalContractDaysForRemaining(existingEmployee, GetRemainingContractDays(existingEmployee) + safeDays);
            }

            // Any pending quit or termination is cancelled, and the employee restarts in the idle
            // phase with no routine override.
            existingEmployee.WillQuitAfterToday = false;
            existingEmployee.HasQuit = false;
            existingEmployee.TerminationEffectiveDay = -1;
            existingEmployee.Phase = "idle";
            existingEmployee.RoutineOverride = "";
            AssignContractStoreChoice(existingEmployee, safeWorkLocationName);
            RebalanceEmployeeWorkLocations(assignGaps: true, warpExisting: false);
            if (candidate is not null)
            {
                candidate.ContractOffered = false;
            }

            // Only an expired contract renewed outside the grace day reports "hired". Grace-day
            // and unexpired renewals report "renewed".
            messageKey = expired && !graceRenewal ? "employee.ui.hired" : "employee.ui.renewed";
            services.Save.Save();
            return true;
        }

        // A new hire requires a pending offer. A candidate whose offer was already consumed cannot
        // be signed twice.
        if (candidate is null || !candidate.ContractOffered)
        {
            messageKey = "employee.ui.sign.failed";
            return false;
        }

        // The candidate's four attributes are copied at signing time. LastWorkDay of -1 marks that
        // the employee has not worked yet.
        EmployeeState employee = new()
        {
            CandidateId = candidate.Id,
            Kind = candidate.Kind,
            NpcName = candidate.NpcName,
            DisplayName = candidate.DisplayName,
            Role = assignedRole,
            DailySalary = salary,
            ExpectedSalary = isPet ? 0 : GetCandidateExpectedSalary(candidate),
            ContractDays = safeDays,
            HiredDay = Game1.Date.TotalDays,
            LastWorkDay = -1,
            Salesmanship = candidate.Attributes.Salesmanship,
            Management = candidate.Attributes.Management,
            Diligence = candidate.Attributes.Diligence,
            Strength = candidate.Attributes.Strength
        };

        // Every record for this candidate is removed before the add, including quit ones that
        // FindEmployeeByCandidateId ignores. This leaves one record per candidate.
        state.Employees.RemoveAll(e => e.CandidateId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase));
        state.Employees.Add(employee);
        candidate.ContractOffered = false;
        AssignContractStoreChoice(employee, safeWorkLocationName);
        RebalanceEmployeeWorkLocations(assignGaps: true, warpExisting: false);
        messageKey = "employee.ui.hired";
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// Starts each in-game day. The meal-assignment runtime maps are cleared, expired records are
    /// pruned, and each active employee's restock meal bonus is set from the previous day's lunch
    /// and dinner. Work locations are then rebalanced and commutes started, and the save is written
    /// only if a step reported a change.
    /// </summary>
    public void StartDailyCommutes()
    {
        if (!Context.IsWorldReady)
        {
            return;
        }

        mealAssignments.Clear();
        activeMealSessions.Clear();
        mealAssignmentCursors.Clear();
        mealAssignmentBatchKeys.Clear();
        mealAssignmentAttemptTicks.Clear();

        int today = Game1.Date.TotalDays;
        bool dailyChanged = PruneExpiredEmployeeRecords(today);
        foreach (EmployeeState employee in GetActiveEmployees(today))
        {
            int previousDayMealCount = EmployeeContractAlgorithms.CountPreviousDayMeals(today, employee.LastLunchDay, employee.LastDinnerDay);
            // The fields are written only when they differ, so an unchanged day does not force a
            // save.
            if (employee.RestockMealBonusDay != today || employee.RestockMealBonusCount != previousDayMealCount)
            {
                employee.RestockMealBonusDay = today;
                employee.RestockMealBonusCount = previousDayMealCount;
                dailyChanged = true;
            }
        }

        // The non-short-circuiting |= makes sure the rebalance and the commutes run even when
        // dailyChanged is already true.
        dailyChanged |= RebalanceEmployeeWorkLocations(assignGaps: true, warpExisting: false);
        dailyChanged |= StartActiveEmployeeCommutes(force: false) > 0;

        if (dailyChanged)
        {
            services.Save.Save();
        }
    }

    public int ResumeDailyCommutesAfterLoad()
    {
        // After ShiftEndTime, nothing is resumed and the method returns 0.
        if (!Context.IsWorldReady || Game1.timeOfDay >= ShiftEndTime)
        {
            return 0;
        }

        // Forcing restarts commutes for the loaded save. Runtime NPCs are then ensured with
        // warping, presumably to place them for the resumed state.
        int resumed = StartActiveEmployeeCommutes(force: true);
        EnsureRuntimeEmployees(warp: true);
        if (resumed > 0)
        {
            services.Monitor.Log($"COS employee load recovery resumed daily commutes: day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, employees={resumed}.", LogLevel.Trace);
        }

        return resumed;
    }

    private int StartActiveEmployeeCommutes(bool force)
    {
        int started = 0;
        // Employees whose store location cannot be resolved are skipped and not counted. The
        // return value counts only commutes that BeginEmployeeCommute reports as started.
        foreach (EmployeeState employee in GetActiveEmployees())
        {
            GameLocation? workLocation = ResolveEmployeeStoreLocation(employee);
            if (workLocation is null)
            {
                continue;
            }

            EnsureEmployeeRouteDefaults(employee, workLocation);
            if (BeginEmployeeCommute(employee, workLocation, force))
            {
                started++;
            }
        }

        return started;
    }

    /// <summary>
    /// The role argument is not used. The result is 0 for pets and the candidate's expected salary
    /// otherwise.
    /// </summary>
    public int GetDefaultSalary(EmployeeCandidateState candidate, string role)
    {
        return candidate.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase)
            ? 0
            : GetCandidateExpectedSalary(candidate);
    }

    public static int GetMinimumSalaryForRole(string? employeeKind, string? role)
    {
        return EmployeeContractAlgorithms.GetMinimumDailySalary(employeeKind, role);
    }

    public int GetRemainingContractDays(EmployeeState employee)
    {
        return EmployeeContractAlgorithms.GetRemainingDays(employee.HiredDay, employee.ContractDays, Game1.Date.TotalDays);
    }

    /// <summary>
    /// Converts a desired number of remaining days into a total ContractDays counted from HiredDay.
    /// Without a hire day, or on or before it, the remaining days are the total. Otherwise the days
    /// served before today are added. For example, with HiredDay 10, today 15 and remaining 10,
    /// served is 15-10-1=4, so the total is 14, and it is never below 1.
    /// </summary>
    private int GetTotalContractDaysForRemaining(EmployeeState employee, int remainingDays)
    {
        int safeRemaining = Math.Max(0, remainingDays);
        if (employee.HiredDay < 0)
        {
            return safeRemaining;
        }

        int today = Game1.Date.TotalDays;
        if (today <= employee.HiredDay)
        {
            return safeRemaining;
        }

        int elapsedServedDays = today - employee.HiredDay - 1;
        return Math.Max(1, elapsedServedDays + safeRemaining);
    }

    /// <summary>
    /// The expectation is created lazily on the candidate and then kept. Random.Next excludes its
    /// upper bound, hence the +1 that makes the maximum reachable. A stored value that is positive
    /// but below the minimum is multiplied by ten once, for example 15 becomes 150, and the result
    /// is then clamped into range.
    /// </summary>
    private int GetCandidateExpectedSalary(EmployeeCandidateState candidate)
    {
        if (candidate.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (candidate.ExpectedSalary <= 0)
        {
            candidate.ExpectedSalary = Game1.random.Next(MinimumExpectedEmployeeSalary, MaximumExpectedEmployeeSalary + 1);
        }
        else if (candidate.ExpectedSalary < MinimumExpectedEmployeeSalary)
        {
            candidate.ExpectedSalary *= 10;
        }

        return Math.Clamp(candidate.ExpectedSalary, MinimumExpectedEmployeeSalary, MaximumExpectedEmployeeSalary);
    }

    public int GetEmployeeWelfareLevelForUi(EmployeeState employee)
    {
        return GetEmployeeWelfareLevel(employee);
    }

    public void LogCandidates()
    {
        // Logs offered and unoffered candidates, then every employee record including quit ones,
        // each group sorted by display name.
        ProgressionState state = services.ProgressScopes.GetForViewer();
        foreach (EmployeeCandidateState candidate in state.EmployeeCandidates.OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            services.Monitor.Log(
                $"COS employee candidate: id={candidate.Id}, kind={candidate.Kind}, npc={candidate.NpcName}, name={candidate.DisplayName}, offered={candidate.ContractOffered}, expected={GetDefaultSalary(candidate, "restocker")}",
                LogLevel.Info);
        }

        foreach (EmployeeState employee in state.Employees.OrderBy(employee => employee.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            services.Monitor.Log(
                $"COS employee: id={employee.Id}, candidate={employee.CandidateId}, name={employee.DisplayName}, role={employee.Role}, salary={employee.DailySalary}, expected={GetEffectiveExpectedSalary(employee)}, welfare={GetEmployeeWelfareLevel(employee)}, days={employee.WorkedDays}, phase={employee.Phase}, slacking={employee.IsSlacking}",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// Console setter. The selector is resolved by FindEmployee, and the value is clamped into
    /// 2–10. The attribute name is lowercased, and each attribute accepts several aliases, with
    /// "all" setting all four. An unknown name returns false without saving.
    /// </summary>
    public bool TrySetEmployeeAttribute(string selector, string attribute, double value)
    {
        EmployeeState? employee = FindEmployee(selector);
        if (employee is null)
        {
            return false;
        }

        double safeValue = Math.Clamp(value, 2d, 10d);
        switch (attribute.ToLowerInvariant())
        {
            case "sales":
            case "salesmanship":
            case "koucai":
            case "口才":
                employee.Salesmanship = safeValue;
                break;
            case "guanli":
            case "管理":
            case "management":
            case "manager":
                employee.Management = safeValue;
                break;
            case "认真":
            case "renzhen":
            case "diligence":
                employee.Diligence = safeValue;
                break;
            case "power":
            case "力大":
            case "strength":
            case "lida":
                employee.Strength = safeValue;
                break;
            case "all":
                employee.Salesmanship = safeValue;
                employee.Management = safeValue;
                employee.Diligence = safeValue;
                employee.Strength = safeValue;
                break;
            default:
                return false;
        }

        services.Save.Save();
        return true;
    }

    public bool TrySetEmployeeSalary(string selector, int salary)
    {
        EmployeeState? employee = FindEmployee(selector);
        if (employee is null)
        {
            return false;
        }

        // Pets stay at 0 pay. Others cannot be set below their role's floor; for example, a
        // request under the floor is raised to the floor.
        employee.DailySalary = employee.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase) ? 0 : Math.Max(GetMinimumSalaryForRole(employee.Kind, employee.Role), salary);
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// The role must be valid, and any restock plan must cancel, before anything changes. The
    /// salary is raised to the new role's floor but never lowered.
    /// </summary>
    public bool TrySetEmployeeRole(string selector, string role)
    {
        EmployeeState? employee = FindEmployee(selector);
        if (employee is null || !IsValidRole(role))
        {
            return false;
        }

        if (!CancelEmployeeRestockPlan(employee, "role-change"))
        {
            return false;
        }

        employee.Role = role;
        employee.DailySalary = Math.Max(GetMinimumSalaryForRole(employee.Kind, role), employee.DailySalary);
        employee.Phase = "idle";
        RebalanceEmployeeWorkLocations(assignGaps: true, warpExisting: false);
        services.Save.Save();
        return true;
    }

    public bool TrySetEmployeeContractDays(string selector, int days)
    {
        EmployeeState? employee = FindEmployee(selector);
        if (employee is null)
        {
            return false;
        }

        // Only the length changes, with a minimum of 1. HiredDay is kept, so remaining days move
        // by the same amount.
        employee.ContractDays = Math.Max(1, days);
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// Makes the selected employees start their commute over. An employee whose restock plan cannot
    /// be cancelled is skipped. When any were reset, the save is written before runtime NPCs are
    /// ensured without warping.
    /// </summary>
    public bool TryForceEmployeeStart(string selector)
    {
        bool changed = false;
        foreach (EmployeeState employee in SelectEmployees(selector))
        {
            if (CancelEmployeeRestockPlan(employee, "force-start"))
            {
                // HiredDay is moved back to yesterday at the latest so the employee counts as
                // already hired today, and an earlier hire day is kept.
                employee.HiredDay = Math.Min(employee.HiredDay, Game1.Date.TotalDays - 1);
                employee.Phase = "walking_store_door";
                employee.TargetTile = Point.Zero;
                // The work location, commute source and route fields are cleared so the commute is
                // worked out again from the store door phase.
                employee.WorkLocationName = "";
                employee.CommuteStartDay = -1;
                employee.CommuteSourceLocationName = "";
                employee.CommuteSourceTile = Point.Zero;
                employee.RouteLocationName = "";
                employee.RouteTile = Point.Zero;
                employee.RouteUpdatedTick = -1;
                changed = true;
            }
        }

        if (changed)
        {
            services.Save.Save();
            EnsureRuntimeEmployees(warp: false);
        }

        return changed;
    }

    public bool TryForceEmployeeRoutine(string selector, string routine)
    {
        bool changed = false;
        foreach (EmployeeState employee in SelectEmployees(selector))
        {
            // A running action is interrupted only when a runtime NPC exists and the phase is one
            // of the listed ones. The override itself is applied to every selected employee.
            if (runtimeEmployees.TryGetValue(employee.Id, out NPC? npc) && employee.Phase is "idle" or "wandering" or "chatting" or "helping_customer" or "commenting")
            {
                ClearEmployeeActionState(npc);
                employee.Phase = "idle";
                employee.TargetTile = Point.Zero;
            }

            employee.RoutineOverride = routine;
            // Setting NextRoutineTick to 0 clears the routine timer.
            employee.NextRoutineTick = 0;
            changed = true;
        }

        if (changed)
        {
            services.Save.Save();
        }

        return changed;
    }

    public void LogWelfareDiagnostics()
    {
        GameLocation? location = ResolveEmployeeStoreLocation();
        bool foodArea = IsStaffAreaUnlocked(StaffFoodAreaGroupId);
        bool restArea = IsStaffAreaUnlocked(StaffRestAreaGroupId);
        services.Monitor.Log($"COS staff welfare: store={location?.NameOrUniqueName ?? "null"}, foodArea={foodArea}, restArea={restArea}, activeStaff={GetActiveEmployees().Count()}", LogLevel.Info);
        foreach (EmployeeState employee in GetActiveEmployees().OrderBy(employee => employee.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // The id is shortened to at most eight characters. Math.Min keeps the slice valid for
            // shorter ids.
            services.Monitor.Log(
                $"COS staff welfare: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, salary={employee.DailySalary}, expected={GetBaseExpectedSalary(employee)}, level={GetEmployeeWelfareLevel(employee)}",
                LogLevel.Info);
        }
    }
}
