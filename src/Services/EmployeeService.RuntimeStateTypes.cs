/*
 * Private helper types nested in EmployeeService. They cover per-route stall tracking, table meal
 * sources, a rotating cursor over employees waiting for meal seats, per-employee meal timing and
 * per-store role tallies, plus small result enums for routing, commuting and restock probing. The
 * cursor is the only type with real behaviour: it works through a shared id list and remembers
 * each deferred employee's candidate list and position, so a later pass resumes where the last one
 * stopped.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using System.Text.Json;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    private sealed class EmployeeRouteStallState
    {
        public string LocationName { get; set; } = "";
        public string Phase { get; set; } = "";
        /// <summary>
        /// The last pixel coordinates start at int.MinValue rather than 0, so an unset position is
        /// not confused with a real one at the origin.
        /// </summary>
        public int LastPixelX { get; set; } = int.MinValue;
        public int LastPixelY { get; set; } = int.MinValue;
        public int StalledTicks { get; set; }
        public int Recoveries { get; set; }
    }

    private sealed class TableMealSource
    {
        public TableMealSource(StardewValley.Objects.Furniture furniture, Point tableTile, int availableMeals)
        {
            Furniture = furniture;
            TableTile = tableTile;
            AvailableMeals = availableMeals;
        }

        public StardewValley.Objects.Furniture Furniture { get; }
        public Point TableTile { get; }
        public int AvailableMeals { get; }
        /// <summary>
        /// AssignedCount is the only settable member; the furniture, tile and meal count are fixed
        /// at construction.
        /// </summary>
        public int AssignedCount { get; set; }
    }

    /// <summary>
    /// The constructor keeps a reference to the caller's id list rather than a copy, so
    /// AdvanceEmployee and DeferEmployee reorder and shrink that same list.
    /// </summary>
    private sealed class EmployeeMealAssignmentCursor
    {
        /// <summary>
        /// Keeps the first candidate list given for each employee until AdvanceEmployee drops that
        /// employee; DeferEmployee leaves it in place.
        /// </summary>
        private readonly Dictionary<string, List<MealSeatCandidate>> candidatesByEmployee = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> candidateIndicesByEmployee = new(StringComparer.OrdinalIgnoreCase);

        public EmployeeMealAssignmentCursor(List<string> employeeIds)
        {
            EmployeeIds = employeeIds;
            CandidateEmployeeId = "";
            Candidates = new List<MealSeatCandidate>();
        }

        public List<string> EmployeeIds { get; }
        public int EmployeeIndex { get; private set; }
        public string CandidateEmployeeId { get; private set; }
        public List<MealSeatCandidate> Candidates { get; private set; }
        public int CandidateIndex { get; set; }

        /// <summary>
        /// If this employee already has a retained list, the candidates argument is ignored and the
        /// retained list is reused. The index is restored from the last DeferEmployee, or 0: defer
        /// "a" at index 3, then SetCandidates("a", other) gives the old list with CandidateIndex 3.
        /// </summary>
        public void SetCandidates(string employeeId, List<MealSeatCandidate> candidates)
        {
            CandidateEmployeeId = employeeId;
            if (!candidatesByEmployee.TryGetValue(employeeId, out List<MealSeatCandidate>? retainedCandidates))
            {
                retainedCandidates = candidates;
                candidatesByEmployee[employeeId] = retainedCandidates;
            }

            Candidates = retainedCandidates;
            CandidateIndex = candidateIndicesByEmployee.TryGetValue(employeeId, out int retainedIndex)
                ? retainedIndex
                : 0;
        }

        /// <summary>
        /// Removes the current employee for good and discards its retained list and index. RemoveAt
        /// shifts later ids down, so EmployeeIndex already points at the next one. Example: [a,b,c]
        /// at index 2 removes c, the count becomes 2, and the index wraps to 0.
        /// </summary>
        public void AdvanceEmployee()
        {
            if (EmployeeIds.Count == 0 || EmployeeIndex >= EmployeeIds.Count)
                return;

            string employeeId = EmployeeIds[EmployeeIndex];
            EmployeeIds.RemoveAt(EmployeeIndex);
            candidatesByEmployee.Remove(employeeId);
            candidateIndicesByEmployee.Remove(employeeId);
            if (EmployeeIndex >= EmployeeIds.Count)
                EmployeeIndex = 0;
            ResetCurrentEmployee();
        }

        /// <summary>
        /// Saves the current CandidateIndex, then moves the employee to the back. Example: [a,b,c]
        /// at index 0 becomes [b,c,a], and index 0 now names b.
        /// </summary>
        public void DeferEmployee()
        {
            if (EmployeeIds.Count == 0 || EmployeeIndex >= EmployeeIds.Count)
                return;

            string employeeId = EmployeeIds[EmployeeIndex];
            candidateIndicesByEmployee[employeeId] = CandidateIndex;
            EmployeeIds.RemoveAt(EmployeeIndex);
            EmployeeIds.Add(employeeId);
            if (EmployeeIndex >= EmployeeIds.Count)
                EmployeeIndex = 0;
            ResetCurrentEmployee();
        }

        /// <summary>
        /// Clears only the current view; the per-employee dictionaries are untouched, so deferred
        /// progress survives.
        /// </summary>
        private void ResetCurrentEmployee()
        {
            CandidateEmployeeId = "";
            Candidates = new List<MealSeatCandidate>();
            CandidateIndex = 0;
        }
    }

    /// <summary>
    /// All values except the two bubble flags are fixed at construction; the flags are the only
    /// state changed afterwards.
    /// </summary>
    private sealed class EmployeeMealRuntimeState
    {
        public EmployeeMealRuntimeState(int day, string period, string locationName, Point targetTile, string foodName, int endTick, bool usedVanillaAnimation)
        {
            Day = day;
            Period = period;
            LocationName = locationName;
            TargetTile = targetTile;
            FoodName = foodName;
            EndTick = endTick;
            UsedVanillaAnimation = usedVanillaAnimation;
        }

        public int Day { get; }
        public string Period { get; }
        public string LocationName { get; }
        public Point TargetTile { get; }
        public string FoodName { get; }
        public int EndTick { get; }
        public bool UsedVanillaAnimation { get; }
        public bool FirstBubbleShown { get; set; }
        public bool SecondBubbleShown { get; set; }
    }

    /// <summary>
    /// RegisterCount is set once; the role tallies only grow through Add.
    /// </summary>
    private sealed class EmployeeStoreAssignmentCounts
    {
        public EmployeeStoreAssignmentCounts(int registerCount)
        {
            RegisterCount = registerCount;
        }

        public int RegisterCount { get; }
        public int Managers { get; private set; }
        public int Restockers { get; private set; }
        public int Guides { get; private set; }
        public int Cashiers { get; private set; }
        public int Total { get; private set; }

        /// <summary>
        /// Total rises for every call, even unknown roles, so it can exceed the four tallies
        /// combined. Matching ignores case, and "pet_manager" counts as a cashier. Example:
        /// "Manager", "pet_manager", "janitor" gives Managers 1, Cashiers 1, Total 3.
        /// </summary>
        public void Add(string role)
        {
            Total += 1;
            if (role.Equals("manager", StringComparison.OrdinalIgnoreCase))
            {
                Managers += 1;
                return;
            }

            if (role.Equals("restocker", StringComparison.OrdinalIgnoreCase))
            {
                Restockers += 1;
                return;
            }

            if (role.Equals("guide", StringComparison.OrdinalIgnoreCase))
            {
                Guides += 1;
                return;
            }

            if (role.Equals("cashier", StringComparison.OrdinalIgnoreCase)
                || role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            {
                Cashiers += 1;
            }
        }
    }

    private readonly record struct HiddenNpcState(bool WasInvisible, bool HadHiddenShadow);

    private enum EmployeeCommutePrewarmKind
    {
        RouteStep,
        DoorApproach,
        DirectTarget
    }

    private enum EmployeeOffscreenRouteDriveResult
    {
        Inactive,
        Active,
        RecoveredInvalid
    }

    /// <summary>
    /// Deferred is kept apart from Failed, so a postponed attempt is distinguishable from one that
    /// could not start.
    /// </summary>
    private enum EmployeeOutdoorPathResult
    {
        NotApplicable,
        Deferred,
        Started,
        Failed
    }

    private enum RestockPathProbeResult
    {
        Reachable,
        Unreachable,
        BudgetDeferred
    }

    /// <summary>
    /// The two pending values separate waiting on a budget from waiting on a probe, and both stay
    /// distinct from Unavailable.
    /// </summary>
    private enum RestockPlanProbeResult
    {
        Found,
        PendingBudget,
        PendingProbe,
        Unavailable
    }
}
