using System.Collections.Generic;

namespace CommercializationOfStardewValley.Services;

/// <summary>Lightweight freshness stamp for a persistence surface.</summary>
public readonly record struct PersistenceSnapshotStamp(
    long Revision,
    long PersistedUtcTicks);

/// <summary>
/// Immutable snapshot of persisted inventory identity for a single shelf.
/// </summary>
public readonly record struct PersistentShelfInventory(
    string ShelfInstanceId,
    IReadOnlyList<string> BatchIds);
