/*
 * Manages the customer session lifecycle: a full reset of runtime and saved customer state,
 * restarting or resting open stores, hiding NPCs around the vanilla save, scheduling the next
 * spawn time, revalidating saved customers, and spawning customers for scheduled, NPC-driven and
 * debug requests. ResetCustomerSession wipes the in-memory caches and the save's customer and
 * store lists. RestartOpenStoreCustomerSession therefore copies the open stores before it resets
 * and re-adds the ones that can still open. StageHiddenNpcsForVanillaSave and
 * RestoreHiddenNpcsAfterVanillaSave run as a pair through the vanillaSaveStagedHiddenNpcs set.
 * Every spawn entry point ends in SpawnSingleCustomerFromRealNpc, and debug callers read
 * lastSpawnDeferredForSourcePrewarm afterwards to tell a deferred spawn from a failed one.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Tears down the whole customer session. Order matters: counts are taken before anything is
    /// cleared so the final log can report them. Carts are returned while MirrorCustomers is still
    /// populated. Runtime customers are removed from locations before their dictionary is emptied.
    /// Hidden NPCs are restored before the staging set is cleared.
    /// </summary>
    public void ResetCustomerSession()
    {
        var resetStopwatch = Stopwatch.StartNew();
        int runtimeCustomerCountBefore = runtimeCustomers.Count;
        int savedCustomerCountBefore = services.Save.Current.MirrorCustomers.Count;
        // The saved list is cleared later, so its size is added to the removed-customer tally
        // here, outside the try; with 3 saved customers the counter grows by 3 even if a later
        // step throws.
        if (savedCustomerCountBefore > 0)
            services.Save.Current.CustomerTraffic.RemovedCustomerCount += savedCustomerCountBefore;
        // Pending debug lifecycle tests are closed as failed while the customers they track still
        // exist.
        FailPendingDebugCustomerTests("customer session reset before full lifecycle completion");
        try
        {
            // Must come before MirrorCustomers.Clear below, because ReturnAllCustomerCarts walks
            // that saved list.
            ReturnAllCustomerCarts("reset-session");
            // Uses the runtime entries to find each customer's characters, so it has to run before
            // runtimeCustomers.Clear.
            foreach (var customer in runtimeCustomers.Values)
                RemoveRuntimeCustomerFromAllLocations(customer);
            runtimeCustomers.Clear();
            liveCustomerIds.Clear();
            realNpcCache.Clear();
            preparedCustomerPaths.Clear();
            demandTargetScans.Clear();
            nextPathRetryTicks.Clear();
            pathFailureCounts.Clear();
            activePathTargets.Clear();
            activePathLocations.Clear();
            activePathReasons.Clear();
            routeStepCache.Clear();
            activeRouteSteps.Clear();
            lastCustomerWarpTransitions.Clear();
            rejectedCustomerRouteStepIdentities.Clear();
            routeStepFailureRetryTicks.Clear();
            routeStepFailureCounts.Clear();
            routeStepCandidateFailureRetryTicks.Clear();
            nextCustomerSlowUpdateLogTicks.Clear();
            customerPhaseWatches.Clear();
            nextLongOffscreenRouteLogTicks.Clear();
            actionWarpRouteStepCache.Clear();
            terminalActionRouteStepCache.Clear();
            farmEntranceCache.Clear();
            nextFarmEntryUnavailableLogTicks.Clear();
            routeAdjacentPrewarmTicks.Clear();
            nextRouteAdjacentProbeTicks.Clear();
            sourceRouteCache.Clear();
            sourceRoutePrewarmQueue.Clear();
            sourceRouteProbeCursors.Clear();
            sourceRoutePrewarmFailures.Clear();
            pendingDebugSpawnRequests.Clear();
            pendingRouteCursors.Clear();
            returnSourceRoutePlans.Clear();
            leavingTargetCandidateIndexes.Clear();
            returnRoutePlanReadyTicks.Clear();
            nextReturnRoutePlanLogTicks.Clear();
            nextLeavingTargetDiagnosticLogTicks.Clear();
            outdoorBubbleStates.Clear();
            dirtyRegisterQueueLocations.Clear();
            registerQueueLayoutFingerprints.Clear();
            dirtyRestaurantQueueLocations.Clear();
            restaurantQueueLayoutFingerprints.Clear();
            nextRestaurantQueueRetryTicks.Clear();
            lastRestaurantQueueReconcileTicks.Clear();
            shelfTrafficHudTextCache.Clear();
            // Scalar caches and per-tick work counters go back to their starting values (null, -1
            // or 0). The next frame then starts with empty route-work budgets and no stale
            // fingerprints.
            shelfTrafficHudCacheKey = null;
            shelfTrafficOpenLocationsFingerprintTick = -1;
            shelfTrafficOpenLocationsFingerprint = 0;
            storeRouteAnchorCache = null;
            routeWorkPlayerLocationName = "";
            routeWorkPlayerLocationEnteredTick = -1;
            routeWorkFrameTick = -1;
            routeWorkVisiblePathBuildsThisTick = 0;
            routeWorkSourceChainBuildsThisTick = 0;
            nextCustomerUpdateStartIndex = 0;
            nextSourceRoutePrewarmWorkTick = -1;
            nextTrafficCandidateSelectionTick = -1;
            nextRegisterQueueBlockedRetryTick = -1;
            observedRegisterIndexVersion = -1L;
            observedRestaurantQueueStructureVersion = -1L;
            pendingTrafficSpawnRequest = null;
            lastSpawnDeferredForSourcePrewarm = false;
            activeSourceRouteProbeCursor = null;
            services.Save.Current.MirrorCustomers.Clear();
            services.Save.Current.PendingCheckouts.Clear();
            services.Save.Current.OpenStores.Clear();
            services.Save.Current.IsStoreOpen = false;
            services.Save.Current.NextCustomerTime = 0;
            services.Save.Current.CustomerAutoSpawnPaused = false;
            // Pins the debug test day to today, so later debug commands compare against the reset
            // day.
            debugCustomerTestDay = Game1.Date.TotalDays;
            lastCustomerTimeBoundaryDiagnosticKey = -1;
            // Restores every hidden NPC before the staged set is dropped, so no NPC stays
            // invisible after the session ends.
            RestoreAllHiddenNpcs();
            vanillaSaveStagedHiddenNpcs.Clear();
            RemoveAllRuntimeCustomerCharacters();
        }
        finally
        {
            // Runs in finally, so the slow-operation log is written with the before counts even
            // when a reset step throws.
            LogCustomerOperationIfSlow(
                "customer-reset-session",
                resetStopwatch,
                $"runtimeBefore={runtimeCustomerCountBefore}, statesBefore={savedCustomerCountBefore}");
        }
    }

    /// <summary>
    /// Iterates a ToList copy of the saved customers, so changes made to MirrorCustomers while
    /// carts are returned cannot break the enumeration.
    /// </summary>
    private void ReturnAllCustomerCarts(string reason)
    {
        foreach (var customer in services.Save.Current.MirrorCustomers.ToList())
            ReturnCartItemsToShelves(customer, reason);
    }

    public void CleanupPersistedRuntimeCharacters()
    {
        RemoveAllRuntimeCustomerCharacters();
    }

    /// <summary>
    /// Before the game's own save, puts each hidden NPC's original invisibility and shadow flags
    /// back and records the name. Names that resolve to no NPC are skipped and not recorded, so the
    /// restore step will not touch them.
    /// </summary>
    public void StageHiddenNpcsForVanillaSave()
    {
        vanillaSaveStagedHiddenNpcs.Clear();
        foreach (var (realNpcName, state) in hiddenNpcs)
        {
            NPC? npc = Game1.getCharacterFromName(realNpcName, true, false);
            if (npc is null)
                continue;
            npc.IsInvisible = state.WasInvisible;
            npc.HideShadow = state.HadHiddenShadow;
            vanillaSaveStagedHiddenNpcs.Add(realNpcName);
        }
    }

    /// <summary>
    /// Undoes the staging after the save. A staged NPC that still backs an active mirror customer
    /// and is still tracked in hiddenNpcs is hidden again. Any other staged NPC is fully restored.
    /// Returns at once when nothing was staged.
    /// </summary>
    public void RestoreHiddenNpcsAfterVanillaSave()
    {
        if (vanillaSaveStagedHiddenNpcs.Count == 0)
            return;
        // Names of NPCs used by current mirror customers, with blank names dropped and matching
        // done case-insensitively.
        var activeNames = new HashSet<string>(
            services.Save.Current.MirrorCustomers
                .Select(customer => customer.RealNpcName)
                .Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.OrdinalIgnoreCase);
        // Iterates an array copy so the staged set can change during RestoreHiddenNpc calls
        // without breaking the loop.
        foreach (string realNpcName in vanillaSaveStagedHiddenNpcs.ToArray())
        {
            // Example: a staged NPC whose customer left during the save is not among activeNames,
            // so it is restored instead of re-hidden.
            if (!activeNames.Contains(realNpcName) || !hiddenNpcs.ContainsKey(realNpcName))
            {
                RestoreHiddenNpc(realNpcName);
                continue;
            }
            NPC? npc = Game1.getCharacterFromName(realNpcName, true, false);
            if (npc is not null)
            {
                npc.IsInvisible = true;
                npc.HideShadow = true;
            }
        }
        // The set is emptied so a second restore call returns early at the count check.
        vanillaSaveStagedHiddenNpcs.Clear();
    }

    /// <summary>
    /// Rebuilds the open-store session from scratch. ResetCustomerSession empties OpenStores, so
    /// the stores are copied first, each with NextCustomerTime set to the current time of day.
    /// </summary>
    public void RestartOpenStoreCustomerSession()
    {
        var openStores = services.Save.Current.OpenStores
            .Select(openStore => new OpenStoreState
            {
                LocationName = openStore.LocationName,
                OpenedDay = openStore.OpenedDay,
                NextCustomerTime = Game1.timeOfDay
            })
            .ToList();
        ResetCustomerSession();
        // Only stores whose location still passes CanOpenStoreInLocation come back; if none
        // qualify, IsStoreOpen ends false and the traffic day is not started.
        foreach (OpenStoreState openStore in openStores.Where(openStore => services.Store.CanOpenStoreInLocation(openStore.LocationName)))
            services.Save.Current.OpenStores.Add(openStore);
        services.Save.Current.IsStoreOpen = services.Save.Current.OpenStores.Count > 0;
        if (!services.Save.Current.IsStoreOpen)
            return;
        // The global NextCustomerTime mirrors the only store's time when exactly one is open and
        // is 0 when several are open, the same rule used when scheduling.
        services.Save.Current.NextCustomerTime = services.Save.Current.OpenStores.Count == 1 ? services.Save.Current.OpenStores[0].NextCustomerTime : 0;
        StartCustomerTrafficDay();
    }

    /// <summary>
    /// Closes all stores and clears the spawn timer and pause flag, but leaves customers and
    /// runtime caches untouched.
    /// </summary>
    public void RestOpenStoreCustomerSession()
    {
        services.Save.Current.OpenStores.Clear();
        services.Save.Current.IsStoreOpen = false;
        services.Save.Current.NextCustomerTime = 0;
        services.Save.Current.CustomerAutoSpawnPaused = false;
    }

    /// <summary>
    /// Does nothing when PickOpenStoreForSpawn yields no store.
    /// </summary>
    public void ScheduleNextCustomerSpawnFromNow()
    {
        if (PickOpenStoreForSpawn() is OpenStoreState openStore)
            ScheduleNextCustomerSpawnFromNow(openStore);
    }

    /// <summary>
    /// Sets one store's next spawn time from now. The behavior for the store's location is resolved
    /// first and then passed through the spawn effects, which may scale the interval.
    /// </summary>
    public void ScheduleNextCustomerSpawnFromNow(OpenStoreState openStore)
    {
        CustomerBehaviorDef behavior = ResolveCustomerBehavior(openStore.LocationName);
        CustomerSpawnTuning tuning = services.Effects.ApplyBeforeCustomerSpawn(behavior, new CustomerSpawnTuning
        {
            MaxActiveCustomers = behavior.MaxActiveCustomers,
            SpawnIntervalMultiplier = 1f
        });
        // Interval = config minutes × multiplier, with the multiplier floored at 0.01, rounded,
        // then floored at 5 minutes. Example: 10 minutes × 0.3 = 3, raised to 5; 10 × 1.5 = 15.
        int intervalMinutes = Math.Max(5, (int)MathF.Round(services.Config.CustomerSpawnIntervalMinutes * Math.Max(0.01f, tuning.SpawnIntervalMultiplier)));
        // Utility.ModifyTime adds minutes on the game's hhmm clock, so 1250 plus 15 gives 1305.
        openStore.NextCustomerTime = Utility.ModifyTime(Game1.timeOfDay, intervalMinutes);
        SaveData save = services.Save.Current;
        save.NextCustomerTime = save.OpenStores.Count == 1 ? save.OpenStores[0].NextCustomerTime : 0;
    }

    /// <summary>
    /// Runs the per-customer defaults and door-target repair only when needed. That is when the
    /// save object, the list reference, its count or the store index structure version differs from
    /// the last snapshot. It also runs when the list is unchanged but a due topology check finds a
    /// changed route fingerprint.
    /// </summary>
    private void NormalizeSavedCustomersIfNeeded()
    {
        SaveData save = services.Save.Current;
        List<MirrorCustomerState> customers = save.MirrorCustomers;
        long storeIndexVersion = services.ShopSimulation.StoreIndex.StructureVersion;
        bool customerListChanged = !ReferenceEquals(normalizedCustomerSave, save)
            || !ReferenceEquals(normalizedCustomerList, customers)
            || normalizedCustomerCount != customers.Count
            || normalizedCustomerStructureVersion != storeIndexVersion;
        // The topology scan is skipped when the list already changed, since a full normalization
        // follows anyway, and when the 60-tick validation interval has not yet elapsed.
        bool topologyChanged = !customerListChanged
            && services.WorldSimulationClock.Tick >= nextSavedCustomerTopologyValidationTick
            && HasSavedCustomerDoorTopologyChanged(customers);
        if (!customerListChanged && !topologyChanged)
            return;

        foreach (MirrorCustomerState customer in customers)
        {
            EnsureCustomerDefaults(customer);
            RepairCustomerDoorTarget(customer, null);
        }
        // Records the snapshot that the change test above compares against on the next call.
        normalizedCustomerSave = save;
        normalizedCustomerList = customers;
        normalizedCustomerCount = customers.Count;
        normalizedCustomerStructureVersion = storeIndexVersion;
        CaptureSavedCustomerDoorTopology(customers);
    }

    /// <summary>
    /// Pushes the next validation 60 ticks ahead before scanning, so an early true result still
    /// spaces out later checks.
    /// </summary>
    private bool HasSavedCustomerDoorTopologyChanged(List<MirrorCustomerState> customers)
    {
        nextSavedCustomerTopologyValidationTick = services.WorldSimulationClock.Tick + 60;
        savedCustomerTopologyLocationBuffer.Clear();
        foreach (MirrorCustomerState customer in customers)
        {
            // Each distinct non-blank location is checked once, using the shared buffer as a
            // seen-set.
            if (string.IsNullOrWhiteSpace(customer.LocationName) || !savedCustomerTopologyLocationBuffer.Add(customer.LocationName))
                continue;
            GameLocation? location = Game1.getLocationFromName(customer.LocationName);
            if (location is null)
                continue;
            ulong fingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
            // A location with no stored fingerprint counts as changed, as does a different one.
            // The scan stops at the first such location.
            if (!savedCustomerDoorTopologyFingerprints.TryGetValue(customer.LocationName, out ulong previous) || previous != fingerprint)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Stores fresh route fingerprints for every distinct customer location that resolves, and
    /// resets the 60-tick validation timer. Locations that do not resolve keep any earlier entry.
    /// </summary>
    private void CaptureSavedCustomerDoorTopology(List<MirrorCustomerState> customers)
    {
        nextSavedCustomerTopologyValidationTick = services.WorldSimulationClock.Tick + 60;
        savedCustomerTopologyLocationBuffer.Clear();
        foreach (MirrorCustomerState customer in customers)
        {
            if (string.IsNullOrWhiteSpace(customer.LocationName) || !savedCustomerTopologyLocationBuffer.Add(customer.LocationName))
                continue;
            GameLocation? location = Game1.getLocationFromName(customer.LocationName);
            if (location is not null)
                savedCustomerDoorTopologyFingerprints[customer.LocationName] = services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        }
    }

    /// <summary>
    /// Scheduled spawn at whichever store PickOpenStoreForSpawn chooses; returns false when none is
    /// open.
    /// </summary>
    public bool SpawnSingleCustomerIfPossible()
    {
        if (PickOpenStoreForSpawn() is not OpenStoreState openStore)
            return false;
        // The last argument is true here and false in the named-store overload below. It follows
        // whether the store was picked automatically, the same rule used in
        // TrySpawnCustomerFromNpc.
        return SpawnSingleCustomerFromRealNpc(PickRealNpc(openStore.LocationName), "scheduled", true, openStore.LocationName, null, true, true);
    }

    public bool SpawnSingleCustomerIfPossible(string storeLocationName)
    {
        return SpawnSingleCustomerFromRealNpc(PickRealNpc(storeLocationName), "scheduled", true, storeLocationName, null, true, false);
    }

    /// <summary>
    /// A null NPC returns false. A blank store name picks a store through PickOpenStoreForSpawn.
    /// Otherwise the name is matched case-insensitively against OpenStores, and no match returns
    /// false without trying to spawn.
    /// </summary>
    public bool TrySpawnCustomerFromNpc(NPC realNpc, string spawnReason, bool enforceCapacity = false, string? storeLocationName = null, CustomerNeedState? forcedNeed = null)
    {
        if (realNpc is null)
            return false;
        bool useCurrentStore = string.IsNullOrWhiteSpace(storeLocationName);
        OpenStoreState? openStore = useCurrentStore ? PickOpenStoreForSpawn() : services.Save.Current.OpenStores.FirstOrDefault(store => store.LocationName.Equals(storeLocationName, StringComparison.OrdinalIgnoreCase));
        return openStore is not null && SpawnSingleCustomerFromRealNpc(realNpc, spawnReason, enforceCapacity, openStore.LocationName, forcedNeed, true, useCurrentStore);
    }

    /// <summary>
    /// Debug spawn of one chosen NPC. A selector that finds nothing is logged with its reason.
    /// Capacity is not enforced.
    /// </summary>
    public bool SpawnCustomerFromNpcForDebug(string npcSelector)
    {
        EnsureDebugCustomerTestDay();
        if (!TryFindDebugCustomerNpc(npcSelector, out NPC? realNpc, out string reason))
        {
            services.Monitor.Log($"COS customer spawn npc failed: selector={npcSelector}, reason={reason}", LogLevel.Warn);
            return false;
        }
        if (PickOpenStoreForSpawn() is not OpenStoreState openStore)
            return false;
        return SpawnSingleCustomerFromRealNpc(realNpc, "debug-command", false, openStore.LocationName, null, true, true);
    }

    /// <summary>
    /// Prepares a clean manual debug run. If no location qualifies, it returns false before
    /// anything is reset. Otherwise it resets the session and debug results, invites potential
    /// customers, opens the store, pauses auto-spawn in both places, zeroes the timers and saves.
    /// </summary>
    public bool OpenStoreForManualCustomerDebug(string? requestedLocationName = null)
    {
        string locationName = ResolveManualDebugStoreLocation(requestedLocationName);
        if (string.IsNullOrWhiteSpace(locationName))
        {
            services.Monitor.Log($"COS customer manual debug open failed: requested={requestedLocationName ?? "<auto>"}, reason=no-location-with-sale-shelf-and-register", LogLevel.Warn);
            return false;
        }
        ResetCustomerSession();
        debugCustomerTestResults.Clear();
        debugStressSessions.Clear();
        activeDebugStressSessionId = 0;
        (int invitedAdded, int potentialNpcCount) = InviteAllPotentialCustomerNpcsForDebug();
        OpenStoreState openStore = services.Store.OpenStoreInLocation(locationName);
        openStore.NextCustomerTime = 0;
        SaveData save = services.Save.Current;
        save.CustomerAutoSpawnPaused = true;
        save.CustomerTraffic.SpawnPaused = true;
        save.CustomerTraffic.SpawnGapTimerSeconds = 0f;
        save.CustomerTraffic.LastSpawnSkipReason = "debug-manual-mode";
        save.NextCustomerTime = 0;
        services.Save.Save(false);
        services.Monitor.Log($"COS customer manual debug store opened: location={locationName}, day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, autoSpawnPaused={save.CustomerAutoSpawnPaused}, active={save.MirrorCustomers.Count}, invitedAdded={invitedAdded}, potentialNpc={potentialNpcCount}", LogLevel.Info);
        return true;
    }

    private string ResolveManualDebugStoreLocation(string? requestedLocationName)
    {
        // Candidates in priority order: the requested name, the current location, then store
        // branches, opened-store names (null-safe), store areas and shelf locations. Names are
        // trimmed and de-duplicated case-insensitively.
        IEnumerable<string?> candidates = new[]
        {
            requestedLocationName,
            Game1.currentLocation?.NameOrUniqueName
        }
            .Concat(services.Save.Current.StoreBranches.Select(branch => branch.LocationName))
            .Concat(services.Save.Current.OpenedStoreLocationNames ?? new List<string>())
            .Concat(services.Save.Current.StoreAreas.Select(area => area.LocationName))
            .Concat(services.Save.Current.Shelves.Select(shelf => shelf.LocationName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Evaluated lazily, so CanOpenStoreInLocation runs only until the first location passes;
        // an empty string means none did.
        return candidates.FirstOrDefault(name => services.Store.CanOpenStoreInLocation(name!)) ?? "";
    }

    /// <summary>
    /// Spawns the next untested eligible NPC, one at a time. It refuses while source-prewarm
    /// requests are pending or any customer is still active. When no untested NPC remains, it logs
    /// the pass, fail and pending totals and saves.
    /// </summary>
    public bool SpawnNextCustomerForDebug()
    {
        EnsureDebugCustomerTestDay();
        FinalizeOrphanedDebugCustomerTests();
        SaveData save = services.Save.Current;
        save.CustomerAutoSpawnPaused = true;
        if (pendingDebugSpawnRequests.Count > 0)
        {
            services.Monitor.Log($"COS customer next pending: sourcePrewarmPending={pendingDebugSpawnRequests.Count}", LogLevel.Info);
            return false;
        }
        if (save.MirrorCustomers.Count > 0)
        {
            services.Monitor.Log($"COS customer next blocked: reason=active-customer, active={save.MirrorCustomers.Count}, phases={string.Join(',', save.MirrorCustomers.Select(customer => $"{customer.RealNpcName}:{customer.Phase}"))}", LogLevel.Warn);
            return false;
        }
        if (PickOpenStoreForSpawn() is not OpenStoreState openStore)
        {
            services.Monitor.Log("COS customer next blocked: reason=no-open-store; run cos_debug_open in the prepared store first.", LogLevel.Warn);
            return false;
        }
        InviteAllPotentialCustomerNpcsForDebug();
        // An NPC is untested when it has neither a recorded test result nor a pending
        // source-prewarm request.
        NPC? nextNpc = GetDebugEligibleCustomerCandidates().FirstOrDefault(npc => !debugCustomerTestResults.ContainsKey(npc.Name) && !pendingDebugSpawnRequests.ContainsKey(npc.Name));
        if (nextNpc is null)
        {
            int pass = debugCustomerTestResults.Values.Count(result => result.Status == "pass");
            int fail = debugCustomerTestResults.Values.Count(result => result.Status == "fail");
            int pending = debugCustomerTestResults.Values.Count(result => result.Status == "pending");
            services.Monitor.Log($"COS customer next complete: attempted={debugCustomerTestResults.Count}, pass={pass}, fail={fail}, pending={pending}, no-untested-eligible-npc=True", pending == 0 ? LogLevel.Info : LogLevel.Warn);
            services.Save.Save(false);
            return false;
        }
        bool spawned = SpawnSingleCustomerFromRealNpc(nextNpc, "debug-next", false, openStore.LocationName, null, true, true);
        // The deferral flag is read right after the spawn call, so it is taken as describing that
        // attempt. Only a spawn that was neither made nor deferred is recorded as a failure.
        bool sourcePrewarmPending = !spawned && lastSpawnDeferredForSourcePrewarm;
        if (!spawned && !sourcePrewarmPending)
            RecordDebugSpawnFailure(nextNpc, "next-spawn-failed", 0);
        services.Monitor.Log($"COS customer next: npc={nextNpc.Name}, display={nextNpc.displayName}, spawned={spawned}, sourcePrewarmPending={sourcePrewarmPending}, status={(spawned ? "pending-full-lifecycle" : sourcePrewarmPending ? "pending-source-prewarm" : "fail")}, attempted={debugCustomerTestResults.Count}, remainingUntested={GetDebugEligibleCustomerCandidates().Count(npc => !debugCustomerTestResults.ContainsKey(npc.Name) && !pendingDebugSpawnRequests.ContainsKey(npc.Name))}", spawned || sourcePrewarmPending ? LogLevel.Info : LogLevel.Warn);
        return spawned;
    }

    /// <summary>
    /// Saves right away and discards the stress session id.
    /// </summary>
    public (int Requested, int Candidates, int Spawned, int SourcePrewarmPending, int Failed) SpawnCustomersForStressDebug(int requestedCount)
        => SpawnCustomersForStressDebug(requestedCount, saveImmediately: true, out _);

    /// <summary>
    /// Spawns many debug customers in one pass. A negative count means uncapped, so every eligible
    /// candidate is requested. Otherwise the count is clamped to 1–64. Examples: 0 becomes 1, 100
    /// becomes 64, and -1 with 30 candidates becomes 30.
    /// </summary>
    public (int Requested, int Candidates, int Spawned, int SourcePrewarmPending, int Failed) SpawnCustomersForStressDebug(int requestedCount, bool saveImmediately, out int stressSessionId)
    {
        EnsureDebugCustomerTestDay();
        stressSessionId = 0;
        bool uncapped = requestedCount < 0;
        int requested = uncapped ? 0 : Math.Clamp(requestedCount, 1, 64);
        SaveData save = services.Save.Current;
        save.CustomerAutoSpawnPaused = true;
        InviteAllPotentialCustomerNpcsForDebug();
        if (PickOpenStoreForSpawn() is not OpenStoreState openStore)
        {
            services.Monitor.Log("COS customer stress blocked: reason=no-open-store; run cos_debug_open in the prepared store first.", LogLevel.Warn);
            // With no open store, an uncapped request is reported as 0 requested.
            return (requested, 0, 0, 0, 0);
        }

        List<NPC> candidates = GetDebugEligibleCustomerCandidates().ToList();
        if (uncapped)
            requested = candidates.Count;
        // The session is created and registered before any spawn, so spawns made while it is
        // active can be tied to it through activeDebugStressSessionId.
        stressSessionId = ++nextDebugStressSessionId;
        var stressSession = new DebugStressLifecycleSession(stressSessionId, requested, candidates.Count, services.WorldSimulationClock.Tick);
        debugStressSessions[stressSessionId] = stressSession;
        int spawned = 0;
        int sourcePrewarmPending = 0;
        int failed = 0;
        var spawnedNames = new List<string>();
        var failedNames = new List<string>();
        Stopwatch spawnStopwatch = Stopwatch.StartNew();
        activeDebugStressSessionId = stressSessionId;
        try
        {
            foreach (NPC candidate in candidates)
            {
                // Failures do not count toward the target, so later candidates fill their place.
                // Example: requested 2, A fails, B spawns, C is deferred; the loop stops before D.
                if (spawned + sourcePrewarmPending >= requested)
                    break;
                bool spawnedNow = SpawnSingleCustomerFromRealNpc(candidate, "debug-stress", false, openStore.LocationName, null, saveImmediately, false);
                if (spawnedNow)
                {
                    spawned++;
                    spawnedNames.Add(candidate.Name);
                    continue;
                }
                if (lastSpawnDeferredForSourcePrewarm)
                {
                    sourcePrewarmPending++;
                    continue;
                }
                failed++;
                failedNames.Add(candidate.Name);
                RecordDebugSpawnFailure(candidate, "stress-spawn-failed", stressSessionId);
            }
        }
        finally { activeDebugStressSessionId = 0; }
        stressSession.Spawned = spawned;
        stressSession.SpawnFailed = failed;
        stressSession.SpawnLoopCompleted = true;
        // Each spawn gets the same saveImmediately flag, and the save here runs once after the
        // loop.
        if (saveImmediately)
            services.Save.Save(false);
        spawnStopwatch.Stop();
        // Warns whenever spawned plus deferred falls short of the requested count, for example
        // when eligible candidates run out.
        LogLevel level = spawned + sourcePrewarmPending == requested ? LogLevel.Info : LogLevel.Warn;
        services.Monitor.Log($"COS customer stress spawn complete: session={stressSessionId}, requested={requested}, eligible={candidates.Count}, spawned={spawned}, sourcePrewarmPending={sourcePrewarmPending}, spawnFailed={failed}, lifecyclePending={stressSession.PendingCustomerIds.Count}, elapsedMs={spawnStopwatch.ElapsedMilliseconds}, autoSpawnPaused={save.CustomerAutoSpawnPaused}, spawnedNpc={string.Join(',', spawnedNames)}, failedNpc={string.Join(',', failedNames)}", level);
        TryLogDebugStressLifecycleSummary(stressSession);
        return (requested, candidates.Count, spawned, sourcePrewarmPending, failed);
    }
}
