/*
 * Bundles save data with the last persisted promotion window, shelves and cart recoveries and the
 * pending-save flags into init-only properties with no logic of its own.
 */
using System.Collections.Generic;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

internal sealed class DebugStressPersistenceSnapshot
{
    public SaveData Current { get; init; } = new();

    public PromotionWindowState? LastPersistedPromotionWindow { get; init; }

    /// <summary>
    /// Collections default to empty and Current to a new SaveData, so values left out at
    /// construction are not null.
    /// </summary>
    public List<ShelfState> LastPersistedShelves { get; init; } = new();

    public List<PendingCartRecoveryState> LastPersistedCartRecoveries { get; init; } = new();

    public SaveData? PendingVanillaSaveSnapshot { get; init; }

    public string VanillaSaveRequiredReason { get; init; } = "";

    public int DirtyDomainsValue { get; init; }

    public bool VanillaSaveRequiredBeforeOrdinaryPersist { get; init; }

    public bool OrdinarySavePending { get; init; }

    public int NextOrdinarySaveFlushTick { get; init; }
}
