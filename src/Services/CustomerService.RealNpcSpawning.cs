/*
 * Spawns shop customers as saved mirror records with a runtime character, and picks which waiting
 * customer a register checks out next. A mirror can stand in for a real villager, who is hidden
 * while the mirror shops; with no villager, the player is used only to look up routes. Spawning
 * runs a chain of guard checks (store open, capacity, shelf, location, route anchor, tiles, cached
 * source route), and each failed check logs and returns false. Only after every check passes is
 * the mirror added to the save and the live-id set, and a failed placement removes it again. Both
 * checkout methods reconcile register queues first and take the front-of-queue customer with the
 * earliest queue tick.
 */
using Microsoft.Xna.Framework;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Returns true only when the mirror is recorded, placed and counted. A forcedNeed gives the
    /// customer a ready-made order, a store assignment and a purchase limit; without it the order
    /// and need start empty. A null realNpc gives a generic display name and empty real-NPC fields.
    /// </summary>
    private bool SpawnSingleCustomerFromRealNpc(
        NPC? realNpc,
        string spawnReason,
        bool enforceCapacity,
        string storeLocationName,
        CustomerNeedState? forcedNeed = null,
        bool saveImmediately = true,
        bool advanceStoreRotationOnSuccess = false)
    {
        // Reset on every call so the flag describes only this attempt; the prewarm-deferral branch
        // is the only place that sets it true.
        lastSpawnDeferredForSourcePrewarm = false;
        var save = services.Save.Current;
        var behaviorDef = ResolveCustomerBehavior(storeLocationName);

        // A blank store name counts the same as a closed store.
        if (string.IsNullOrWhiteSpace(storeLocationName) || !services.Store.IsStoreOpenInLocation(storeLocationName))
        {
            services.Monitor.Log($"COS customer spawn blocked: reason=store-closed, request={spawnReason}, store={storeLocationName}", LogLevel.Warn);
            return false;
        }

        var openStoreCapacity = ResolveOpenStoreCustomerCapacity();
        // Capacity applies only when enforceCapacity is set, and uses >=, so with capacity 4 and 4
        // active mirrors a fifth is blocked.
        if (enforceCapacity && save.MirrorCustomers.Count >= openStoreCapacity)
        {
            services.Monitor.Log($"COS customer spawn blocked: reason=capacity, request={spawnReason}, active={save.MirrorCustomers.Count}, max={openStoreCapacity}", LogLevel.Trace);
            return false;
        }

        // The shelf only has to exist, and after this check it is used only in log text.
        var shelf = services.Store.GetPlacedShelves(storeLocationName).FirstOrDefault();
        if (shelf is null)
        {
            services.Monitor.Log($"COS customer spawn blocked: reason=no-placed-shelf, request={spawnReason}, store={storeLocationName}", LogLevel.Warn);
            return false;
        }

        // If the name does not resolve, the player's current location is used, so this is null
        // only when both are missing.
        var storeLocation = Game1.getLocationFromName(storeLocationName) ?? Game1.currentLocation;
        if (storeLocation is null)
        {
            services.Monitor.Log($"COS customer spawn blocked: reason=no-store-location, request={spawnReason}, shelfLocation={shelf.LocationName}, store={storeLocationName}", LogLevel.Warn);
            return false;
        }

        if (!TryGetStoreRouteAnchor(storeLocation.NameOrUniqueName, out var storeRouteAnchor))
        {
            services.Monitor.Log($"COS customer spawn blocked: reason=no-exterior-route-anchor, store={storeLocation.NameOrUniqueName}", LogLevel.Error);
            return false;
        }

        var order = forcedNeed is null ? new CustomerOrderState() : CreateForcedOrder(forcedNeed);
        var need = forcedNeed ?? new CustomerNeedState();
        // The cast lets ?? join NPC and Farmer as Character, so the player can route the
        // interior-door lookup when there is no villager.
        var routingNpc = realNpc ?? (Character)Game1.player;
        var interiorDoorTile = GetInteriorDoorTile(storeLocation, routingNpc, storeRouteAnchor.ExteriorLocation.NameOrUniqueName);
        var registerTile = GetRegisterTile(storeLocation.NameOrUniqueName);
        var storeExteriorDoorTile = storeRouteAnchor.StoreExteriorDoor;
        var farmEntryTile = storeRouteAnchor.FarmEntry;

        // Point.Zero means "not found" for every tile here. Because && binds tighter than ||, a
        // missing farm entry blocks the spawn only when the anchor is a farm.
        if (interiorDoorTile == Point.Zero || registerTile == Point.Zero || storeExteriorDoorTile == Point.Zero || storeRouteAnchor.IsFarm && farmEntryTile == Point.Zero)
        {
            services.Monitor.Log(
                $"COS customer spawn blocked: interiorDoor={interiorDoorTile}, register={registerTile}, exterior={storeRouteAnchor.ExteriorLocation.NameOrUniqueName}@{storeExteriorDoorTile}, farmEntry={farmEntryTile}, store={storeLocation.NameOrUniqueName}",
                LogLevel.Error);
            return false;
        }

        CustomerRouteSource? sourceRoute = null;
        // Spawning never computes a source route here; it uses a cached route only. On a miss it
        // queues a prewarm, re-queues debug requests with the same arguments so they can run
        // later, and returns false.
        if (realNpc is not null)
        {
            if (TryGetCachedSourceRoute(realNpc, storeRouteAnchor, out var cachedSourceRoute))
            {
                sourceRoute = cachedSourceRoute;
                services.Monitor.Log($"COS customer source route cache hit: request={spawnReason}, realNpc={realNpc.Name}, source={realNpc.currentLocation?.NameOrUniqueName}@{realNpc.TilePoint}, spawn={cachedSourceRoute.Location.NameOrUniqueName}@{cachedSourceRoute.Tile}, reason={cachedSourceRoute.Reason}", LogLevel.Trace);
            }
            else
            {
                EnqueueSourceRoutePrewarm(realNpc, storeRouteAnchor, "spawn-deferred");
                lastSpawnDeferredForSourcePrewarm = true;
                if (spawnReason.Contains("debug", StringComparison.OrdinalIgnoreCase))
                    QueuePendingDebugSpawn(realNpc, spawnReason, enforceCapacity, storeLocation.NameOrUniqueName, forcedNeed, saveImmediately, advanceStoreRotationOnSuccess);
                services.Monitor.Log($"COS customer spawn deferred for source-chain prewarm: request={spawnReason}, realNpc={realNpc.Name}, source={realNpc.currentLocation?.NameOrUniqueName}@{realNpc.TilePoint}, routeWork=source-chain, lod={GetSourceRouteLod(realNpc)}, reason=no-cache", LogLevel.Trace);
                return false;
            }

            // Covers a cache hit that still gave no route.
            if (sourceRoute is null)
            {
                services.Monitor.Log($"COS customer spawn blocked: request={spawnReason}, realNpc={realNpc.Name}, source={realNpc.currentLocation?.NameOrUniqueName}@{realNpc.TilePoint}, reason=no-source-route-cache", LogLevel.Warn);
                return false;
            }
        }
        var mirror = new MirrorCustomerState
        {
            DisplayName = realNpc?.displayName ?? I18n.Get("customer.mirror_name"),
            RealNpcName = realNpc?.Name ?? "",
            RealNpcLocationName = realNpc?.currentLocation?.NameOrUniqueName ?? "",
            RealNpcTile = realNpc?.TilePoint ?? Point.Zero,
            ReturnAnchorLocationName = GetReturnAnchorLocationName(sourceRoute),
            ReturnAnchorTile = sourceRoute?.Tile ?? Point.Zero,
            ReturnAnchorReason = sourceRoute?.Reason ?? "",
            LocationName = storeLocation.NameOrUniqueName,
            TargetOwnerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(storeLocation.NameOrUniqueName),
            DoorTile = interiorDoorTile,
            StoreExteriorLocationName = storeRouteAnchor.ExteriorLocation.NameOrUniqueName,
            FarmEntryTile = farmEntryTile,
            StoreExteriorDoorTile = storeExteriorDoorTile,
            RegisterTile = registerTile,
            BehaviorId = behaviorDef.Id,
            BehaviorSnapshot = CloneBehavior(behaviorDef),
            Order = order,
            Need = need,
            ProjectedOrderLineIndex = order.ActiveLineIndex,
            DemandProfileId = forcedNeed?.DemandProfileId ?? "",
            DemandGroupId = forcedNeed?.DemandGroupId ?? "",
            MaxPurchaseCount = forcedNeed?.MaxPurchaseCount ?? 0,
            CurrentDemandPurchaseCount = 0,
            VisitPurchaseLimit = forcedNeed is null ? 0 : Math.Clamp(order.Lines.Sum(line => Math.Max(1, line.TargetQuantity)), 1, 100),
            Phase = MirrorCustomerPhase.WalkingToStoreDoor
        };

        // A forced order is tied to this store at once and the store is marked visited. The
        // starting intent uses the active line's product form, or an empty form when there is no
        // active line.
        if (forcedNeed is not null)
        {
            mirror.OrderAssignedLocationName = storeLocation.NameOrUniqueName;
            mirror.VisitedStoreLocationNames.Add(storeLocation.NameOrUniqueName);
            var activeLine = services.ShopProfiles.GetActiveLine(order);
            services.ShopSimulation.InitializeCustomer(
                mirror,
                services.ShopSimulation.CreateIntent(
                    need,
                    "forced-order",
                    activeLine?.ProductForm ?? ""));
        }

        // The mirror is registered and the villager hidden before placement, so a failed placement
        // below has to undo all three.
        save.MirrorCustomers.Add(mirror);
        liveCustomerIds.Add(mirror.Id);
        if (realNpc is not null)
            HideRealNpc(realNpc);

        var ensureStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var runtime = EnsureRuntimeCustomer(mirror, realNpc);
        LogCustomerSpawnStageIfSlow("spawn:ensure-runtime", ensureStopwatch, $"request={spawnReason}, realNpc={mirror.RealNpcName}, runtime={runtime.Name}");
        var placeStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var spawnTile = PlaceCustomerAtRouteSource(runtime, mirror, realNpc, sourceRoute);
        LogCustomerSpawnStageIfSlow("spawn:place-runtime", placeStopwatch, $"request={spawnReason}, realNpc={mirror.RealNpcName}, source={sourceRoute?.Location.NameOrUniqueName}@{sourceRoute?.Tile}, spawn={runtime.currentLocation?.NameOrUniqueName}@{spawnTile}");
        // A placement result of Point.Zero means failure. The rollback removes the mirror from the
        // save, the live ids, the runtime map and every location, then unhides the villager.
        if (spawnTile == Point.Zero)
        {
            save.MirrorCustomers.Remove(mirror);
            liveCustomerIds.Remove(mirror.Id);
            runtimeCustomers.Remove(mirror.Id);
            RemoveRuntimeCustomerFromAllLocations(runtime);
            if (realNpc is not null)
                RestoreHiddenNpc(realNpc.Name);
            services.Monitor.Log($"COS customer spawn failed after route preflight: request={spawnReason}, realNpc={mirror.RealNpcName}, source={mirror.RealNpcLocationName}@{mirror.RealNpcTile}", LogLevel.Warn);
            return false;
        }
        // The return plan is captured only after placement succeeds, since it uses the placed
        // mirror.
        if (realNpc is not null)
            CaptureReturnSourceRoutePlan(realNpc, storeRouteAnchor, mirror);
        var usedCachedSourceOffscreenRoute = realNpc is not null && TryStartCachedSourceOffscreenRoute(realNpc, storeRouteAnchor, mirror, runtime);
        // The ledger records the count before and after, for example 4 to 5. A reason containing
        // "debug" in any case is tagged Debug; any other reason is tagged TrafficSimulation.
        save.CustomerTraffic.GeneratedCustomerCount++;
        services.Ledger.Append(
            "traffic.generated_customers",
            GameplayScope.Day,
            save.CustomerTraffic.Day.ToString(),
            save.CustomerTraffic.GeneratedCustomerCount - 1,
            save.CustomerTraffic.GeneratedCustomerCount,
            new GameplayChangeSource(spawnReason, spawnReason.Contains("debug", StringComparison.OrdinalIgnoreCase) ? GameplayChangeSourceType.Debug : GameplayChangeSourceType.TrafficSimulation, CustomerId: mirror.Id),
            "customer-spawned");
        // A walk is started here only when no cached offscreen route took over and the runtime
        // already stands in the store's exterior location. Its target is the resolved start tile,
        // or the exterior door when none is found.
        if (!usedCachedSourceOffscreenRoute && ReferenceEquals(runtime.currentLocation, storeRouteAnchor.ExteriorLocation))
        {
            var exteriorWalkStart = ResolveStoreExteriorWalkStartTile(mirror, runtime);
            EnsurePath(
                mirror,
                runtime,
                exteriorWalkStart == Point.Zero ? mirror.StoreExteriorDoorTile : exteriorWalkStart,
                MirrorCustomerPhase.WalkingToStoreDoor);
        }

        services.Monitor.Log($"COS customer spawn debug: request={spawnReason}, selectedNpc={mirror.RealNpcName}, display={mirror.DisplayName}, runtime={runtime.Name}, source={mirror.RouteLocationName}@{mirror.RouteTile}, spawn={runtime.currentLocation?.NameOrUniqueName}@{spawnTile}, store={mirror.LocationName}, phase={mirror.Phase}", LogLevel.Info);
        services.Monitor.Log($"COS customer spawned: id={mirror.Id[..8]}, realNpc={mirror.RealNpcName}, demand={mirror.DemandProfileId}/{mirror.DemandGroupId}, need={mirror.Need.TargetCategory}, intent={mirror.CurrentIntent?.SourceId}, queued={string.Join(',', mirror.Memory.PendingIntents.Select(intent => intent.SourceId))}, source={mirror.RouteLocationName}@{spawnTile}, exterior={storeRouteAnchor.ExteriorLocation.NameOrUniqueName}@{storeExteriorDoorTile}, farmEntry={farmEntryTile}, store={mirror.LocationName}, register={registerTile}", LogLevel.Info);
        RecordDebugCustomerSpawn(mirror, spawnReason);
        // The store rotation advances only on a successful spawn.
        if (advanceStoreRotationOnSuccess)
            CommitCustomerStoreRotation(mirror.LocationName);

        // Callers that spawn in batches can pass false and save once afterward.
        if (saveImmediately)
            services.Save.Save();
        return true;
    }

    /// <summary>
    /// Only focuses the checkout HUD on a customer and completes nothing. Only the main player
    /// reconciles queues; other players use the queue indices as they stand. Candidates must be at
    /// the front of the queue, in the player's current location, and able to start a HUD checkout.
    /// A negative tick sorts last, so ticks 120, -1 and 80 give 80 first and -1 last, and ties
    /// break on Id ignoring case.
    /// </summary>
    public bool TryOpenWaitingCheckout(bool showEmptyMessage = true)
    {
        if (Context.IsMainPlayer)
            ReconcileRegisterQueues();

        var currentLocation = Game1.currentLocation?.NameOrUniqueName ?? "";
        var waiting = services.Save.Current.MirrorCustomers
            .Where(candidate =>
                candidate.Phase == MirrorCustomerPhase.WaitingForCheckout &&
                candidate.RegisterQueueIndex == 0 &&
                candidate.LocationName.Equals(currentLocation, StringComparison.OrdinalIgnoreCase) &&
                CanStartHudCheckout(candidate))
            .OrderBy(candidate => candidate.QueuedAtRegisterTick < 0 ? int.MaxValue : candidate.QueuedAtRegisterTick)
            .ThenBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (waiting is null)
        {
            if (showEmptyMessage)
                Game1.addHUDMessage(new HUDMessage(I18n.Get("customer.no_pending_checkout"), HUDMessage.error_type));
            return false;
        }

        UI.CustomerCheckoutHud.FocusCheckout(waiting.Id);
        return true;
    }

    /// <summary>
    /// Runs only for the main player and, unlike the HUD path, checks neither location nor HUD
    /// eligibility. A customer with no valid register is sent away with a failure reason and the
    /// queue is reconciled again. On success the checkout is paid, shown, and the customer leaves.
    /// Reconciling then moves the next customer to the front before the save.
    /// </summary>
    public bool TryCompleteWaitingCheckoutAutomatically(bool showEmptyMessage = false)
    {
        if (!Context.IsMainPlayer)
            return false;

        ReconcileRegisterQueues();
        var waiting = services.Save.Current.MirrorCustomers
            .Where(candidate =>
                candidate.Phase == MirrorCustomerPhase.WaitingForCheckout &&
                candidate.RegisterQueueIndex == 0)
            .OrderBy(candidate => candidate.QueuedAtRegisterTick < 0 ? int.MaxValue : candidate.QueuedAtRegisterTick)
            .ThenBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (waiting is null)
        {
            if (showEmptyMessage)
                Game1.addHUDMessage(new HUDMessage(I18n.Get("customer.no_pending_checkout"), HUDMessage.error_type));
            return false;
        }

        if (!HasValidRegisterBinding(waiting))
        {
            waiting.LastRouteFailureReason = "register-missing-before-checkout";
            BeginCustomerLeavingStore(waiting);
            ReconcileRegisterQueues();
            return false;
        }

        var reward = services.Checkout.FinishCustomerCheckout(waiting);
        Game1.addHUDMessage(new HUDMessage(I18n.Get("customer.checkout_done", new { amount = reward }), HUDMessage.newQuest_type));
        BeginCustomerLeavingStore(waiting);
        ReconcileRegisterQueues();
        services.Save.Save();
        return true;
    }
}
