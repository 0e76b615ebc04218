/*
 * Runs the per-tick simulation of mirror customers: shopping, restaurant and leaving phases,
 * checkout identity validation, leaving-store transitions, and a diagnostic at the staff-break
 * boundaries. UpdateRuntimeCustomers is the entry point. It bails out unless the world clock is
 * advancing, copies the saved customer list into a reusable buffer, makes sure each saved customer
 * has a registered runtime NPC, and reconciles the restaurant and register queues. It then gives
 * each customer one update, starting at a rotating index: route maintenance, route driving and
 * then the handler for the current phase. State shared across these methods includes
 * runtimeCustomers (runtime NPCs keyed by customer id), liveCustomerIds (rebuilt each pass) and
 * hiddenNpcs; leaving transitions mark queues dirty so the next reconcile recomputes them.
 */
using System.Diagnostics;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Inventories;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Records every failed check as a short tag instead of stopping at the first one, so the
    /// summary lists all problems together; the customer is valid only when no tag was added. The
    /// checks cover a unique saved state, a resolvable real NPC owned by hiddenNpcs, a register in
    /// the customer's store, front-of-queue placement, a runtime NPC standing at its queue tile,
    /// and the WaitingForCheckout phase.
    /// </summary>
    public (bool Valid, string Summary) ValidateCheckoutCustomerIdentity(MirrorCustomerState customer)
    {
        var issues = new List<string>();
        var matchingStates = services.Save.Current.MirrorCustomers
            .Where(candidate => candidate.Id.Equals(customer.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // When the customer's RealNpcName is blank, the predicate rejects every candidate, so the
        // count is 0 and both real-name-active-count=0 and real-name-empty are reported.
        var activeRealNameStates = services.Save.Current.MirrorCustomers
            .Where(candidate => !string.IsNullOrWhiteSpace(customer.RealNpcName)
                && candidate.RealNpcName.Equals(customer.RealNpcName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var realNpc = string.IsNullOrWhiteSpace(customer.RealNpcName) ? null : Game1.getCharacterFromName(customer.RealNpcName, true, false);
        // A missing entry leaves runtimeNpc null, which is reported as runtime-npc-missing below.
        runtimeCustomers.TryGetValue(customer.Id, out var runtimeNpc);
        var expectedRuntimeName = GetRuntimeCustomerInternalName(customer);

        // Duplicate saved states sharing one id, compared case-insensitively, are flagged here as
        // well as a missing one.
        if (matchingStates.Count != 1)
        {
            issues.Add($"state-count={matchingStates.Count}");
        }

        if (activeRealNameStates.Count != 1)
        {
            issues.Add($"real-name-active-count={activeRealNameStates.Count}");
        }

        if (string.IsNullOrWhiteSpace(customer.RealNpcName))
        {
            issues.Add("real-name-empty");
        }
        else if (realNpc is null)
        {
            issues.Add("real-npc-not-found");
        }
        else if (!realNpc.Name.Equals(customer.RealNpcName, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"real-name-mismatch={realNpc.Name}");
        }

        if (IsHiredEmployeeNpcName(customer.RealNpcName))
        {
            issues.Add("real-npc-is-hired-employee");
        }

        // The blank check comes first so ContainsKey is never called with a null name.
        if (string.IsNullOrWhiteSpace(customer.RealNpcName) || !hiddenNpcs.ContainsKey(customer.RealNpcName))
        {
            issues.Add("real-npc-not-owned-by-hidden-state");
        }

        // The register is looked up only among the registers of the customer's own LocationName; a
        // blank register id skips the lookup and reports register-invalid with an empty value.
        var register = string.IsNullOrWhiteSpace(customer.RegisterInstanceId)
            ? null
            : services.Store.GetRegistersForLocation(customer.LocationName)
                .FirstOrDefault(candidate => candidate.InstanceId.Equals(customer.RegisterInstanceId, StringComparison.OrdinalIgnoreCase));
        if (register is null)
        {
            issues.Add($"register-invalid={customer.RegisterInstanceId}");
        }

        // Only the customer at the front of the queue (index 0) is allowed to check out.
        if (customer.RegisterQueueIndex != 0)
        {
            issues.Add($"queue-index={customer.RegisterQueueIndex}");
        }

        // Point.Zero marks "no queue tile", the same value BeginCustomerLeavingStore writes.
        // Otherwise the saved tile must equal the slot-0 tile the store computes for this
        // register.
        if (customer.RegisterQueueTile == Point.Zero)
        {
            issues.Add("queue-tile-zero");
        }
        else if (register is not null)
        {
            var expectedQueueTile = services.Store.GetRegisterQueueTile(register, 0);
            if (expectedQueueTile != customer.RegisterQueueTile)
            {
                issues.Add($"queue-tile-mismatch={customer.RegisterQueueTile}!={expectedQueueTile}");
            }
        }

        if (runtimeNpc is null)
        {
            issues.Add("runtime-npc-missing");
        }
        else
        {
            if (!runtimeNpc.Name.Equals(expectedRuntimeName, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add($"runtime-name-mismatch={runtimeNpc.Name}");
            }

            // The NPC must be in the store both by location name and by membership in that
            // location's characters list; an NPC whose currentLocation points at the store but is
            // absent from characters still fails.
            if (runtimeNpc.currentLocation is null
                || !runtimeNpc.currentLocation.NameOrUniqueName.Equals(customer.LocationName, StringComparison.OrdinalIgnoreCase)
                || !runtimeNpc.currentLocation.characters.Contains(runtimeNpc))
            {
                issues.Add($"runtime-not-in-store={runtimeNpc.currentLocation?.NameOrUniqueName ?? "null"}");
            }

            // Path completion is checked only when a queue tile is set. The tag records tile,
            // movement and controller state to show why the NPC is not yet ready.
            if (customer.RegisterQueueTile != Point.Zero && !HasCompletedPathToTile(runtimeNpc, customer.RegisterQueueTile))
            {
                issues.Add($"runtime-not-checkout-ready={runtimeNpc.TilePoint},moving={runtimeNpc.isMoving()},controller={(runtimeNpc.controller is null ? "none" : "active")}");
            }
        }

        if (customer.Phase != MirrorCustomerPhase.WaitingForCheckout)
        {
            issues.Add($"phase={customer.Phase}");
        }

        // The id is cut to at most 8 characters; for a 3-character id, Math.Min gives 3, so the
        // range never runs past the end.
        var summary = $"customerId={customer.Id[..Math.Min(8, customer.Id.Length)]}, "
            + $"realNpc={customer.RealNpcName}, resolvedReal={realNpc?.Name ?? "null"}, hiddenOwned={hiddenNpcs.ContainsKey(customer.RealNpcName)}, "
            + $"display={customer.DisplayName}, runtime={runtimeNpc?.Name ?? "null"}, expectedRuntime={expectedRuntimeName}, phase={customer.Phase}, "
            + $"store={customer.LocationName}, register={customer.RegisterInstanceId}, "
            + $"runtimeLoc={runtimeNpc?.currentLocation?.NameOrUniqueName ?? "null"}@{runtimeNpc?.TilePoint}, "
            + $"queue={customer.RegisterQueueIndex}@{customer.RegisterQueueTile}, issues={(issues.Count == 0 ? "none" : string.Join(',', issues))}";
        return (issues.Count == 0, summary);
    }

    /// <summary>
    /// Moves a customer out of any register queue into LeavingStore. The queue wait is captured
    /// while the register and queue fields still hold their values, since the lines below reset
    /// them.
    /// </summary>
    private void BeginCustomerLeavingStore(MirrorCustomerState customer)
    {
        services.Reviews.CaptureQueueWait(customer);
        MarkRegisterQueueDirty(customer.LocationName);
        if (services.Restaurant.IsRestaurantCustomer(customer))
        {
            MarkRestaurantQueueDirty(customer.LocationName, true);
        }
        customer.Phase = MirrorCustomerPhase.LeavingStore;
        customer.CheckoutReadyNotified = false;
        // These resets return the customer to the empty sentinels: blank register id, index -1,
        // Point.Zero tile and tick -1. Clearing CheckoutRunId means a later MarkRunLeaving with
        // the same run id no longer finds this customer.
        customer.RegisterInstanceId = "";
        customer.RegisterQueueIndex = -1;
        customer.RegisterQueueTile = Point.Zero;
        customer.QueuedAtRegisterTick = -1;
        customer.CheckoutRunId = "";
        ClearPath(customer, false);
    }

    /// <summary>
    /// Resolves the customer tied to a checkout run, comparing ids case-insensitively; an unknown
    /// run id does nothing. Cart items go back to the shelves before the phase change, and the
    /// queues are reconciled immediately so the remaining customers move up without waiting for the
    /// next pass.
    /// </summary>
    public void MarkRunLeaving(string runId)
    {
        var customer = services.Save.Current.MirrorCustomers
            .FirstOrDefault(candidate => candidate.CheckoutRunId.Equals(runId, StringComparison.OrdinalIgnoreCase));
        if (customer is not null)
        {
            ReturnCartItemsToShelves(customer, "checkout-run-left");
            BeginCustomerLeavingStore(customer);
            ReconcileRegisterQueues();
        }
    }

    /// <summary>
    /// Test helper that only marks the queue dirty, sets LeavingStore and clears the path. Unlike
    /// BeginCustomerLeavingStore, it leaves the register fields as they are and returns no cart
    /// items. Returns false when there is no customer.
    /// </summary>
    public bool ForceActiveCustomerLeavingForTest()
    {
        var customer = GetFirstCustomer();
        if (customer is null)
        {
            return false;
        }

        MarkRegisterQueueDirty(customer.LocationName);
        customer.Phase = MirrorCustomerPhase.LeavingStore;
        ClearPath(customer, false);
        return true;
    }

    /// <summary>
    /// Game time is in HHMM form; the window includes 1200 and excludes 1400, so 1350 is break time
    /// and 1400 is not.
    /// </summary>
    private bool IsStaffBreakTime()
    {
        return Game1.timeOfDay >= 1200 && Game1.timeOfDay < 1400;
    }

    /// <summary>
    /// Reads the set rebuilt by RefreshLiveCustomerIds instead of scanning the saved list on each
    /// lookup.
    /// </summary>
    private bool MirrorCustomersContainsId(string id)
    {
        return liveCustomerIds.Contains(id);
    }

    private void RefreshLiveCustomerIds()
    {
        liveCustomerIds.Clear();
        foreach (var customer in services.Save.Current.MirrorCustomers)
        {
            liveCustomerIds.Add(customer.Id);
        }
    }

    /// <summary>
    /// Advances every mirror customer by one pass. The outer finally logs the total time even on
    /// the empty-list return or when an exception escapes.
    /// </summary>
    public void UpdateRuntimeCustomers()
    {
        if (!services.WorldSimulationClock.IsAdvancing)
        {
            return;
        }

        updateAllStopwatch.Restart();
        var customerCount = 0;
        try
        {
            UpdateRouteWorkFrame();
            NormalizeSavedCustomersIfNeeded();
            // The id set is rebuilt after NormalizeSavedCustomersIfNeeded, so it reflects the
            // normalized list.
            RefreshLiveCustomerIds();
            LogCustomerTimeBoundaryIfNeeded();

            if (ShouldPrioritizeDeferredSourceRoutePrewarm())
            {
                UpdateSourceRoutePrewarm();
            }

            // The buffer is a separate list holding the same customer objects, so phase handlers
            // can add to or remove from MirrorCustomers during the pass without breaking this
            // iteration.
            customerUpdateBuffer.Clear();
            customerUpdateBuffer.AddRange(services.Save.Current.MirrorCustomers);
            var snapshot = customerUpdateBuffer;
            customerCount = snapshot.Count;
            // With no customers, the per-customer caches are cleared and source-route prewarming
            // still runs before returning.
            if (snapshot.Count == 0)
            {
                liveCustomerIds.Clear();
                customerPhaseWatches.Clear();
                UpdateSourceRoutePrewarm();
                return;
            }

            // Every customer gets a runtime NPC and registration before the queues are reconciled,
            // so the reconcile steps see the full set.
            foreach (var customerState in snapshot)
            {
                if (!runtimeCustomers.TryGetValue(customerState.Id, out var runtimeCustomer))
                {
                    runtimeCustomer = EnsureRuntimeCustomer(customerState, GetRealNpcCached(customerState.RealNpcName));
                }

                EnsureRuntimeCustomerRegistered(customerState, runtimeCustomer);
            }

            RefreshRestaurantQueueInvalidation();
            ReconcileDirtyRestaurantOrderQueues();
            ReconcileRegisterQueues();

            // Rotates which customer is updated first on each pass. The clamp handles a list that
            // shrank: a stored index of 7 with 5 customers starts at 4 and stores 0 for next time.
            // With 3 customers and a stored 1, the order is 1, 2, 0 and the next start is 2.
            var startIndex = Math.Clamp(nextCustomerUpdateStartIndex, 0, snapshot.Count - 1);
            nextCustomerUpdateStartIndex = (startIndex + 1) % snapshot.Count;

            for (var offset = 0; offset < snapshot.Count; offset++)
            {
                var customer = snapshot[(startIndex + offset) % snapshot.Count];
                // Skips customers that were removed earlier in this pass or that have no runtime
                // NPC.
                if (MirrorCustomersContainsId(customer.Id) && runtimeCustomers.TryGetValue(customer.Id, out var runtimeCustomer))
                {
                    perCustomerStopwatch.Restart();
                    var phaseBefore = customer.Phase;
                    // Starting phase, location and tile are kept for the slow-update log in the
                    // finally block.
                    var locationBefore = runtimeCustomer.currentLocation?.NameOrUniqueName ?? "null";
                    var tileBefore = runtimeCustomer.TilePoint;
                    var timing = default(CustomerUpdateTiming);
                    try
                    {
                        var stageStarted = Stopwatch.GetTimestamp();
                        UpdateRealNpcSnapshot(customer);
                        timing.SnapshotTicks = GetElapsedStopwatchTicks(stageStarted);

                        stageStarted = Stopwatch.GetTimestamp();
                        ClearStaleControllerAfterMapChange(customer, runtimeCustomer);
                        ValidateActiveCustomerRoute(customer, runtimeCustomer);
                        TrackCustomerRoutePositionIfChanged(customer, runtimeCustomer);
                        TryShowOutdoorCustomerGreeting(customer, runtimeCustomer);
                        TryShowOutdoorCustomerAmbientBubble(customer, runtimeCustomer);
                        KeepPathActive(customer, runtimeCustomer);
                        timing.MaintenanceTicks = GetElapsedStopwatchTicks(stageStarted);

                        stageStarted = Stopwatch.GetTimestamp();
                        // An outdoor return route in progress takes precedence; the offscreen path
                        // driver runs only when it does not.
                        var outdoorReturnDriveInProgress = DriveOutdoorReturnRoute(customer, runtimeCustomer);
                        if (!outdoorReturnDriveInProgress)
                        {
                            DriveOffscreenCustomerPath(customer, runtimeCustomer);
                        }
                        timing.RouteTicks = GetElapsedStopwatchTicks(stageStarted);
                        // While an offscreen route is active, the stall check and phase handler
                        // are skipped for this pass. The continue still runs the finally block
                        // below.
                        if (customer.OffscreenRouteActive)
                        {
                            stageStarted = Stopwatch.GetTimestamp();
                            TrackCustomerRoutePositionIfChanged(customer, runtimeCustomer);
                            timing.FinalTrackingTicks = GetElapsedStopwatchTicks(stageStarted);
                            continue;
                        }

                        // Stall detection is not applied while the outdoor return drive is moving
                        // the NPC.
                        if (!outdoorReturnDriveInProgress)
                        {
                            CheckRouteStall(customer, runtimeCustomer);
                        }

                        stageStarted = Stopwatch.GetTimestamp();
                        switch (customer.Phase)
                        {
                            case MirrorCustomerPhase.WalkingToStoreDoor:
                                UpdateWalkingToStoreDoor(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.Wandering:
                                UpdateWandering(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WalkingToShelf:
                                UpdateWalkingToShelf(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.InspectingShelf:
                                UpdateInspectingShelf(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WalkingToRegister:
                                UpdateWalkingToRegister(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WaitingForCheckout:
                                // This phase has no update method of its own. A customer still in
                                // the queue at index 0 receives the ready notification, which
                                // NotifyCheckoutReadyOnce sends at most once.
                                if (!TryAbandonCheckoutQueue(customer) && customer.RegisterQueueIndex == 0)
                                {
                                    NotifyCheckoutReadyOnce(customer);
                                }
                                break;
                            case MirrorCustomerPhase.WalkingToOrderCounter:
                                UpdateWalkingToOrderCounter(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WaitingToOrder:
                                UpdateWaitingToOrder(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WaitingForPickupPosition:
                                UpdateWaitingForPickupPosition(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WalkingToPickup:
                                UpdateWalkingToPickup(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WaitingForMeal:
                                UpdateWaitingForMeal(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.RestaurantTasting:
                                UpdateRestaurantTasting(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.RestaurantSettling:
                                UpdateRestaurantSettling(customer);
                                break;
                            case MirrorCustomerPhase.Leaving:
                            // Both leaving phases share one handler; phases with no case here get
                            // no phase work this pass.
                            case MirrorCustomerPhase.LeavingStore:
                                UpdateLeavingStore(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.WalkingOutFarm:
                                UpdateWalkingOutFarm(customer, runtimeCustomer);
                                break;
                            case MirrorCustomerPhase.ReturningToRealNpc:
                                UpdateReturningToRealNpc(customer, runtimeCustomer);
                                break;
                        }
                        timing.PhaseTicks = GetElapsedStopwatchTicks(stageStarted);

                        // Looked up again because the phase handler may have removed the customer
                        // or replaced its runtime NPC.
                        if (MirrorCustomersContainsId(customer.Id) && runtimeCustomers.TryGetValue(customer.Id, out var trackedRuntimeCustomer))
                        {
                            stageStarted = Stopwatch.GetTimestamp();
                            TrackCustomerRoutePositionIfChanged(customer, trackedRuntimeCustomer);
                            timing.FinalTrackingTicks = GetElapsedStopwatchTicks(stageStarted);
                        }
                    }
                    finally
                    {
                        // The timeout observation and slow-update log run even if a stage throws.
                        // The exception still leaves the loop, ending the pass for the remaining
                        // customers.
                        ObserveCustomerBehaviorTimeout(customer, runtimeCustomer);
                        LogCustomerUpdateIfSlow(
                            customer,
                            runtimeCustomer,
                            perCustomerStopwatch,
                            phaseBefore,
                            locationBefore,
                            tileBefore,
                            timing);
                    }
                }
            }
            // Prewarming runs at the end of every non-empty pass, and may also have run earlier
            // when it was prioritized.
            UpdateSourceRoutePrewarm();
        }
        finally
        {
            LogCustomerUpdateAllIfSlow(updateAllStopwatch, customerCount);
        }
    }

    /// <summary>
    /// Logs one store-by-store snapshot when the clock is exactly 1200 or 1400, the edges of the
    /// staff-break window.
    /// </summary>
    private void LogCustomerTimeBoundaryIfNeeded()
    {
        var timeOfDay = Game1.timeOfDay;
        if (timeOfDay != 1200 && timeOfDay != 1400)
        {
            return;
        }

        // Builds a per-day key that cannot collide because timeOfDay stays below 10000: day 30 at
        // 1200 gives 301200. Repeated ticks at the same time then log only once.
        var dayTime = Game1.Date.TotalDays * 10000 + timeOfDay;
        if (lastCustomerTimeBoundaryDiagnosticKey == dayTime)
        {
            return;
        }
        lastCustomerTimeBoundaryDiagnosticKey = dayTime;

        var save = services.Save.Current;
        var storeSummaries = new List<string>();
        var anomaly = false;
        foreach (var openStore in save.OpenStores.OrderBy(store => store.LocationName, StringComparer.OrdinalIgnoreCase))
        {
            var customers = save.MirrorCustomers
                .Where(customer => customer.LocationName.Equals(openStore.LocationName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var breakActive = services.Employees.IsStaffBreakActiveInLocation(openStore.LocationName);
            // Business customers exclude restaurant customers and anyone in the meal phases, which
            // are allowed to stay through the break.
            var businessCustomerCount = customers.Count(customer =>
                !services.Restaurant.IsRestaurantCustomer(customer)
                && customer.Phase != MirrorCustomerPhase.WaitingForMeal
                && customer.Phase != MirrorCustomerPhase.RestaurantTasting
                && customer.Phase != MirrorCustomerPhase.RestaurantSettling);
            // A break active at 1200 while business customers remain is flagged, as is a break
            // still active at 1400.
            if (timeOfDay == 1200 && breakActive && businessCustomerCount > 0)
            {
                anomaly = true;
            }
            if (timeOfDay == 1400 && breakActive)
            {
                anomaly = true;
            }

            var customerSummaries = new List<string>();
            // Sorted by real NPC name so the output is stable. When the runtime NPC is missing,
            // the saved route location and tile are used in place of the live ones.
            foreach (var customer in customers.OrderBy(customer => customer.RealNpcName, StringComparer.OrdinalIgnoreCase))
            {
                runtimeCustomers.TryGetValue(customer.Id, out var npc);
                customerSummaries.Add(string.Concat(
                    customer.RealNpcName,
                    "/",
                    customer.DisplayName,
                    "/",
                    npc?.Name ?? GetRuntimeCustomerInternalName(customer),
                    ':',
                    customer.Phase,
                    '@',
                    npc?.currentLocation?.NameOrUniqueName ?? customer.RouteLocationName,
                    '/',
                    npc?.TilePoint.ToString() ?? customer.RouteTile.ToString(),
                    ",cart=",
                    customer.Cart.Count,
                    ",target=",
                    GetActivePathTarget(customer),
                    ",failure=",
                    string.IsNullOrWhiteSpace(customer.LastRouteFailureReason) ? "none" : customer.LastRouteFailureReason));
            }

            storeSummaries.Add(string.Concat(
                openStore.LocationName,
                "[break=",
                breakActive,
                ",active=",
                customers.Count,
                ",business=",
                businessCustomerCount,
                ",phases=",
                string.Join(",", customers.GroupBy(customer => customer.Phase).Select(group => $"{group.Key}:{group.Count()}")),
                ",customers=",
                customerSummaries.Count == 0 ? "none" : string.Join('|', customerSummaries),
                ']'));
        }

        // Logs at Warn when any store showed an anomaly, otherwise at Info.
        services.Monitor.Log(
            $"COS customer time boundary: day={Game1.Date.TotalDays}, time={timeOfDay}, anomaly={anomaly}, " +
            $"autoSpawnPaused={save.CustomerAutoSpawnPaused}, trafficPaused={save.CustomerTraffic.SpawnPaused}, " +
            $"openStores={save.OpenStores.Count}, customers={save.MirrorCustomers.Count}, " +
            $"stores={(storeSummaries.Count == 0 ? "none" : string.Join(';', storeSummaries))}",
            anomaly ? LogLevel.Warn : LogLevel.Info);
    }

}
