/*
 * Moves a simulated shop customer through buying from shelves, kept on a shared
 * MirrorCustomerState: target shelf, batch and item ids, purchase counters, LastDecisionReason and
 * Phase. TrySelectDemandArea scores store areas for the customer's demand group, and
 * SetShelfTarget fixes a route to one shelf stand. TryBuyTargetItemAtCurrentShelf then reads that
 * TargetShelfInstanceId, so a target must be set before it runs. Other paths build reachable
 * purchase candidates, send a customer to a claw machine once demand is done, and settle aquarium
 * visits into a fee, ledger entry and next phase.
 */
using Microsoft.Xna.Framework;
using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Looks only at areas in the NPC's current location whose DemandGroupId matches the need's
    /// group ignoring case, keeps those with at least one shelf holding a demand batch, and returns
    /// the best-scored one. Returns false with null shelf ids and an empty area id when there is no
    /// location, the group is blank, or no area qualifies.
    /// </summary>
    private bool TrySelectDemandArea(
        MirrorCustomerState state,
        NPC npc,
        out HashSet<string>? areaShelfIds,
        out string areaId)
    {
        // Out parameters are assigned first so every early return leaves them defined.
        areaShelfIds = null;
        areaId = "";
        if (npc.currentLocation is null || string.IsNullOrWhiteSpace(state.Need.DemandGroupId))
        {
            return false;
        }

        var candidates = new List<(StoreAreaState Area, HashSet<string> ShelfIds, float Score)>();
        foreach (var area in services.Store.GetStoreAreasForLocation(npc.currentLocation.NameOrUniqueName)
                     .Where(area => area.DemandGroupId.Equals(state.Need.DemandGroupId, StringComparison.OrdinalIgnoreCase)))
        {
            // TryFindDemandBatch serves only as a filter here and its outputs are discarded; the
            // set ignores case so later Contains checks match shelf ids regardless of case.
            var shelfIds = services.Store.GetShelvesInArea(area)
                .Where(shelf => TryFindDemandBatch(state, shelf, out _, out _))
                .Select(shelf => shelf.InstanceId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (shelfIds.Count <= 0)
            {
                continue;
            }

            // Each area gets a fresh tuning object that effects may change before scoring.
            var tuning = services.Effects.ApplyBeforeCustomerAreaSelect(state, area, new CustomerAreaTuning());
            // Example: 3 matching shelves, additive 50 and multiplier 1.5 give (1000 + 30 + 50) *
            // 1.5 = 1620; a negative multiplier is raised to 0, so the area stays a candidate with
            // score 0.
            var score = (1000f + shelfIds.Count * 10f + tuning.AdditiveScore) * Math.Max(0f, tuning.ScoreMultiplier);
            candidates.Add((area, shelfIds, score));
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Equal scores go to the area with the smaller CreatedTick.
        var selected = candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Area.CreatedTick)
            .First();
        areaShelfIds = selected.ShelfIds;
        areaId = selected.Area.Id;
        return true;
    }

    /// <summary>
    /// The stand tile is copied into the shelf, target and reserved tile fields, and the arrival
    /// and emote flags are reset so the new trip starts fresh; route reservations are invalidated
    /// so they are rebuilt around the new reserved tile.
    /// </summary>
    private void SetShelfTarget(MirrorCustomerState state, ShelfRouteCandidate target)
    {
        state.TargetShelfInstanceId = target.Shelf.InstanceId;
        state.ShelfTile = target.StandTile;
        state.TargetShelfStandTile = target.StandTile;
        state.ReservedStandTile = target.StandTile;
        state.TargetShelfInteractTile = target.InteractTile;
        state.HasArrivedAtShelfStand = false;
        state.InspectEmoteShown = false;
        state.LastPathLength = target.PathLength;
        state.LastRouteScore = target.Score;
        services.RuntimeRoutes.InvalidateReservations();
    }

    /// <summary>
    /// Returns the number of units taken, 0 when it stops early; stops report a message through
    /// feedbackText. Each unit goes through TryTakeCustomerPurchase, and the shelf is persisted
    /// once after the loop.
    /// </summary>
    private int TryBuyTargetItemAtCurrentShelf(MirrorCustomerState state, out string? feedbackText)
    {
        feedbackText = null;
        // Effects start from the stored maximum raised to at least 1; the result is clamped and
        // written back, so a hook returning 20 stores 12 and one returning 0 stores 1.
        var tuning = services.Effects.ApplyBeforeCustomerMaxPurchaseCount(state, new CustomerMaxPurchaseTuning
        {
            MaxPurchaseCount = Math.Max(1, state.MaxPurchaseCount)
        });
        var maxPurchaseCount = Math.Clamp(tuning.MaxPurchaseCount, 1, 12);
        state.MaxPurchaseCount = maxPurchaseCount;
        // The per-visit purchase limit is checked before the order or shelf is looked at.
        if (state.Memory.CompletedPurchaseCount >= GetCustomerPurchaseLimit(state))
        {
            state.LastDecisionReason = "customer-purchase-limit";
            feedbackText = GetShoppingText("customer.stop.visit_limit", new { count = state.Memory.CompletedPurchaseCount });
            return 0;
        }

        var activeOrderLine = services.ShopProfiles.GetActiveLine(state.Order);
        // An active order line's remaining quantity takes priority; without one, the target is max
        // minus what this demand already bought, floored at 0. Example: max 4 with 3 bought gives
        // 1; with 5 bought it gives 0 and the demand-limit stop.
        var targetQuantity = activeOrderLine?.RemainingQuantity ?? Math.Max(0, maxPurchaseCount - Math.Max(0, state.CurrentDemandPurchaseCount));
        if (targetQuantity <= 0)
        {
            state.LastDecisionReason = "customer-demand-purchase-limit";
            feedbackText = GetShoppingText("customer.stop.demand_limit", new { count = state.CurrentDemandPurchaseCount });
            return 0;
        }

        if (!TryGetShelfById(state.TargetShelfInstanceId, out var shelf) || shelf is null)
        {
            feedbackText = GetShoppingText("customer.reject.stock_changed", new { name = GetCategoryName(state.Need.TargetCategory) });
            return 0;
        }

        // Picks the first batch on the target shelf that fits the intent and, when TargetBatchId
        // is set, that batch only.
        var candidate = FindTargetPurchaseCandidate(state, shelf);
        if (!candidate.HasValue)
        {
            state.LastDecisionReason = "target-item-missing";
            services.ShopSimulation.RecordFailure(state, state.LastDecisionReason);
            feedbackText = GetShoppingText("customer.reject.stock_changed", new { name = GetCategoryName(state.Need.TargetCategory) });
            return 0;
        }

        // Anything other than BuyFromPlayer is a price rejection: the price is captured for
        // reviews, and the shelf and item pair is marked visited so EnumeratePurchaseCandidates
        // skips it later.
        var premiumBonus = services.ShopProfiles.GetPremiumAcceptanceBonusPercent(state.LocationName, activeOrderLine, candidate.Value.Batch);
        var marketDecision = services.Store.EvaluateShopOrderPurchase(candidate.Value.Batch, candidate.Value.Item, acceptanceBonusPercent: premiumBonus, locationName: state.LocationName);
        if (marketDecision.Outcome != MarketPurchaseOutcome.BuyFromPlayer)
        {
            services.Reviews.CaptureRejectedPrice(state, candidate.Value.Batch, candidate.Value.Item);
            MarkShelfItemVisited(state, candidate.Value.Shelf, candidate.Value.Batch.ItemId);
            state.TargetBatchId = "";
            state.TargetItemId = "";
            state.TargetItemScore = 0;
            state.LastDecisionReason = "shop-order-price-rejected";
            feedbackText = GetShoppingText("customer.reject.expensive", new { name = services.Store.GetItemDisplayName(candidate.Value.Item) });
            services.ShopSimulation.RecordFailure(state, state.LastDecisionReason);
            return 0;
        }

        var totalTaken = 0;
        var purchasedDemandComplete = false;
        try
        {
            // One purchase per pass until the target quantity is reached, the batch runs out, or
            // the visit limit is hit; persistShelfState is false here because the finally block
            // persists once.
            while (totalTaken < targetQuantity
                   && candidate.Value.Batch.Quantity > 0
                   && state.Memory.CompletedPurchaseCount < GetCustomerPurchaseLimit(state))
            {
                // Fullness is read before the take so the after-purchase effects can tell the
                // shelf was full beforehand.
                var wasFull = services.Store.IsShelfFull(candidate.Value.Shelf);
                if (!TryTakeCustomerPurchase(state, candidate.Value.Shelf, candidate.Value.Batch, candidate.Value.Item, false, false, out var cartItem))
                {
                    // Only a failure on the first take is reported as a failure; a later failure
                    // just ends the loop and keeps what was already taken. An empty reason from
                    // the take is replaced with a generic one.
                    if (totalTaken == 0)
                    {
                        var failureReason = state.LastDecisionReason;
                        state.LastDecisionReason = string.IsNullOrWhiteSpace(failureReason) ? "target-item-take-failed" : failureReason;
                        services.ShopSimulation.RecordFailure(state, state.LastDecisionReason);
                        feedbackText = GetPurchaseTransactionFailureText(candidate.Value, failureReason);
                    }
                    break;
                }

                cartItem.CustomerScore = 0;
                // Counters advance by at least 1 even if the cart item reports 0; a cart item with
                // more than one unit can push totalTaken past targetQuantity.
                var quantity = Math.Max(1, cartItem.Quantity);
                totalTaken += quantity;
                state.CurrentDemandPurchaseCount += quantity;
                services.ShopProfiles.RecordPurchase(state.Order, quantity);
                // The flag stays true once any purchase reports the demand complete, which ends
                // the loop.
                purchasedDemandComplete |= services.Effects.ApplyAfterPurchaseSucceeded(
                    state,
                    candidate.Value.Shelf,
                    cartItem,
                    demandSatisfied: true,
                    wasFull: wasFull);
                services.ShopSimulation.Publish(ShopEventType.AfterPurchase, state, candidate.Value.Shelf, cartItem.ItemId, cartItem.Quantity);
                if (purchasedDemandComplete)
                {
                    break;
                }
            }
        }
        finally
        {
            // Persistence also runs when a take throws after some units were taken, but is skipped
            // when nothing changed.
            if (totalTaken > 0)
            {
                services.Store.PersistShelfState(candidate.Value.Shelf);
            }
        }

        if (purchasedDemandComplete)
        {
            // A completed demand resets its counter so the next demand counts from zero.
            state.CurrentDemandPurchaseCount = 0;
            state.MaxPurchaseCount = Math.Max(1, state.MaxPurchaseCount);
        }

        // The shelf and item pair is marked visited and the target cleared whatever was taken; the
        // final reason only records whether the demand completed.
        MarkShelfItemVisited(state, candidate.Value.Shelf, candidate.Value.Batch.ItemId);
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetItemScore = 0;
        state.LastDecisionReason = purchasedDemandComplete ? "target-purchase-demand-replaced" : "target-purchase";
        return totalTaken;
    }

    /// <summary>
    /// Returns the first matching batch with route distance 0, or null when none matches.
    /// </summary>
    private CustomerPurchaseCandidate? FindTargetPurchaseCandidate(MirrorCustomerState state, ShelfState shelf)
    {
        foreach (var (batch, item) in services.Store.EnumerateShelfBatches(shelf))
        {
            if (!BatchMatchesCurrentIntent(state, batch, item))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(state.TargetBatchId)
                && !batch.BatchId.Equals(state.TargetBatchId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lifeState = services.Store.GetShelfLifeState(batch, item);
            return new CustomerPurchaseCandidate(shelf, batch, item, lifeState, 0, IsNpcLikedPurchaseCandidate(state, batch, item));
        }

        return null;
    }

    /// <summary>
    /// Builds candidates from the store index's shelves for the current intent, skipping shelves
    /// outside the current area or already visited, then adds one candidate per matching batch
    /// whose shelf and item pair has not been visited.
    /// </summary>
    private List<CustomerPurchaseCandidate> EnumeratePurchaseCandidates(MirrorCustomerState state)
    {
        var location = Game1.getLocationFromName(state.LocationName);
        var allowedShelfIds = ResolveCurrentAreaShelfIds(state);
        var candidates = new List<CustomerPurchaseCandidate>();
        var candidateShelves = services.ShopSimulation.StoreIndex.GetCandidateShelves(state.LocationName, state.CurrentIntent, state.Need);
        foreach (var shelf in candidateShelves)
        {
            if (allowedShelfIds is not null && !allowedShelfIds.Contains(shelf.InstanceId))
            {
                continue;
            }

            if (state.RouteMemory.VisitedShelfIds.Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Distance is measured only when the location is loaded and the customer has a runtime
            // NPC; otherwise it is 0. It is the smallest straight distance to a statically
            // reachable stand tile, so reachable tiles at 4 and 7 give 4, and no reachable tile
            // gives int.MaxValue.
            var sameLocationCandidate = location is not null && runtimeCustomers.TryGetValue(state.Id, out _);
            var routeCandidateTile = sameLocationCandidate
                ? services.Store.GetShelfStandTiles(shelf, location!, runtimeCustomers[state.Id])
                    .Select(tile =>
                    {
                        var reachability = services.RuntimeRoutes.ProbeStaticReachability(runtimeCustomers[state.Id], location!, runtimeCustomers[state.Id].TilePoint, tile);
                        return reachability == StaticRouteReachability.Reachable
                            ? Distance(runtimeCustomers[state.Id].TilePoint, tile)
                            : int.MaxValue;
                    })
                    .DefaultIfEmpty(int.MaxValue)
                    .Min()
                : 0;

            foreach (var (batch, item) in services.Store.EnumerateShelfBatches(shelf))
            {
                if (!BatchMatchesCurrentIntent(state, batch, item))
                {
                    continue;
                }

                // Visits are tracked per shelf and item, so a rejected item does not hide other
                // items on the same shelf.
                var visitKey = GetShelfItemVisitKey(shelf, batch.ItemId);
                if (state.RouteMemory.VisitedShelfItemKeys.Contains(visitKey, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                var lifeState = services.Store.GetShelfLifeState(batch, item);
                candidates.Add(new CustomerPurchaseCandidate(
                    shelf,
                    batch,
                    item,
                    lifeState,
                    routeCandidateTile,
                    IsNpcLikedPurchaseCandidate(state, batch, item)));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Resolves the real NPC by name on each call; a blank name means false.
    /// </summary>
    private bool IsNpcLikedPurchaseCandidate(MirrorCustomerState state, ShelfStockBatchState batch, CosItemDef item)
    {
        var realNpc = string.IsNullOrWhiteSpace(state.RealNpcName) ? null : GetRealNpcCached(state.RealNpcName);
        return realNpc is not null && services.Store.IsShelfBatchLikedByNpc(realNpc, batch, item);
    }

    /// <summary>
    /// Memoizes the answer per batch in the scan, false results included, so repeated checks in one
    /// scan skip the gift-taste lookup.
    /// </summary>
    private bool IsNpcLikedPurchaseCandidate(
        MirrorCustomerState state,
        ShelfStockBatchState batch,
        CosItemDef item,
        DemandTargetScanState scan)
    {
        if (scan.GiftTasteByBatch.TryGetValue(batch, out var cached))
        {
            return cached;
        }

        var value = scan.RealNpc is not null && services.Store.IsShelfBatchLikedByNpc(scan.RealNpc, batch, item);
        scan.GiftTasteByBatch[batch] = value;
        return value;
    }

    /// <summary>
    /// Null means no area restriction: no target area, or no saved area with that id in this
    /// location. An empty set, by contrast, excludes every shelf.
    /// </summary>
    private HashSet<string>? ResolveCurrentAreaShelfIds(MirrorCustomerState state)
    {
        if (string.IsNullOrWhiteSpace(state.TargetAreaId))
        {
            return null;
        }

        var area = services.Save.Current.StoreAreas
            .FirstOrDefault(candidate => candidate.Id.Equals(state.TargetAreaId, StringComparison.OrdinalIgnoreCase)
                && candidate.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase));
        return area is null
            ? null
            : services.Store.GetShelvesInArea(area).Select(shelf => shelf.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With both a demand batch and item, the purchase is flagged as a target that satisfies
    /// demand; with no batch, the first batch with stock on the shelf is used. A batch given
    /// without its item is bought but not flagged.
    /// </summary>
    private bool TryTakeCustomerPurchase(
        MirrorCustomerState state,
        ShelfState shelf,
        ShelfStockBatchState? demandBatch,
        CosItemDef? demandItem,
        bool useFamilyDemandFallback,
        bool persistShelfState,
        out CustomerCartItem cartItem)
    {
        cartItem = new CustomerCartItem();
        var demandSatisfied = demandBatch is not null && demandItem is not null;
        var batch = demandBatch
            ?? services.Store.EnumerateShelfBatches(shelf).Select(entry => entry.Batch).FirstOrDefault(candidate => candidate.Quantity > 0);
        if (batch is null)
        {
            return false;
        }

        // The source tags the change as a normal customer purchase, tying it to the item, customer
        // and shelf.
        var request = new PurchaseRequest
        {
            Customer = state,
            Shelf = shelf,
            BatchId = batch.BatchId,
            IsTargetItem = demandSatisfied,
            DemandSatisfied = demandSatisfied,
            PersistShelfState = persistShelfState,
            Source = new GameplayChangeSource(
                "customer-normal-purchase",
                GameplayChangeSourceType.Customer,
                ItemId: batch.ItemId,
                CustomerId: state.Id,
                ShelfId: shelf.InstanceId)
        };
        var result = services.Purchases.TryExecute(request);

        // On failure the purchase service's reason is written to LastDecisionReason, and cartItem
        // stays the empty instance created above.
        if (!result.Succeeded || result.CartItem is null)
        {
            state.LastDecisionReason = result.FailureReason;
            return false;
        }

        cartItem = result.CartItem;
        return true;
    }

    /// <summary>
    /// Considers placed claw machines in the NPC's current location and targets the reachable one
    /// with the shortest path, breaking ties by instance id ignoring case. Each unavailable case is
    /// logged at trace level and returns false.
    /// </summary>
    private bool TryRouteToClawMachineAfterDemand(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation is null)
        {
            return false;
        }

        var candidates = new List<ShelfRouteCandidate>();
        var clawCandidateShelves = services.Store.GetPlacedClawMachines(npc.currentLocation.NameOrUniqueName);
        if (clawCandidateShelves.Count == 0)
        {
            services.Monitor.Log(
                $"COS claw visit unavailable: customer={state.Id}, location={npc.currentLocation.NameOrUniqueName}, reason=no-bound-stocked-machine",
                StardewModdingAPI.LogLevel.Trace);
            return false;
        }

        foreach (var shelf in clawCandidateShelves)
        {
            if (GetBestReachableStandForShelf(state, npc, shelf, includeFallbackProbe: true) is { } candidate)
            {
                candidates.Add(candidate);
            }
            else
            {
                services.Monitor.Log(
                    $"COS claw visit unavailable: customer={state.Id}, shelf={shelf.InstanceId}, location={shelf.LocationName}, tile={shelf.TileX},{shelf.TileY}, reason=no-reachable-stand",
                    StardewModdingAPI.LogLevel.Trace);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        var target = candidates
            .OrderBy(candidate => candidate.PathLength)
            .ThenBy(candidate => candidate.Shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
            .First();

        // The area id is cleared so no area restriction applies to the claw visit, and the tried
        // flag records that this step has been used for the current demand.
        SetShelfTarget(state, target);
        state.TargetAreaId = "";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetItemScore = 0;
        state.TargetVisitKind = "ClawMachine";
        state.TriedClawMachineAfterDemand = true;
        state.ClawMachineVisitPending = false;
        state.LastDecisionReason = "route-to-claw-machine";
        return true;
    }

    /// <summary>
    /// Charges an entry fee based on the first batch on the shelf, records it, lets the published
    /// rule act, then picks the next phase.
    /// </summary>
    private void ResolveEntertainmentVisit(MirrorCustomerState state, NPC npc, ShelfState shelf)
    {
        var entertainmentOrder = services.ShopProfiles.GetActiveLine(state.Order);
        var useAquariumForm = entertainmentOrder?.ProductForm.Equals("AquariumVisit", StringComparison.OrdinalIgnoreCase) == true;
        // Defaulting the tuple leaves Batch null on an empty shelf, which sends the customer out.
        var entry = services.Store.EnumerateShelfBatches(shelf).Select(value => (Batch: value.Batch, Item: value.Item)).FirstOrDefault();
        if (entry.Batch is null)
        {
            state.LastDecisionReason = "entertainment-shelf-empty";
            services.ShopSimulation.RecordFailure(state, state.LastDecisionReason);
            state.Phase = MirrorCustomerPhase.LeavingStore;
            return;
        }

        var price = services.Store.GetCurrentShelfMarketPrice(entry.Batch);
        // Example: market price 250 gives ceil(12.5) = 13; a price of 0 is treated as 1 and gives
        // 1. Effects may then change the fee.
        var baseFee = Math.Max(1, (int)Math.Ceiling(Math.Max(1, price) / 20.0));
        var fee = services.Effects.GetAquariumVisitFee(state, shelf, entry.Batch, baseFee);
        // The fee is booked as a sale to the player who owns this branch.
        services.Economy.AddLedger(
            "ledger.type.sale",
            fee,
            "ledger.detail.checkout",
            state.DisplayName,
            ownerPlayerId: services.Economy.ResolveBranchOwnerPlayerId(state.LocationName));
        services.ShopSimulation.RecordEntertainmentRevenue(fee);
        QueueExhibitPaymentChat(state, shelf, services.Store.GetItemDisplayName(entry.Item), 1, fee);
        if (useAquariumForm)
        {
            // Order progress counts only when the active line's form is AquariumVisit.
            services.ShopProfiles.RecordPurchase(state.Order, 1);
        }

        var branchOwnerPlayerId = services.Economy.ResolveBranchOwnerPlayerId(state.LocationName);
        // The settlement key combines customer, shelf and completed quantity (1 without an order
        // line).
        services.Contracts.RecordAquariumVisitSettled(
            state.LocationName,
            branchOwnerPlayerId,
            shelf,
            fee,
            $"aquarium:{state.Id}:{shelf.InstanceId}:{entertainmentOrder?.CompletedQuantity ?? 1}");
        services.Effects.ApplyAfterAquariumVisit(state, shelf, entry.Batch);
        // The rule's speech key replaces the default fee message; refund runs first, then leaving
        // takes precedence over checkout.
        var rule = services.ShopSimulation.Publish(ShopEventType.AfterEntertainmentUse, state, shelf, entry.Batch.ItemId, 1);
        state.LastDecisionReason = "entertainment-visit-complete";
        QueueCustomerBubble(state, npc, string.IsNullOrWhiteSpace(rule.SpeechKey)
            ? GetShoppingText("customer.entertainment.aquarium", new { fee })
            : I18n.Get(rule.SpeechKey));
        if (rule.RefundBasket)
        {
            ReturnCartItemsToShelves(state, "entertainment-rule-refund");
        }

        if (rule.RequestLeave)
        {
            state.Phase = MirrorCustomerPhase.LeavingStore;
            return;
        }
        if (rule.RequestCheckout)
        {
            // Checkout needs a non-empty cart and a successful register queue entry; otherwise the
            // customer leaves.
            state.Phase = state.Cart.Count > 0 && TryEnterOrWaitForRegisterQueue(state, npc)
                ? MirrorCustomerPhase.WalkingToRegister
                : MirrorCustomerPhase.LeavingStore;
            return;
        }

        // useAquariumForm is true only when the active line exists, so the line is non-null here.
        var entertainmentCompleteByLimits = useAquariumForm && entertainmentOrder!.IsComplete;
        // While candidate shelves for the current intent remain unvisited, the customer goes back
        // to wandering with the shelf target cleared.
        var hasUnvisitedShopShelf = !entertainmentCompleteByLimits
            && services.ShopSimulation.StoreIndex.GetCandidateShelves(state.LocationName, state.CurrentIntent, state.Need)
                .Any(candidate => !state.RouteMemory.VisitedShelfIds.Contains(candidate.InstanceId, StringComparer.OrdinalIgnoreCase));
        if (hasUnvisitedShopShelf)
        {
            state.TargetShelfInstanceId = "";
            state.TargetBatchId = "";
            state.TargetItemId = "";
            state.TargetVisitKind = "Entertainment";
            state.HasArrivedAtShelfStand = false;
            state.InspectEmoteShown = false;
            state.Phase = MirrorCustomerPhase.Wandering;
            return;
        }

        if (useAquariumForm)
        {
            // The order advances, passing whether its line was still incomplete; demand stays
            // active only if another line follows, otherwise the customer checks out or leaves.
            TryAdvanceShopOrder(state, !entertainmentCompleteByLimits);
            var nextOrder = services.ShopProfiles.GetActiveLine(state.Order);
            state.DemandActive = nextOrder is not null;
            state.Phase = state.DemandActive
                ? MirrorCustomerPhase.Wandering
                : state.Cart.Count > 0 && TryEnterOrWaitForRegisterQueue(state, npc)
                    ? MirrorCustomerPhase.WalkingToRegister
                    : MirrorCustomerPhase.LeavingStore;
            return;
        }
        // Non-aquarium visits with nothing left to browse end in checkout or leaving.
        state.Phase = state.Cart.Count > 0 && TryEnterOrWaitForRegisterQueue(state, npc)
            ? MirrorCustomerPhase.WalkingToRegister
            : MirrorCustomerPhase.LeavingStore;
    }
}
