/*
 * Declares the private status enums and the tick-counter struct used inside CustomerService to
 * record outcomes of demand target scans, shelf stand searches, restaurant pickup assignment,
 * route attempts, spawn skips and source route probes.
 */
namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Customer NPC spawning, pathfinding, cashier assignment, and lifecycle management.
/// </summary>
public sealed partial class CustomerService
{
    private enum DemandTargetScanStage
    {
        All,
        Area,
        Fallback
    }

    private enum DemandTargetSelectionStatus
    {
        NoMatchingStock,
        StaticUnreachable,
        TemporarilyBlocked,
        Deferred,
        Found,
        LineLimitReached
    }

    private enum ShelfStandSearchStatus
    {
        StaticUnreachable,
        TemporarilyBlocked,
        Deferred,
        Selected
    }

    private enum RestaurantPickupAssignmentResult
    {
        Assigned,
        Deferred,
        NoPosition
    }

    private enum CustomerRouteAttemptResult
    {
        Handled,
        Deferred,
        Failed
    }

    /// <summary>
    /// None is the first member, so a default or unset value of this type reads as None.
    /// </summary>
    private enum CustomerSpawnSkipReason
    {
        None,
        StoreClosed,
        AutoSpawnPaused,
        EffectSuppressed,
        StaffBreak,
        DailyPlan,
        Capacity,
        Waiting,
        NoEligibleNpc,
        EffectiveCapacity,
        SourcePrewarm,
        SpawnFailed
    }

    private enum SourceRouteProbeStatus
    {
        Found,
        Deferred,
        TransientlyBlocked,
        Unreachable
    }

    /// <summary>
    /// Holds five long counters; a default instance starts every counter at zero, and assigning the
    /// struct copies all five at once.
    /// </summary>
    private struct CustomerUpdateTiming
    {
        public long SnapshotTicks;
        public long MaintenanceTicks;
        public long RouteTicks;
        public long PhaseTicks;
        public long FinalTrackingTicks;
    }
}
