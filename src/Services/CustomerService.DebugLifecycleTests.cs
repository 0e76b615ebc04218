/*
 * Tracks customers spawned for debugging through a lifecycle record per real NPC name, kept in
 * debugCustomerTestResults. A record starts as "pending" at spawn, collects milestone flags, and
 * is settled once as "pass" or "fail". Finalization checks the milestones in a fixed order and
 * takes the first one missing as the failure stage. Records tied to a stress session also remove
 * their customer id from that session's pending set, and the session summary is logged only after
 * everything in that session has settled. A debug command opens a store, pauses automatic traffic,
 * invites every potential customer NPC and spawns one customer.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Object = StardewValley.Object;
using StardewGameLocation = StardewValley.GameLocation;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Logs each eligible candidate, or every candidate when includeExcluded is set, with its
    /// stored test state, followed by a summary line.
    /// </summary>
    public void LogDebugCustomerCandidates(bool includeExcluded)
    {
        EnsureDebugCustomerTestDay();
        var npcs = GetPotentialDebugCustomerNpcs();
        int eligibleCount = 0;
        int hiredEmployeeExcludedCount = 0;
        foreach (var npc in npcs)
        {
            bool eligible = IsEligibleRealNpcCustomer(npc, out string reason);
            if (eligible)
                eligibleCount++;
            // Hired employees are counted before the skip below, so the summary can count NPCs
            // whose lines were never logged.
            if (IsHiredEmployeeNpcName(npc.Name))
                hiredEmployeeExcludedCount++;
            if (!eligible && !includeExcluded)
                continue;

            // An NPC with no stored record leaves testResult null, and its state is logged as
            // "untested".
            debugCustomerTestResults.TryGetValue(npc.Name, out var testResult);
            string testState = testResult == null ? "untested" : FormatDebugLifecycle(testResult);
            services.Monitor.Log(
                $"COS customer candidate: npc={npc.Name}, display={npc.displayName}, eligible={eligible}, reason={(eligible ? "ok" : reason)}, tested={testState}, failureDetail={testResult?.FailureDetail ?? "-"}, loc={npc.currentLocation?.NameOrUniqueName}@{npc.TilePoint}",
                LogLevel.Info);
        }

        // These counts cover every stored record, including NPCs that are not in the current
        // candidate list.
        int passCount = debugCustomerTestResults.Values.Count(result => result.Status == "pass");
        int failCount = debugCustomerTestResults.Values.Count(result => result.Status == "fail");
        int pendingCount = debugCustomerTestResults.Values.Count(result => result.Status == "pending");
        services.Monitor.Log(
            $"COS customer candidate summary: day={Game1.Date.TotalDays}, potential={npcs.Count}, eligible={eligibleCount}, hiredEmployeesExcluded={hiredEmployeeExcludedCount}, tested={debugCustomerTestResults.Count}, pass={passCount}, fail={failCount}, pending={pendingCount}, sourcePrewarmPending={pendingDebugSpawnRequests.Count}, active={services.Save.Current.MirrorCustomers.Count}, includeExcluded={includeExcluded}",
            LogLevel.Info);
    }

    /// <summary>
    /// Only acts when the spawn reason contains "debug", ignoring case (for example
    /// "debug-open-once"), and the customer has a real NPC name.
    /// </summary>
    private void RecordDebugCustomerSpawn(MirrorCustomerState customer, string spawnReason)
    {
        if (!spawnReason.Contains("debug", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(customer.RealNpcName))
        {
            return;
        }

        EnsureDebugCustomerTestDay();
        var lifecycle = new DebugCustomerLifecycleState
        {
            NpcName = customer.RealNpcName,
            DisplayName = customer.DisplayName,
            CustomerId = customer.Id,
            Mode = spawnReason,
            Status = "pending",
            Spawned = true,
            SpawnTick = services.WorldSimulationClock.Tick,
            RequiresFarmExit = Game1.getLocationFromName(customer.StoreExteriorLocationName) is Farm,
            StressSessionId = activeDebugStressSessionId
        };
        // A new spawn replaces any earlier record for the same NPC, including one that already
        // passed or failed.
        debugCustomerTestResults[customer.RealNpcName] = lifecycle;
        if (lifecycle.StressSessionId > 0
            && debugStressSessions.TryGetValue(lifecycle.StressSessionId, out var session))
        {
            // Registering the id here makes the stress summary wait until this customer's
            // lifecycle is finalized.
            session.PendingCustomerIds.Add(customer.Id);
        }
    }

    private void RecordDebugSpawnFailure(NPC npc, string reason, int stressSessionId)
    {
        // A positive stress session id labels the failure "debug-stress"; otherwise it is labelled
        // "debug-next".
        RecordDebugSpawnFailure(
            npc.Name,
            npc.displayName,
            reason,
            stressSessionId,
            stressSessionId > 0 ? "debug-stress" : "debug-next");
    }

    private void RecordDebugSpawnFailure(
        string npcName,
        string displayName,
        string reason,
        int stressSessionId,
        string mode)
    {
        // The record starts as "fail", so lookups that require "pending" never return it, and it
        // never enters a session's pending set.
        var lifecycle = new DebugCustomerLifecycleState
        {
            NpcName = npcName,
            DisplayName = displayName,
            Mode = mode,
            Status = "fail",
            FailureStage = "spawn",
            FailureDetail = reason,
            CompletedTick = services.WorldSimulationClock.Tick,
            StressSessionId = stressSessionId
        };
        debugCustomerTestResults[npcName] = lifecycle;
    }

    private DebugCustomerLifecycleState? GetDebugCustomerLifecycle(MirrorCustomerState customer)
    {
        // Returns the record only while it is pending and belongs to this exact customer id,
        // ignoring case. A stale record from an earlier spawn of the same NPC, or a record that is
        // already settled, is never changed.
        if (string.IsNullOrWhiteSpace(customer.RealNpcName)
            || !debugCustomerTestResults.TryGetValue(customer.RealNpcName, out var lifecycle)
            || lifecycle.Status != "pending"
            || !lifecycle.CustomerId.Equals(customer.Id, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return lifecycle;
    }

    public void RecordDebugCheckoutLifecycle(MirrorCustomerState customer, bool identityValid, string identityDetail, int total)
    {
        // Does nothing when no matching pending record exists.
        if (GetDebugCustomerLifecycle(customer) is { } lifecycle)
        {
            lifecycle.CheckoutCompleted = true;
            lifecycle.CheckoutIdentityValid = identityValid;
            lifecycle.CheckoutIdentityDetail = identityDetail;
            lifecycle.CheckoutTotal = total;
        }
    }

    private void FinalizeOrphanedDebugCustomerTests()
    {
        // Fails every pending record whose customer id no longer appears among the save's active
        // mirror customers.
        var activeIds = services.Save.Current.MirrorCustomers
            .Select(customer => customer.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var lifecycle in debugCustomerTestResults.Values
            .Where(result => result.Status == "pending" && !activeIds.Contains(result.CustomerId))
            .ToList())
        {
            FinalizeDebugLifecycleFailure(lifecycle, "runtime-state", "active customer state disappeared before restore");
        }
    }

    private void FailPendingDebugCustomerTests(string detail)
    {
        // Fails every record that is still pending with the stage "session-reset" and the given
        // detail.
        foreach (var lifecycle in debugCustomerTestResults.Values.Where(result => result.Status == "pending").ToList())
        {
            FinalizeDebugLifecycleFailure(lifecycle, "session-reset", detail);
        }
    }

    private void FinalizeDebugCustomerLifecycle(MirrorCustomerState customer, NPC runtimeNpc, bool realNpcRestored)
    {
        // Only a pending record that matches this customer is finalized. Any later call for the
        // same customer finds it settled and returns here.
        if (GetDebugCustomerLifecycle(customer) is not { } lifecycle)
        {
            return;
        }

        lifecycle.RealNpcRestored = realNpcRestored;
        // The return proof is computed before the stage checks, so its detail is logged on a pass
        // as well.
        lifecycle.ReturnRouteProven = IsDebugReturnCompletionProven(customer, runtimeNpc, out string returnDetail);
        lifecycle.ReturnDetail = returnDetail;

        string failureStage = "";
        string failureDetail = "";
        // The first milestone missing in this order becomes the failure stage. A completed service
        // visit stands in for purchase, checkout and checkout identity. For example: entered,
        // browsed, no purchase, service visit done, left store, no farm exit required, return
        // proven and NPC restored gives a pass.
        if (!lifecycle.EnteredStore)
        {
            failureStage = "enter-store";
            failureDetail = "runtime customer never completed store entry";
        }
        else if (!lifecycle.BrowsedShelf)
        {
            failureStage = "browse";
            failureDetail = "runtime customer never reached an exact shelf stand tile";
        }
        else if (!lifecycle.PurchasedItem && !lifecycle.ServiceVisitCompleted)
        {
            failureStage = "purchase";
            failureDetail = "runtime customer browsed but did not purchase";
        }
        else if (!lifecycle.CheckoutCompleted && !lifecycle.ServiceVisitCompleted)
        {
            failureStage = "checkout";
            failureDetail = "checkout settlement did not complete";
        }
        else if (!lifecycle.CheckoutIdentityValid && !lifecycle.ServiceVisitCompleted)
        {
            failureStage = "checkout-identity";
            failureDetail = lifecycle.CheckoutIdentityDetail;
        }
        else if (!lifecycle.LeftStore)
        {
            failureStage = "leave-store";
            failureDetail = "runtime customer never completed the store-door warp";
        }
        else if (lifecycle.RequiresFarmExit && !lifecycle.ExitedFarm)
        {
            failureStage = "farm-exit";
            failureDetail = "runtime customer did not reach the farm exit";
        }
        else if (!lifecycle.ReturnRouteProven)
        {
            failureStage = "return-route";
            failureDetail = returnDetail;
        }
        else if (!lifecycle.RealNpcRestored)
        {
            failureStage = "restore-real-npc";
            failureDetail = "hidden real NPC state was not released";
        }

        lifecycle.CompletedTick = services.WorldSimulationClock.Tick;
        // An empty failure stage means every check above succeeded.
        lifecycle.Status = string.IsNullOrWhiteSpace(failureStage) ? "pass" : "fail";
        lifecycle.FailureStage = failureStage;
        lifecycle.FailureDetail = failureDetail;
        services.Monitor.Log(
            $"COS customer lifecycle result: npc={lifecycle.NpcName}, display={lifecycle.DisplayName}, customerId={lifecycle.CustomerId[..Math.Min(8, lifecycle.CustomerId.Length)]}, mode={lifecycle.Mode}, status={lifecycle.Status}, failureStage={(string.IsNullOrWhiteSpace(failureStage) ? "none" : failureStage)}, elapsedTicks={Math.Max(0, lifecycle.CompletedTick - lifecycle.SpawnTick)}, milestones={FormatDebugLifecycle(lifecycle)}, return={returnDetail}",
            lifecycle.Status == "pass" ? LogLevel.Info : LogLevel.Error);
        CompleteDebugStressLifecycle(lifecycle);
    }

    private void FinalizeDebugLifecycleFailure(
        DebugCustomerLifecycleState lifecycle,
        string stage,
        string detail)
    {
        // Records that are already settled are left unchanged. This keeps a pass or fail from
        // being overwritten and releases the stress session only once.
        if (lifecycle.Status != "pending")
        {
            return;
        }
        lifecycle.Status = "fail";
        lifecycle.FailureStage = stage;
        lifecycle.FailureDetail = detail;
        lifecycle.CompletedTick = services.WorldSimulationClock.Tick;
        services.Monitor.Log(
            $"COS customer lifecycle result: npc={lifecycle.NpcName}, display={lifecycle.DisplayName}, customerId={lifecycle.CustomerId}, mode={lifecycle.Mode}, status=fail, failureStage={stage}, detail={detail}, milestones={FormatDebugLifecycle(lifecycle)}",
            LogLevel.Error);
        CompleteDebugStressLifecycle(lifecycle);
    }

    private bool IsDebugReturnCompletionProven(
        MirrorCustomerState customer,
        NPC runtimeNpc,
        out string detail)
    {
        // Proof requires the ReturningToRealNpc phase and a non-null runtime location. Otherwise
        // the detail records the phase and the position, and the result is false.
        if (customer.Phase != MirrorCustomerPhase.ReturningToRealNpc
            || runtimeNpc.currentLocation == null)
        {
            detail = $"phase={customer.Phase},loc={runtimeNpc.currentLocation?.NameOrUniqueName ?? "null"}@{runtimeNpc.TilePoint}";
            return false;
        }

        // The lookup covers villagers only and excludes event actors.
        NPC realTarget = Game1.getCharacterFromName(customer.RealNpcName, mustBeVillager: true, includeEventActors: false);
        // First proof: the runtime NPC is in the same location as the real NPC, at a Distance of
        // at most 1 tile.
        if (realTarget?.currentLocation != null
            && runtimeNpc.currentLocation == realTarget.currentLocation
            && Distance(runtimeNpc.TilePoint, realTarget.TilePoint) <= 1)
        {
            detail = $"real-target={realTarget.currentLocation.NameOrUniqueName}@{realTarget.TilePoint},runtime={runtimeNpc.TilePoint}";
            return true;
        }

        // Second proof: the runtime NPC is in the return anchor location, matched by name ignoring
        // case, within 1 tile of the anchor. A Point.Zero anchor is treated as unset.
        if (!string.IsNullOrWhiteSpace(customer.ReturnAnchorLocationName)
            && customer.ReturnAnchorTile != Point.Zero
            && runtimeNpc.currentLocation.NameOrUniqueName.Equals(customer.ReturnAnchorLocationName, StringComparison.OrdinalIgnoreCase)
            && Distance(runtimeNpc.TilePoint, customer.ReturnAnchorTile) <= 1)
        {
            detail = $"return-anchor={customer.ReturnAnchorLocationName}@{customer.ReturnAnchorTile},runtime={runtimeNpc.TilePoint}";
            return true;
        }

        detail = $"unproven runtime={runtimeNpc.currentLocation.NameOrUniqueName}@{runtimeNpc.TilePoint},real={realTarget?.currentLocation?.NameOrUniqueName ?? "null"}@{realTarget?.TilePoint},anchor={customer.ReturnAnchorLocationName}@{customer.ReturnAnchorTile}";
        return false;
    }

    private void CompleteDebugStressLifecycle(DebugCustomerLifecycleState lifecycle)
    {
        // Records with no positive session id, or whose session is unknown, have nothing to
        // release.
        if (lifecycle.StressSessionId <= 0
            || !debugStressSessions.TryGetValue(lifecycle.StressSessionId, out var session))
        {
            return;
        }

        session.PendingCustomerIds.Remove(lifecycle.CustomerId);
        TryLogDebugStressLifecycleSummary(session);
    }

    private void TryLogDebugStressLifecycleSummary(DebugStressLifecycleSession session)
    {
        // The summary is logged at most once, and only after the spawn loop has finished, no
        // source prewarm is pending and every spawned customer has settled.
        if (session.SummaryLogged
            || !session.SpawnLoopCompleted
            || session.PendingPrewarmCount > 0
            || session.PendingCustomerIds.Count > 0)
        {
            return;
        }

        var sessionResults = debugCustomerTestResults.Values
            .Where(result => result.StressSessionId == session.Id)
            .ToList();
        int pass = sessionResults.Count(result => result.Status == "pass");
        int fail = sessionResults.Count(result => result.Status == "fail");
        // Failure stages are grouped with counts, for example "browse:2,checkout:1". A blank stage
        // is counted as "unknown".
        string failureStages = string.Join(
            ',',
            sessionResults
                .Where(result => result.Status == "fail")
                .GroupBy(result => string.IsNullOrWhiteSpace(result.FailureStage) ? "unknown" : result.FailureStage)
                .Select(group => $"{group.Key}:{group.Count()}"));
        session.SummaryLogged = true;
        services.Monitor.Log(
            $"COS customer stress lifecycle summary: session={session.Id}, requested={session.Requested}, eligible={session.Eligible}, spawned={session.Spawned}, sourcePrewarmPending={session.PendingPrewarmCount}, spawnFailed={session.SpawnFailed}, completed={pass + fail}, pass={pass}, fail={fail}, pending=0, elapsedTicks={Math.Max(0, services.WorldSimulationClock.Tick - session.StartedTick)}, failureStages={(string.IsNullOrWhiteSpace(failureStages) ? "none" : failureStages)}",
            fail == 0 && pass == session.Spawned ? LogLevel.Info : LogLevel.Warn);
    }

    private string FormatDebugLifecycle(DebugCustomerLifecycleState lifecycle)
    {
        // Farm exit is shown as "n/a" when the record does not require it, so a false value is
        // never mistaken for a failure.
        return $"{lifecycle.Status}:stage={(string.IsNullOrWhiteSpace(lifecycle.FailureStage) ? "-" : lifecycle.FailureStage)},spawn={lifecycle.Spawned},enter={lifecycle.EnteredStore},browse={lifecycle.BrowsedShelf},purchase={lifecycle.PurchasedItem},service={lifecycle.ServiceVisitCompleted},checkout={lifecycle.CheckoutCompleted},checkoutTotal={lifecycle.CheckoutTotal},identity={lifecycle.CheckoutIdentityValid},leave={lifecycle.LeftStore},farmExit={(lifecycle.RequiresFarmExit ? lifecycle.ExitedFarm.ToString() : "n/a")},return={lifecycle.ReturnRouteProven},restore={lifecycle.RealNpcRestored}";
    }

     public bool OpenStoreAndSpawnSingleCustomerForDebug(string npcSelector)
     {
        // The stopwatch and outcome feed the slow-operation log in the finally block. An early
        // return or an exception leaves the outcome as "unknown".
        var timer = Stopwatch.StartNew();
        var save = services.Save.Current;
        var selectorLabel = string.IsNullOrWhiteSpace(npcSelector) ? "<random>" : npcSelector.Trim();
        string outcome = "unknown";
        try
        {
            // The customer session is reset before the store is opened.
            ResetCustomerSession();
            var location = ResolveManualDebugStoreLocation("");
            // Returns false without opening anything when no location is resolved or the store
            // service refuses the location.
            if (string.IsNullOrWhiteSpace(location) || !services.Store.CanOpenStoreInLocation(location))
            {
                services.Monitor.Log($"COS customer debug open-once failed: selector={selectorLabel}, reason=no-openable-debug-location, playerLocation={Game1.currentLocation?.NameOrUniqueName ?? "none"}", LogLevel.Warn);
                return false;
            }

            var openedStore = services.Store.OpenStoreInLocation(location);
            // Zeroing NextCustomerTime and pausing automatic spawning leave this debug spawn as
            // the only arrival.
            openedStore.NextCustomerTime = 0;
            save.CustomerAutoSpawnPaused = true;
            save.CustomerTraffic.SpawnPaused = true;
            save.CustomerTraffic.SpawnGapTimerSeconds = 0f;
            save.CustomerTraffic.LastSpawnSkipReason = "debug-manual-mode";

            // Every potential customer is invited before the spawn, so an NPC that was not invited
            // can still be selected.
            InviteAllPotentialCustomerNpcsForDebug();

            bool spawned;
            // A blank selector lets PickRealNpc choose the NPC. Otherwise the named NPC must be
            // found, or the method logs the skip reason and spawns nothing.
            if (string.IsNullOrWhiteSpace(npcSelector))
            {
                NPC npc = PickRealNpc(location);
                spawned = SpawnSingleCustomerFromRealNpc(npc, "debug-open-once", false, location, null, true, false);
            }
            else
            {
                if (!TryFindDebugCustomerNpc(npcSelector, out NPC selectedNpc, out string skipReason))
                {
                    spawned = false;
                    services.Monitor.Log($"COS customer debug open-once failed: selector={selectorLabel}, reason={skipReason}", LogLevel.Warn);
                }
                else
                {
                    spawned = SpawnSingleCustomerFromRealNpc(selectedNpc, "debug-open-once", false, location, null, true, false);
                }
            }

            // The pause flags are set again after the spawn call, so the save always leaves this
            // method with automatic spawning paused and the save-level timer at zero, whichever
            // path ran.
            save.CustomerAutoSpawnPaused = true;
            save.CustomerTraffic.SpawnPaused = true;
            save.NextCustomerTime = 0;

            outcome = $"spawned={spawned}";
            services.Monitor.Log($"COS customer debug open-once: selector={selectorLabel}, spawned={spawned}, autoSpawnPaused={save.CustomerAutoSpawnPaused}, open={save.IsStoreOpen}", spawned ? LogLevel.Info : LogLevel.Warn);
            return spawned;
        }
        finally
        {
            LogCustomerOperationIfSlow(
                "customer-debug-open-once",
                timer,
                $"selector={selectorLabel}, outcome={outcome}, active={save.MirrorCustomers.Count}, paused={save.CustomerAutoSpawnPaused}");
        }
     }

    public (int Added, int TotalPotential) InviteAllPotentialCustomerNpcsForDebug()
    {
        // Potential customers are deduplicated by name ignoring case, trimmed, stripped of blank
        // names and sorted ignoring case.
        var potentialNames = Utility.getAllVillagers()
            .Where(npc => IsPotentialRealNpcCustomer(npc, out _))
            .GroupBy(npc => npc.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var progress = services.ProgressScopes.GetForViewer(null);
        int added = 0;
        foreach (string npcName in potentialNames)
        {
            // Only names that are not already invited, ignoring case, are added and counted.
            if (!progress.InvitedCustomerNpcNames.Contains(npcName, StringComparer.OrdinalIgnoreCase))
            {
                progress.InvitedCustomerNpcNames.Add(npcName);
                added++;
            }
        }

        // The whole list is rewritten trimmed, without blanks and distinct ignoring case, so
        // earlier entries such as "X" and " x " collapse into one.
        progress.InvitedCustomerNpcNames = progress.InvitedCustomerNpcNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Returns the number of names newly added and the number of potential customers found.
        return (added, potentialNames.Count);
    }
}

public sealed partial class CustomerService
{
    private string GetReturnAnchorLocationName(CustomerRouteSource? routeSource)
    {
        // An empty string is returned when there is no route source.
        return routeSource?.Location.NameOrUniqueName ?? "";
    }
}
