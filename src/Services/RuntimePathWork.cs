/*
 * Immutable value describing one path request: started, deferred, cache hit, elapsed ticks.
 */
namespace CommercializationOfStardewValley.Services;

public readonly record struct RuntimePathWork(
    bool PathBuildStarted,
    bool Deferred,
    long ElapsedStopwatchTicks,
    bool CacheHit);
