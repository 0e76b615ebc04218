/*
 * Holds everything tracked for one hired employee as settable properties: contract and pay, four
 * attributes, per-day markers for work, meals, sleep and breaks, commute and path-following
 * progress, an off-screen route, and the restock item being planned and carried. Most day and tick
 * fields default to -1, so a new employee has no recorded event and matches no day number of zero
 * or more.
 */
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models;

public sealed class EmployeeState
{
    /// <summary>
    /// Each instance gets its own 32-digit hex id, unlike CandidateId, which stays empty until
    /// assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CandidateId { get; set; } = "";
    public string Kind { get; set; } = "Npc";
    public int DailySalary { get; set; }
    public int ExpectedSalary { get; set; }
    public string NpcName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "restocker";
    public int HiredDay { get; set; } = -1;
    public int ContractDays { get; set; } = 7;
    public int WorkedDays { get; set; }
    /// <summary>
    /// These attribute copies default to 0, whereas EmployeeAttributes starts each attribute at 5.
    /// </summary>
    public double Salesmanship { get; set; }
    public double Management { get; set; }
    public double Diligence { get; set; }
    public double Strength { get; set; }
    public string Phase { get; set; } = "idle";
    public string StatusTextKey { get; set; } = "employee.dialogue.normal";
    public int LastWorkDay { get; set; } = -1;
    public int LastBreakfastDay { get; set; } = -1;
    public int LastLunchDay { get; set; } = -1;
    public int LastDinnerDay { get; set; } = -1;
    public int RestockMealBonusDay { get; set; } = -1;
    public int RestockMealBonusCount { get; set; }
    public int LastLunchMissedDay { get; set; } = -1;
    public int LastDinnerMissedDay { get; set; } = -1;
    public int LastSleepDay { get; set; } = -1;
    public int LastBreakHandledDay { get; set; } = -1;
    public int LastShiftEndDay { get; set; } = -1;
    public int TerminationEffectiveDay { get; set; } = -1;
    public int PaidThroughDay { get; set; } = -1;
    public bool IsSlacking { get; set; }
    public bool WillQuitAfterToday { get; set; }
    public bool HasQuit { get; set; }
    public int ConsecutiveCareMissDays { get; set; }
    public string WorkLocationName { get; set; } = "";
    /// <summary>
    /// The store branch chosen in the contract; empty when the balancer picks the store.
    /// </summary>
    public string ContractStoreChoice { get; set; } = "";
    public string StoreExteriorLocationName { get; set; } = "";
    /// <summary>
    /// Point is a struct, so every tile property here defaults to (0,0) rather than null, and an
    /// unset tile looks the same as a real tile at the origin.
    /// </summary>
    public Point StoreExteriorDoorTile { get; set; }
    public Point StoreInteriorDoorTile { get; set; }
    public string CommuteSourceLocationName { get; set; } = "";
    public Point CommuteSourceTile { get; set; }
    public int CommuteStartDay { get; set; } = -1;
    public string RouteLocationName { get; set; } = "";
    public Point RouteTile { get; set; }
    /// <summary>
    /// Tick fields default to -1, the same unset marker the day fields use, while counts such as
    /// PathNodeIndex and PathReplanCount start at 0.
    /// </summary>
    public int RouteUpdatedTick { get; set; } = -1;
    public string PathPlanId { get; set; } = "";
    public string PathSegmentKind { get; set; } = "";
    /// <summary>
    /// Each employee starts with its own empty node list, so instances created by default do not
    /// share path data.
    /// </summary>
    public List<Point> PathNodes { get; set; } = new();
    public int PathNodeIndex { get; set; }
    public int PathBlockedTicks { get; set; }
    public int PathReplanCount { get; set; }
    public string RouteIntent { get; set; } = "";
    public bool OffscreenRouteActive { get; set; }
    public string OffscreenRouteLocationName { get; set; } = "";
    public Point OffscreenRouteStartTile { get; set; }
    public Point OffscreenRouteTargetTile { get; set; }
    public string OffscreenRoutePhase { get; set; } = "";
    /// <summary>
    /// The off-screen route start tick defaults to -1 and its duration to 0, so a route that was
    /// never started carries no timing.
    /// </summary>
    public int OffscreenRouteStartedTick { get; set; } = -1;
    public int OffscreenRouteDurationTicks { get; set; }
    public int OffscreenRoutePathCount { get; set; }
    public int OffscreenRouteRetryCount { get; set; }
    public string RoutineOverride { get; set; } = "";
    public int NextIdleTick { get; set; }
    public int IdleUntilTick { get; set; }
    public int NextRoutineTick { get; set; }
    public string CarryItemId { get; set; } = "";
    /// <summary>
    /// Neither snapshot has an initializer, so both hold their type's default value until assigned.
    /// </summary>
    public CommercializationOfStardewValley.Services.StorageBagVariantSnapshot PlannedRestockItemSnapshot { get; set; }
    public CommercializationOfStardewValley.Services.StorageBagVariantSnapshot CarriedItemSnapshot { get; set; }
    public int CarryCount { get; set; }
    public Point TargetTile { get; set; }
    public string TargetShelfInstanceId { get; set; } = "";
    public Point WarehouseTile { get; set; }
    public Point WarehouseChestTile { get; set; }
    public Point ShelfTile { get; set; }
    public int LastRestockDay { get; set; } = -1;
    public int LastRestockTime { get; set; } = -1;
}
