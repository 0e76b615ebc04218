/*
 * Moves a mirror customer through the in-store phases: choosing a demand target while wandering,
 * walking to and inspecting a shelf, joining a register queue and leaving, plus an optional hop to
 * another branch of the same owner. Everything runs on the shared MirrorCustomerState. Each Update
 * method handles one phase, and when it moves on it sets state.Phase and clears the path. A hop
 * has two steps. TryBeginCrossStoreContinuation or PrepareShopContinuationAfterCheckout raises
 * ContinueShoppingAfterStoreExit, and once the NPC is outside the store, UpdateLeavingStore calls
 * TryContinueShoppingAfterStoreExit. That method rebinds the state to the store
 * FindNextCompatibleStore picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Returns the lowest-numbered qualifying branch, or null. A branch qualifies if it is open and
    /// spawnable, is not the current store, has not been visited, is not on a staff break and has
    /// the same owner as the customer's target. Ties in branch number are broken by name. For
    /// example, if branches 3 and 1 both qualify, branch 1 is returned. A qualifying store with no
    /// branch record sorts after both.
    /// </summary>
    private OpenStoreState? FindNextCompatibleStore(MirrorCustomerState state)
    {
        // A null visited list counts as empty. The case-insensitive set makes "Shop" and "shop"
        // the same location.
        var visited = (state.VisitedStoreLocationNames ?? new List<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return GetSpawnableOpenStores()
            .Where(store => !store.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase))
            .Where(store => !visited.Contains(store.LocationName))
            .Where(store => !IsStorePausedForStaffBreak(store))
            .Where(store => services.ProgressScopes.GetBranchOwnerPlayerId(
                store.LocationName,
                null) == state.TargetOwnerPlayerId)
            .Where(store => state.RefreshOrderAtNextStore
                ? services.ShopProfiles.GetCustomerPool(store.LocationName, "InStore").Count > 0
                : services.ShopProfiles.CanContinueOrderInBranch(store.LocationName, state.Order))
            .OrderBy(store => services.Save.Current.StoreBranches.FirstOrDefault(branch =>
                branch.LocationName.Equals(store.LocationName, StringComparison.OrdinalIgnoreCase))?.BranchNumber
                ?? int.MaxValue)
            .ThenBy(store => store.LocationName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Starts a hop only if the order still has an active line and some compatible store exists.
    /// The store switch itself happens later, in TryContinueShoppingAfterStoreExit, after the
    /// customer has walked out. On false, the state is left untouched.
    /// </summary>
    private bool TryBeginCrossStoreContinuation(MirrorCustomerState state)
    {
        if (services.ShopProfiles.GetActiveLine(state.Order) == null || FindNextCompatibleStore(state) == null)
            return false;

        state.ContinueShoppingAfterStoreExit = true;
        state.Phase = MirrorCustomerPhase.LeavingStore;
        state.LastDecisionReason = "continue-order-at-next-branch";
        ClearPath(state);
        return true;
    }

    /// <summary>
    /// Runs once the NPC is outside the store location. It looks the next store up again because
    /// availability may have changed since the hop was decided. Any failure clears the continuation
    /// flag, so the caller falls back to a normal exit.
    /// </summary>
    private bool TryContinueShoppingAfterStoreExit(MirrorCustomerState state, NPC npc)
    {
        if (!state.ContinueShoppingAfterStoreExit)
            return false;

        var nextStore = FindNextCompatibleStore(state);
        GameLocation nextLocation;
        StoreRouteAnchor nextAnchor;
        // The assignments inside the condition run only while the earlier checks pass. Code below
        // this branch therefore sees a found store, a loaded location and a route anchor.
        if (nextStore == null
            || (nextLocation = Game1.getLocationFromName(nextStore.LocationName)) == null
            || !TryGetStoreRouteAnchor(nextStore.LocationName, out nextAnchor))
        {
            state.ContinueShoppingAfterStoreExit = false;
            return false;
        }

        var nextDoor = GetInteriorDoorTile(nextLocation, npc, nextAnchor.ExteriorLocation.NameOrUniqueName);
        var nextRegister = GetRegisterTile(nextStore.LocationName);
        // Point.Zero means the tile was not found. A missing door, register or exterior door
        // abandons the hop.
        if (nextDoor == Point.Zero || nextRegister == Point.Zero || nextAnchor.StoreExteriorDoor == Point.Zero)
        {
            state.ContinueShoppingAfterStoreExit = false;
            return false;
        }

        // Durable progress lives in the persistent ShoppingOrder. Transient route,
        // shelf, and register references always restart on the next store.
        state.LocationName = nextStore.LocationName;
        // Each refreshed-order hop spends one store from the seafood chain budget, never going
        // below zero. For example, 2 remaining becomes 1 here.
        if (state.RefreshOrderAtNextStore)
        {
            state.SeafoodContinuationStoresRemaining = Math.Max(
                0,
                state.SeafoodContinuationStoresRemaining - 1);
        }

        state.TargetOwnerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(
            nextStore.LocationName,
            null);
        state.DoorTile = nextDoor;
        state.RegisterTile = nextRegister;
        state.StoreExteriorLocationName = nextAnchor.ExteriorLocation.NameOrUniqueName;
        state.StoreExteriorDoorTile = nextAnchor.StoreExteriorDoor;
        state.FarmEntryTile = nextAnchor.FarmEntry;
        state.ContinueShoppingAfterStoreExit = false;
        // Shelf memory refers to the previous store's shelves, so it is emptied before the new
        // visit.
        state.RouteMemory.VisitedShelfIds.Clear();
        state.RouteMemory.VisitedShelfItemKeys.Clear();
        state.TargetShelfInstanceId = "";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetAreaId = "";
        state.ReservedStandTile = Point.Zero;
        state.TargetShelfStandTile = Point.Zero;
        state.TargetShelfInteractTile = Point.Zero;
        state.RegisterInstanceId = "";
        // -1 marks "not in any register queue". UpdateWalkingToRegister checks for it.
        state.RegisterQueueIndex = -1;
        state.RegisterQueueTile = Point.Zero;
        // Resetting these flags makes UpdateWandering announce the demand again in the new store.
        state.DemandSpeechShown = false;
        state.IndoorNeedShown = false;
        state.Phase = MirrorCustomerPhase.WalkingToStoreDoor;
        ClearPath(state);
        ResetRouteStall(state);
        // Records the current outdoor position as the start of the new route, for stall tracking.
        TrackCustomerRoutePosition(state, npc);
        return true;
    }

    /// <summary>
    /// Decides after checkout whether a seafood-temperature chain sends the customer to another
    /// store. Example: checkout at A returns a count of 2, so the chain starts with 2. The hop to B
    /// leaves 1, and since 1 is above zero, checkout at B continues the chain. The hop to C leaves
    /// 0, and checkout at C ends the chain.
    /// </summary>
    public void PrepareShopContinuationAfterCheckout(MirrorCustomerState state)
    {
        if (state.SeafoodContinuationChainActive)
        {
            if (state.SeafoodContinuationStoresRemaining <= 0)
            {
                state.SeafoodContinuationChainActive = false;
                state.ContinueShoppingAfterStoreExit = false;
                state.RefreshOrderAtNextStore = false;
                return;
            }
        }
        else
        {
            // The chain length depends on the current store and what is in the cart. A value of
            // zero or less means no chain.
            var freshStartCount = services.ShopProfiles.GetSeafoodContinuationStoreCount(
                state.LocationName,
                state.Cart);
            if (freshStartCount <= 0)
                return; // Ordinary purchases keep the regular no-store-hop behavior.
            state.SeafoodContinuationChainActive = true;
            state.SeafoodContinuationStoresRemaining = freshStartCount;
        }

        // This must be set before FindNextCompatibleStore, because the store filter changes with
        // it.
        state.RefreshOrderAtNextStore = true;
        // With no store to go to, the whole chain state is reset so nothing is left half-set.
        if (FindNextCompatibleStore(state) == null)
        {
            state.SeafoodContinuationChainActive = false;
            state.SeafoodContinuationStoresRemaining = 0;
            state.RefreshOrderAtNextStore = false;
            state.ContinueShoppingAfterStoreExit = false;
            return;
        }
        state.ContinueShoppingAfterStoreExit = true;
        state.LastDecisionReason = "seafood-temperature-store-continuation";
    }

    // ==================== Layer 6: Wander / Buy / Checkout inside store ====================

    private void UpdateWandering(MirrorCustomerState state, NPC npc)
    {
        state.Memory ??= new CustomerMemory();
        // Flags.Remove returns true only if the flag was present, so each shop-rule request is
        // used up once. The refund flag is only looked at together with a leave request.
        if (state.Memory.Flags.Remove("shop-rule.request-leave"))
        {
            if (state.Memory.Flags.Remove("shop-rule.refund-basket"))
            {
                ReturnCartItemsToShelves(state, "shop-rule-request-leave");
            }

            state.Phase = MirrorCustomerPhase.LeavingStore;
            ClearPath(state);
            return;
        }

        if (state.Memory.Flags.Remove("shop-rule.request-checkout"))
        {
            // A checkout request with an empty cart, or with no queue slot available, turns into
            // leaving.
            state.Phase = state.Cart.Count > 0 && TryEnterOrWaitForRegisterQueue(state, npc)
                ? MirrorCustomerPhase.WalkingToRegister
                : MirrorCustomerPhase.LeavingStore;
            ClearPath(state);
            return;
        }

        TrySynchronizeActiveOrderProjection(state);

        // The demand is revealed once per store visit. Effects are applied before the bubble text
        // is built, so they can change what is said.
        if (!state.DemandSpeechShown)
        {
            services.Effects.ApplyBeforeCustomerDemandReveal(state);
            QueueCustomerBubble(state, npc, GetNeedText(state));
            state.DemandSpeechShown = true;
        }

        // Once a visit, after the demand is out, a placed stocked claw machine is tried first.
        if (!state.TriedClawMachineAfterDemand && npc.currentLocation != null
            && services.Store.GetPlacedClawMachines(npc.currentLocation.NameOrUniqueName).Count > 0)
            state.ClawMachineVisitPending = true;

        // While any claw machine stands in the room and no route to it works, the customer waits
        // here each tick. The pending flag is dropped only when no machines remain.
        if (state.ClawMachineVisitPending)
        {
            if (TryRouteToClawMachineAfterDemand(state, npc))
            {
                state.Phase = MirrorCustomerPhase.WalkingToShelf;
                ClearPath(state);
                return;
            }

            if (npc.currentLocation != null
                && services.Store.GetPlacedClawMachines(npc.currentLocation.NameOrUniqueName).Count > 0)
            {
                state.LastDecisionReason = "waiting-for-claw-front-stand";
                return;
            }

            state.ClawMachineVisitPending = false;
        }

        // -1 means no cooldown. Otherwise the customer does nothing until the retry tick comes.
        if (state.NextDemandShelfRetryTick >= 0
            && services.WorldSimulationClock.Tick < state.NextDemandShelfRetryTick)
        {
            return;
        }

        if (TryPickDemandTarget(state, npc, out var target, out var targetSelectionStatus))
        {
            // A successful pick cancels any cooldown.
            state.NextDemandShelfRetryTick = -1;
            SetShelfTarget(state, target);
            state.Phase = MirrorCustomerPhase.WalkingToShelf;
            ClearPath(state, true);
            return;
        }

        // Example: a block at tick 1000 with an Id hash mod 30 of 7 retries at 1037, while
        // Deferred retries at 1001. The hash spreads blocked customers across 30 to 59 ticks so
        // they do not all retry on the same tick.
        if (targetSelectionStatus is DemandTargetSelectionStatus.TemporarilyBlocked
            or DemandTargetSelectionStatus.Deferred)
        {
            // Only real stock/path conflicts are cached. Deferred is a route-probe
            // result rather than evidence that the shelf is unreachable (for example a
            // turn-limited multi-store hop proof), so it retries on the next tick.
            state.NextDemandShelfRetryTick = targetSelectionStatus == DemandTargetSelectionStatus.Deferred
                ? services.WorldSimulationClock.Tick + 1
                : services.WorldSimulationClock.Tick + 30
                + (int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(state.Id)
                    % (uint)Math.Max(1, 30));
            state.LastDecisionReason = "waiting-for-matching-shelf-stand";
            state.LastRouteFailureReason = targetSelectionStatus == DemandTargetSelectionStatus.Deferred
                ? "matching-demand-route-probe-deferred"
                : "matching-demand-stock-temporarily-unreachable";
            // The stall counter is reset because waiting here is intended, not a stuck route.
            ResetRouteStall(state);
            return;
        }
        else if (targetSelectionStatus == DemandTargetSelectionStatus.StaticUnreachable)
        {
            // A statically unreachable target sets no cooldown. It falls through to a store hop,
            // the order's other lines, forced intents and the fallbacks below.
            state.LastDecisionReason = "matching-demand-stock-statically-unreachable";
            state.LastRouteFailureReason = "matching-demand-stock-statically-unreachable";
        }

        if (TryBeginCrossStoreContinuation(state))
            return;

        // Moving to another order line keeps the customer in Wandering, so the next update picks a
        // target for that line.
        if (services.ShopProfiles.GetActiveLine(state.Order) != null
            && TryAdvanceShopOrder(state, true))
        {
            state.LastDecisionReason = "shop-order-line-unavailable";
            return;
        }

        // A forced add-on that found nothing is looked for again until its MaxAttempts are used;
        // then Skip goes on to the next forced intent and Checkout to the register.
        var failedIntent = state.CurrentIntent;
        // AttemptCount is raised before the comparison. With MaxAttempts 3, the first and second
        // failures wait 30 ticks and retry, and the third goes on.
        if (failedIntent?.IsForced == true && ++failedIntent.AttemptCount < failedIntent.MaxAttempts)
        {
            state.NextDemandShelfRetryTick = services.WorldSimulationClock.Tick + 30;
            return;
        }

        // A forced intent with the Checkout policy skips activating any other intent and goes
        // straight to the register or browse logic.
        if ((failedIntent?.IsForced != true || failedIntent.FailurePolicy != IntentFailurePolicy.Checkout)
            && (TryActivateForcedIntent(state) || TryActivateQueuedEntertainmentIntent(state)))
        {
            ClearPath(state);
            return;
        }

        if (state.Cart.Count > 0)
        {
            // If no queue slot is available, control falls through to LeavingStore.
            if (TryEnterOrWaitForRegisterQueue(state, npc))
                return;
        }
        else
        {
            if (TryPickFallbackBrowseShelfTarget(state, npc, out var fallback))
            {
                SetShelfTarget(state, fallback);
                state.Phase = MirrorCustomerPhase.WalkingToShelf;
                ClearPath(state);
                return;
            }

            // Empty shelves are still browsed through a normal shelf visit.
            if (TryPickEmptyShelfBrowseTarget(state, npc, out var emptyBrowse))
            {
                SetShelfTarget(state, emptyBrowse);
                state.Phase = MirrorCustomerPhase.WalkingToShelf;
                ClearPath(state);
                return;
            }

            // A customer leaving with an empty cart and nothing to browse has the configured
            // LeaveWithoutPurchase amount added to satisfaction.
            state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.LeaveWithoutPurchase;
        }

        state.Phase = MirrorCustomerPhase.LeavingStore;
        ClearPath(state);
    }

    private void UpdateWalkingToShelf(MirrorCustomerState state, NPC npc)
    {
        // An invalid target is cleared completely and the customer goes back to Wandering.
        // Reservations are invalidated so the held stand tile can be given out again.
        if (!IsCurrentShelfTargetValid(state, npc))
        {
            state.TargetShelfInstanceId = "";
            state.ShelfTile = Point.Zero;
            state.TargetShelfStandTile = Point.Zero;
            state.ReservedStandTile = Point.Zero;
            state.TargetShelfInteractTile = Point.Zero;
            state.TargetBatchId = "";
            state.TargetItemId = "";
            state.TargetVisitKind = "Purchase";
            state.TargetItemScore = 0;
            state.InspectEmoteShown = false;
            state.HasArrivedAtShelfStand = false;
            state.Phase = MirrorCustomerPhase.Wandering;
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        // The reserved stand tile is preferred. The shelf tile is used only when no stand tile was
        // set.
        var destination = state.TargetShelfStandTile == Point.Zero
            ? state.ShelfTile
            : state.TargetShelfStandTile;
        if (!EnsurePath(state, npc, destination, MirrorCustomerPhase.WalkingToShelf))
        {
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingToShelf);
            return;
        }

        // Until the NPC stands on the destination, this phase just lets the path run.
        if (!HasCompletedPathToTile(npc, destination))
            return;

        AlignCustomerToTileCenter(npc, destination);
        ClearPath(state);
        state.Phase = MirrorCustomerPhase.InspectingShelf;
        state.HasArrivedAtShelfStand = true;
        var debugState = GetDebugCustomerLifecycle(state);
        if (debugState != null)
            debugState.BrowsedShelf = true;
        state.InspectEmoteShown = false;
        // The arrival tick starts the inspect timer that UpdateInspectingShelf measures.
        state.ShelfArrivalTick = services.WorldSimulationClock.Tick;
        if (TryGetShelfById(state.TargetShelfInstanceId, out var arrivedShelf) && arrivedShelf != null)
        {
            services.Effects.ApplyBeforeShelfInspect(state, arrivedShelf);
            services.ShopSimulation.Publish(ShopEventType.CustomerReachedShelf, state, arrivedShelf, state.TargetItemId, 0);
        }
        ForceFaceDirection(npc, GetFacingTowardShelf(state, npc));
    }

    private void UpdateInspectingShelf(MirrorCustomerState state, NPC npc)
    {
        // If the customer has been pushed off the stand, or never marked arrival, they walk back
        // first.
        if (!state.HasArrivedAtShelfStand || !HasCompletedPathToTile(npc,
                state.TargetShelfStandTile == Point.Zero ? state.ShelfTile : state.TargetShelfStandTile))
        {
            state.Phase = MirrorCustomerPhase.WalkingToShelf;
            ClearPath(state);
            return;
        }

        if (!state.InspectEmoteShown)
        {
            npc.doEmote(CustomerInspectEmoteId, true);
            state.InspectEmoteShown = true;
        }

        // The snapshot's InspectTicks can lengthen the wait but never shorten it. For a shelf,
        // InspectTicks 90 gives 120 and 200 gives 200.
        var inspectDelay = state.TargetVisitKind.Equals("ClawMachine", StringComparison.OrdinalIgnoreCase)
            ? ClawMachineInspectDelayTicks
            : 120;
        var requiredInspectTicks = Math.Max(
            inspectDelay,
            state.BehaviorSnapshot.InspectTicks);
        if (services.WorldSimulationClock.Tick - state.ShelfArrivalTick < requiredInspectTicks)
            return;

        var shelf = services.Save.Current.Shelves.FirstOrDefault(candidate => candidate.InstanceId == state.TargetShelfInstanceId);
        // The shelf was removed while the customer inspected it, so they return to Wandering.
        if (shelf == null)
        {
            state.Phase = MirrorCustomerPhase.Wandering;
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        // The visit is recorded once per shelf id, ignoring case.
        if (!state.RouteMemory.VisitedShelfIds.Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase))
            state.RouteMemory.VisitedShelfIds.Add(shelf.InstanceId);
        if (!string.IsNullOrWhiteSpace(state.TargetAreaId))
            state.ReviewVisit.VisitedZonedShelf = true;
        services.ShopSimulation.RecordShelfVisit(state, shelf);

        // NoStock and NoMatch visits may begin a hop. Both end in LeavingStore either way, and the
        // continuation flag decides what happens outside.
        if (state.TargetVisitKind.Equals("NoStock", StringComparison.OrdinalIgnoreCase))
        {
            state.RejectionVisitCount++;
            state.LastDecisionReason = "no-stock-in-store";
            QueueCustomerBubble(state, npc, GetShoppingText(
                "customer.reject.empty_store",
                null));
            TryBeginCrossStoreContinuation(state);
            state.Phase = MirrorCustomerPhase.LeavingStore;
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        if (state.TargetVisitKind.Equals("NoMatch", StringComparison.OrdinalIgnoreCase))
        {
            state.RejectionVisitCount++;
            state.LastDecisionReason = "no-demand-stock-in-store";
            QueueCustomerBubble(state, npc, GetShoppingText(
                "customer.reject.no_demand_item",
                new { category = GetCategoryName(state.Need.TargetCategory) }));
            TryBeginCrossStoreContinuation(state);
            state.Phase = MirrorCustomerPhase.LeavingStore;
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        if (state.TargetVisitKind.Equals("Entertainment", StringComparison.OrdinalIgnoreCase))
        {
            ResolveEntertainmentVisit(state, npc, shelf);
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            services.Save.Save(false);
            return;
        }

        if (state.TargetVisitKind.Equals("AntiqueVisit", StringComparison.OrdinalIgnoreCase))
        {
            ResolveAntiqueVisit(state, npc, shelf);
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            services.Save.Save(false);
            return;
        }

        if (state.TargetVisitKind.Equals("ClawMachine", StringComparison.OrdinalIgnoreCase))
        {
            ResolveClawMachineVisit(state, npc, shelf);
            ClearPath(state);
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        // added is how many items went into the cart. chosenSpeech may hold a line to say even
        // when nothing was added.
        var added = TryBuyTargetItemAtCurrentShelf(state, out var chosenSpeech);

        if (added > 0)
        {
            state.HasSelectedGoods = true;
            var purchasedState = GetDebugCustomerLifecycle(state);
            if (purchasedState != null)
                purchasedState.PurchasedItem = true;
            if (!string.IsNullOrWhiteSpace(chosenSpeech))
                QueueCustomerBubble(state, npc, chosenSpeech);
            services.EmployeeDialogue.OnCustomerPurchased(state.LocationName);
            // The limit counts completed purchases, so the item just bought is included.
            var reachedLimit = state.Memory.CompletedPurchaseCount >= GetCustomerPurchaseLimit(state);
            var orderLine = services.ShopProfiles.GetActiveLine(state.Order);
            if (!reachedLimit && orderLine != null)
                TrySynchronizeActiveOrderProjection(state);

            // Shopping goes on only below the limit and while the order still has an active line.
            state.DemandActive = !reachedLimit && orderLine != null;

            // A forced add-on a poster rule queued is taken even past the purchase limit.
            if (!state.DemandActive)
                state.DemandActive = TryActivateForcedIntent(state);
            // Queued entertainment is used only below the purchase limit, unlike forced intents.
            if (!state.DemandActive && !reachedLimit)
                state.DemandActive = TryActivateQueuedEntertainmentIntent(state);

            var shouldStopShopping = !state.DemandActive;
            if (shouldStopShopping)
                QueueCustomerBubble(state, npc, GetShoppingStopText(state, reachedLimit));

            // A customer who stops goes to the register if a queue slot exists, and otherwise
            // leaves. Without a slot the cart is not returned here.
            state.Phase = shouldStopShopping
                ? TryEnterOrWaitForRegisterQueue(state, npc) ? MirrorCustomerPhase.WalkingToRegister : MirrorCustomerPhase.LeavingStore
                : MirrorCustomerPhase.Wandering;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(chosenSpeech))
            {
                state.LastDecisionReason = "no-scored-demand-items";
                chosenSpeech = GetShoppingText(
                    "customer.stop.no_more_matches",
                    new { count = state.Memory.CompletedPurchaseCount });
            }
            QueueCustomerBubble(state, npc, chosenSpeech);
            // An advanced order means another line to look for. Otherwise a non-empty cart heads
            // to checkout and an empty one leaves.
            if (TryAdvanceShopOrder(state, true))
                state.Phase = MirrorCustomerPhase.Wandering;
            else
                state.Phase = state.Cart.Count > 0 && TryEnterOrWaitForRegisterQueue(state, npc)
                    ? MirrorCustomerPhase.WalkingToRegister : MirrorCustomerPhase.LeavingStore;
        }

        // This is the shared ending for both purchase outcomes. It drops the path, frees
        // reservations and saves.
        ClearPath(state);
        services.RuntimeRoutes.InvalidateReservations();
        services.Save.Save(false);
    }

    private void UpdateWalkingToRegister(MirrorCustomerState state, NPC npc)
    {
        // The abandonment check runs first on every tick, so a long wait ends the visit even while
        // walking.
        if (TryAbandonCheckoutQueue(state))
            return;

        // Queues are reconciled before the index and tile are read, so they reflect other
        // customers leaving.
        ReconcileRegisterQueues();
        if (state.RegisterQueueIndex < 0 || state.RegisterQueueTile == Point.Zero)
        {
            // Without a slot, the customer waits unless the binding is invalid and joining fails.
            // Only then does the queue get marked dirty and the customer leave.
            if (!HasValidRegisterBinding(state) && !TryEnterOrWaitForRegisterQueue(state, npc))
            {
                MarkRegisterQueueDirty(state.LocationName);
                state.Phase = MirrorCustomerPhase.LeavingStore;
                ClearPath(state);
            }
            return;
        }

        if (!EnsurePath(state, npc, state.RegisterQueueTile, MirrorCustomerPhase.WalkingToRegister))
        {
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingToRegister);
            return;
        }

        if (!HasCompletedPathToTile(npc, state.RegisterQueueTile))
            return;

        AlignCustomerToTileCenter(npc, state.RegisterQueueTile);
        ClearPath(state);
        FaceCustomerTowardRegister(state, npc);
        state.Phase = MirrorCustomerPhase.WaitingForCheckout;
        // The checkout run a receipt claim names; the host keeps it until the customer leaves.
        if (string.IsNullOrWhiteSpace(state.CheckoutRunId))
            state.CheckoutRunId = Guid.NewGuid().ToString("N");
        // Index 0 is the front of the queue, and only that customer is announced as ready.
        if (state.RegisterQueueIndex == 0)
            NotifyCheckoutReadyOnce(state);
    }

    /// <summary>
    /// Abandons checkout once the captured queue wait exceeds the configured limit,
    /// returning the cart to the shelves and sending the customer out of the store.
    /// </summary>
    private bool TryAbandonCheckoutQueue(MirrorCustomerState state)
    {
        // The queue wait is captured before it is compared against the limit.
        state.ReviewVisit ??= new CustomerReviewVisitState();
        var review = services.Reviews;
        review.CaptureQueueWait(state);
        // The limit comes from the first scoring rule's AbandonQueueSeconds, with a minimum of 1
        // and a default of 60, and is multiplied by 60 to get ticks. Example: 45 seconds gives
        // 2700 ticks, and no rule gives 3600.
        var limitTicks = Math.Max(1, services.Data.ReviewScoringRules.Values.FirstOrDefault()?.Service.AbandonQueueSeconds ?? 60)
            * 60;
        // CheckoutAbandonedForQueue makes abandonment happen at most once per visit.
        if (state.ReviewVisit.QueueWaitTicks <= limitTicks || state.ReviewVisit.CheckoutAbandonedForQueue)
            return false;

        // The purchase snapshot is taken before the cart goes back to the shelves, so the review
        // still sees what was selected.
        review.CapturePurchaseSnapshot(state);
        state.ReviewVisit.CheckoutAbandonedForQueue = true;
        ReturnCartItemsToShelves(state, "review-queue-abandon");
        MarkRegisterQueueDirty(state.LocationName);
        state.Phase = MirrorCustomerPhase.LeavingStore;
        state.LastDecisionReason = "queue-wait-over-sixty-seconds";
        ClearPath(state);
        services.RuntimeRoutes.InvalidateReservations();
        return true;
    }

    private void UpdateLeavingStore(MirrorCustomerState state, NPC npc)
    {
        // The in-store review is skipped only for a plain order hop. A seafood refresh hop still
        // gets one.
        if (!state.ContinueShoppingAfterStoreExit || state.RefreshOrderAtNextStore)
            services.Reviews.EnsureInStoreReview(state, npc);
        var targetLocation = Game1.getLocationFromName(state.LocationName);
        // The customer is already outside the store's location. Either the hop goes ahead or the
        // phase is set to match where the NPC actually is.
        if (npc.currentLocation != null
            && targetLocation != null
            && !npc.currentLocation.NameOrUniqueName.Equals(targetLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            ClearPath(state);
            ResetRouteStall(state);
            TrackCustomerRoutePosition(state, npc);
            if (TryContinueShoppingAfterStoreExit(state, npc))
                return;

            state.Phase = npc.currentLocation is Farm
                ? MirrorCustomerPhase.WalkingOutFarm
                : MirrorCustomerPhase.ReturningToRealNpc;
            services.Monitor.Log(
                $"COS repaired customer leaving-store phase outside store: customer={state.Id[..Math.Min(8, state.Id.Length)]}, loc={npc.currentLocation.NameOrUniqueName}, tile={npc.TilePoint}, newPhase={state.Phase}",
                LogLevel.Info);
            return;
        }

        RepairCustomerDoorTarget(state, npc);
        var destination = ResolveLeavingStoreTarget(state, npc, out var unreachable);
        if (destination == Point.Zero)
        {
            // A blocked or deferred door only schedules a retry, without recording a failure, so
            // temporary congestion does not count toward repeated path failure.
            if (unreachable || lastRoutePathBuildDeferred)
            {
                var key = GetPathKey(state, MirrorCustomerPhase.LeavingStore);
                nextPathRetryTicks[key] = services.WorldSimulationClock.Tick
                    + GetTransientPathRetryTicks(state, MirrorCustomerPhase.LeavingStore);
                activePathReasons[key] = $"leaving-door-deferred door={state.DoorTile}";
                state.LastRouteFailureReason = "leaving-door-temporarily-blocked";
                return;
            }

            RecordPathFailure(state, MirrorCustomerPhase.LeavingStore, $"no-leaving-store-target door={state.DoorTile}");
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.LeavingStore);
            return;
        }

        // Reaching the door tile moves the customer out to the farm, where
        // TryContinueShoppingAfterStoreExit can run on a later update.
        if (HasCompletedPathToTile(npc, destination))
        {
            ExitStoreToFarm(state, npc);
            return;
        }

        if (!EnsurePath(state, npc, destination, MirrorCustomerPhase.LeavingStore))
        {
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.LeavingStore);
            return;
        }
    }
}
