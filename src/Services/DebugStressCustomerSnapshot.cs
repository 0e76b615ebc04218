/*
 * Carries the counters of one debug stress customer session as a read-only record: running state,
 * session id, requested and live customer counts, lifecycle pass/fail/pending totals, and path,
 * route-step and stall figures.
 */
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Every property is init-only, so values are fixed once the object initializer runs; any not set
/// stay false or zero.
/// </summary>
public sealed class DebugStressCustomerSnapshot
{
    public bool IsRunning { get; init; }

    public int SessionId { get; init; }

    public int RequestedCount { get; init; }

    public int RuntimeCount { get; init; }

    public int MovingCount { get; init; }

    public int ControllerCount { get; init; }

    public int PendingSourcePrewarmCount { get; init; }

    public int PendingCheckoutCount { get; init; }

    public int LifecyclePassCount { get; init; }

    public int LifecycleFailCount { get; init; }

    public int LifecyclePendingCount { get; init; }

    public int PathFailureCount { get; init; }

    public int RouteStepFailureCount { get; init; }

    public int ActiveStallCount { get; init; }

    public int StallRecoveryCount { get; init; }
}
