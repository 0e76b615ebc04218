/*
 * Read-only traffic figures for customer spawning: base and effective traffic, customer counts by
 * state, pending spawns, the spawn interval in seconds, the cap on active customers, and a paused
 * flag.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class TrafficEvaluationSnapshot
{
    public int BaseTraffic { get; init; }
    public int EffectiveTraffic { get; init; }
    public int GeneratedCustomerCount { get; init; }
    public int ActiveCustomerCount { get; init; }
    public int LeftCustomerCount { get; init; }
    public int RemovedCustomerCount { get; init; }
    public int PendingSpawnCount { get; init; }
    public float SpawnIntervalSeconds { get; init; }
    public int MaximumActiveCustomers { get; init; }
    public bool SpawnPaused { get; init; }
}
