/*
 * Copies the store open state and customer traffic figures out of the current save data and the
 * scope returned for a null viewer, then writes them back on Restore. Capture and Restore both
 * build new lists and new traffic objects instead of sharing instances, so changes to the live
 * save after Capture leave the snapshot untouched, and one snapshot can be restored more than
 * once.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed class StoreRuntimeSnapshot
{
    /// <summary>
    /// Defaults are empty lists and fresh traffic states, so a snapshot built without Capture
    /// restores an empty, closed-looking state rather than nulls.
    /// </summary>
    public List<OpenStoreState> OpenStores { get; init; } = [];

    public List<string> OpenedStoreLocationNames { get; init; } = [];

    public bool IsStoreOpen { get; init; }

    public int NextCustomerTime { get; init; }

    public bool CustomerAutoSpawnPaused { get; init; }

    public CustomerTrafficState CustomerTraffic { get; init; } = new();

    public CustomerTrafficState ViewerCustomerTraffic { get; init; } = new();

    /// <summary>
    /// Reads Save.Current once; each OpenStoreState is rebuilt with only LocationName, OpenedDay
    /// and NextCustomerTime, so any other property of it takes its default in the snapshot.
    /// </summary>
    public static StoreRuntimeSnapshot Capture(ServiceHub services)
    {
        SaveData saveData = services.Save.Current;
        return new StoreRuntimeSnapshot
        {
            OpenStores = [.. saveData.OpenStores.Select(state => new OpenStoreState
            {
                LocationName = state.LocationName,
                OpenedDay = state.OpenedDay,
                NextCustomerTime = state.NextCustomerTime
            })],
            OpenedStoreLocationNames = [.. saveData.OpenedStoreLocationNames],
            IsStoreOpen = saveData.IsStoreOpen,
            NextCustomerTime = saveData.NextCustomerTime,
            CustomerAutoSpawnPaused = saveData.CustomerAutoSpawnPaused,
            CustomerTraffic = CloneTraffic(saveData.CustomerTraffic),
            ViewerCustomerTraffic = CloneTraffic(services.ProgressScopes.GetForViewer(null).CustomerTraffic)
        };
    }

    /// <summary>
    /// Assigns new copies into the save instead of this snapshot's own lists and traffic objects,
    /// so later edits to the save cannot alter this snapshot before a second Restore.
    /// </summary>
    public void Restore(ServiceHub services)
    {
        SaveData saveData = services.Save.Current;
        saveData.OpenStores = [.. OpenStores.Select(state => new OpenStoreState
        {
            LocationName = state.LocationName,
            OpenedDay = state.OpenedDay,
            NextCustomerTime = state.NextCustomerTime
        })];
        saveData.OpenedStoreLocationNames = [.. OpenedStoreLocationNames];
        saveData.IsStoreOpen = IsStoreOpen;
        saveData.NextCustomerTime = NextCustomerTime;
        saveData.CustomerAutoSpawnPaused = CustomerAutoSpawnPaused;
        saveData.CustomerTraffic = CloneTraffic(CustomerTraffic);
        // Writes to the same null-viewer scope that Capture read from, keeping the two traffic
        // records paired.
        services.ProgressScopes.GetForViewer(null).CustomerTraffic = CloneTraffic(ViewerCustomerTraffic);
    }

    /// <summary>
    /// Forwards to the instance Restore with no further work.
    /// </summary>
    public static void Restore(ServiceHub services, StoreRuntimeSnapshot snapshot)
    {
        snapshot.Restore(services);
    }

    /// <summary>
    /// A null source becomes a new default CustomerTrafficState, so missing traffic round-trips as
    /// a fresh state, never null. Fields are copied one by one; a property of CustomerTrafficState
    /// not listed here is lost across Capture and Restore.
    /// </summary>
    private static CustomerTrafficState CloneTraffic(CustomerTrafficState? source)
    {
        source ??= new CustomerTrafficState();
        return new CustomerTrafficState
        {
            Day = source.Day,
            OutdoorScore = source.OutdoorScore,
            ShelfTrafficBonus = source.ShelfTrafficBonus,
            PosterTrafficBonus = source.PosterTrafficBonus,
            EffectTrafficBonus = source.EffectTrafficBonus,
            FutureTrafficBonus = source.FutureTrafficBonus,
            CompletedOrderTrafficBonus = source.CompletedOrderTrafficBonus,
            FinalScore = source.FinalScore,
            TrafficSampleTotal = source.TrafficSampleTotal,
            TrafficSampleCount = source.TrafficSampleCount,
            PreviousDayAverageTraffic = source.PreviousDayAverageTraffic,
            SpawnGapTimerSeconds = source.SpawnGapTimerSeconds,
            GeneratedCustomerCount = source.GeneratedCustomerCount,
            LeftCustomerCount = source.LeftCustomerCount,
            RemovedCustomerCount = source.RemovedCustomerCount,
            PendingSpawnCount = source.PendingSpawnCount,
            SpawnIntervalSeconds = source.SpawnIntervalSeconds,
            MaximumActiveCustomers = source.MaximumActiveCustomers,
            SpawnPaused = source.SpawnPaused,
            LastSpawnSkipReason = source.LastSpawnSkipReason
        };
    }
}
