/*
 * Immutable, init-only summary of a debug stress run of employees: a running flag, a set of
 * counters, the location name and a per-role count map.
 */
namespace CommercializationOfStardewValley.Services;

public sealed class DebugStressEmployeeSnapshot
{
    public bool IsRunning { get; init; }
    public int RequestedCount { get; init; }
    public int TransientCount { get; init; }
    public int RuntimeCount { get; init; }
    public int MovingCount { get; init; }
    public int ControllerCount { get; init; }
    public int RouteFailureCount { get; init; }
    public int ActiveStallCount { get; init; }
    public int RecoveryCount { get; init; }
    public string LocationName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty read-only map with case-insensitive keys, so a snapshot built without
    /// role counts still returns a usable dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, int> RoleCounts { get; init; } =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
}
