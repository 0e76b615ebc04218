/*
 * Customer shop visits are settled and checked out here. Exhibit and claw-machine visits charge
 * the ledger at the moment they are resolved. Bought goods go into the customer's cart, where
 * entries that share every identifying field are merged. A HUD checkout is allowed only for the
 * customer at the head of the register queue while the local player stands nearby. On the host,
 * the checkout is finished immediately. On a farmhand, it is claimed locally by customer id and
 * checkout run id, and the host path later rechecks that the run id still matches.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using CommercializationOfStardewValley;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    // Settles an exhibit visit: entry fees for the displayed exhibits are charged immediately and
    // nothing is added to the cart.
    private void ResolveAntiqueVisit(MirrorCustomerState state, NPC npc, ShelfState shelf)
    {
        var line = services.ShopProfiles.GetActiveLine(state.Order);
        // The visit needs an active order line of form ExhibitVisit that still has quantity left.
        // Otherwise the customer keeps wandering if TryAdvanceShopOrder succeeds, and leaves the
        // store if it does not.
        if(line == null || !line.ProductForm.Equals("ExhibitVisit",StringComparison.OrdinalIgnoreCase) || line.RemainingQuantity <= 0)
        {
            state.LastDecisionReason="antique-visit-line-unavailable";
            state.Phase=TryAdvanceShopOrder(state,true)?MirrorCustomerPhase.Wandering:MirrorCustomerPhase.LeavingStore;
            return;
        }
        var requested=line.RemainingQuantity;

        // entryFees and todaysEntriesReservedFromNetCash are both summed into revenue. maximumAge
        // only ever records artifact ages.
        int sold=0,entryFees=0,todaysEntriesReservedFromNetCash=0,maximumAge=0;
        var lineName="";
        foreach(var (batch,item) in services.Store.EnumerateShelfBatches(shelf))
        {
            // Only artifact, entertainment and mineral batches count as exhibits.
            // BatchMatchesCurrentIntent applies the same category filter when an exhibit line is
            // active.
            if(item.Category is not CosItemCategory.Artifact and not CosItemCategory.Entertainment and not CosItemCategory.Mineral)continue;
            if(batch.Quantity<=0||sold>=requested)continue;
            // Each batch covers at most what is still requested. For example, with 5 requested and
            // batches of 3 and 4, the visit counts 3 and then 2, and any later batch is skipped
            // once sold reaches 5.
            var countedVisits=Math.Min(batch.Quantity,requested-sold);
            var (entryFee,wholeEntryFee)=services.Store.GetExhibitionVisitFeeBreakdown(batch,item,state.LocationName);
            // The chat line is named after the first counted exhibit, even when several batches
            // contribute.
            if(string.IsNullOrWhiteSpace(lineName))lineName=services.Store.GetItemDisplayName(item);
            {
                entryFees+=entryFee*countedVisits;
                todaysEntriesReservedFromNetCash+=wholeEntryFee*countedVisits;
                if(item.Category==CosItemCategory.Artifact)
                {
                    var age=services.Store.GetAgeYears(batch,item);
                    maximumAge=Math.Max(maximumAge,age);
                }
                sold+=countedVisits;
            }
        }
        if(sold<=0)
        {
            state.LastDecisionReason="antique-exhibition-empty";
            state.Phase=MirrorCustomerPhase.LeavingStore;
            return;
        }
        // Revenue is floored at 1, so a settled visit with zero fees still books a sale.
        var revenue=Math.Max(1,entryFees+todaysEntriesReservedFromNetCash);
        services.Economy.AddLedger("ledger.type.sale",revenue,"ledger.detail.checkout",state.DisplayName,ownerPlayerId:services.Economy.ResolveBranchOwnerPlayerId(state.LocationName));
        services.ShopSimulation.RecordEntertainmentRevenue(revenue);
        QueueExhibitPaymentChat(state,shelf,lineName,sold,revenue);
        services.ShopProfiles.RecordPurchase(state.Order,sold);
        var ownerPlayerId=services.Economy.ResolveBranchOwnerPlayerId(state.LocationName);
        // The settlement key combines the customer, line, shelf and the line's CompletedQuantity.
        // That quantity is read after RecordPurchase has run for this visit.
        services.Contracts.RecordExhibitVisitSettled(state.LocationName,ownerPlayerId,line.ShopTypeId,shelf,sold,revenue,$"exhibit:{state.Id}:{line.Id}:{shelf.InstanceId}:{line.CompletedQuantity}");
        var artifactSetVisited=services.Store.TryGetDisplayedArtifactSet(shelf,out _);
        if(artifactSetVisited)state.Memory.Flags.Add("museum-artifact-set-visited");
        state.Memory.Flags.Add(AntiqueVisitCompletedFlag);
        // The review visit state accumulates across visits: counts add up, the maximum age keeps
        // the largest value seen, and the artifact-set flag only turns on.
        state.ReviewVisit??=new CustomerReviewVisitState();
        state.ReviewVisit.ExhibitShopTypeId=line.ShopTypeId;
        state.ReviewVisit.ExhibitCount+=sold;
        state.ReviewVisit.ExhibitMaximumAgeYears=Math.Max(state.ReviewVisit.ExhibitMaximumAgeYears,maximumAge);
        state.ReviewVisit.ObservedArtifactSet|=artifactSetVisited;
        var lifecycle=GetDebugCustomerLifecycle(state);
        if(lifecycle!=null)lifecycle.ServiceVisitCompleted=true;
        state.LastDecisionReason="antique-visit-complete";
        var textKey=line.ShopTypeId switch
        {
            "mineral_shop"=>"customer.mineral.visit",
            "vegetable_shop" or "fruit_shop"=>"customer.produce_exhibit.visit",
            _=>"customer.antique.visit"
        };
        QueueCustomerBubble(state,npc,GetShoppingText(textKey,new{EntryFees=entryFees,WholeEntries=todaysEntriesReservedFromNetCash}));
        var lineComplete=line.IsComplete;
        // The order advances when the line is finished, or when the current location has no
        // unvisited stock left for the line. Otherwise the customer stays on the same line to
        // visit more shelves in this shop.
        bool continuePhysicallyVisitingSameShop=!lineComplete&&HasUnvisitedDemandStock(state,npc.currentLocation);
        if(lineComplete||!continuePhysicallyVisitingSameShop)TryAdvanceShopOrder(state,!lineComplete);
        state.DemandActive=services.ShopProfiles.GetActiveLine(state.Order)!=null;
        state.TargetShelfInstanceId=state.TargetBatchId=state.TargetItemId="";state.TargetVisitKind="AntiqueVisit";
        state.HasArrivedAtShelfStand=false;
        state.InspectEmoteShown=false;
        // The customer wanders while an order line is still active. With no line left, they head
        // to the register only if the cart has items and they can join the queue; otherwise they
        // leave.
        state.Phase=state.DemandActive
            ?MirrorCustomerPhase.Wandering
            :state.Cart.Count>0&&TryEnterOrWaitForRegisterQueue(state,npc)
                ?MirrorCustomerPhase.WalkingToRegister
                :MirrorCustomerPhase.LeavingStore;
    }

    /// <summary>
    /// Each play is charged before its outcome is known, so every attempt books a sale whether it
    /// wins or not.
    /// </summary>
    private void ResolveClawMachineVisit(MirrorCustomerState state,NPC npc,ShelfState shelf)
    {
        state.ClawMachineVisitPending=false;
        int price=services.Store.GetClawMachinePlayPrice(shelf);
        services.Economy.AddLedger("ledger.type.sale",price,"ledger.detail.checkout",state.DisplayName,ownerPlayerId:services.Economy.ResolveBranchOwnerPlayerId(state.LocationName));
        services.ShopSimulation.RecordEntertainmentRevenue(price);
        state.ClawPlayCount++;
        var prize=new CustomerCartItem();
        // A win needs a 50 percent roll and then a prize actually taken from the machine. If the
        // roll fails, the machine is not touched.
        bool won=random.NextDouble()<0.5&&services.Store.TryTakeRandomClawMachinePrize(shelf,random,out prize);
        if(won)
        {
            var prizeText=GetShoppingText("customer.claw.win",new{Item=services.Store.GetCartItemDisplayName(prize)});
            QueueCustomerBubble(state,npc,prizeText);
            services.CustomerMessages.QueueChat($"{state.Id}:claw-win:{state.ClawPlayCount}",I18n.Get("customer.claw.win.chat",new{Customer=state.DisplayName,Reaction=prizeText}),Color.DarkGoldenrod,state.Id);
            state.LastDecisionReason="claw-machine-win";
            ContinueShoppingAfterClawMachine(state,npc);
            return;
        }

        state.ClawFailureCount++;
        // The customer retries while fewer than 5 plays have failed and the machine still holds
        // stock. On the fifth failure, or when the machine is empty, they move on to their other
        // shopping.
        if(state.ClawFailureCount<5&&services.Store.GetShelfSlot(shelf).Quantity>0)
            QueueCustomerBubble(state,npc,GetShoppingText("customer.claw.fail"));
        else
        {
            QueueCustomerBubble(state,npc,GetShoppingText("customer.claw.leave"));
            state.LastDecisionReason="claw-machine-failure-limit";
            ContinueShoppingAfterClawMachine(state,npc);
            return;
        }
        // Resetting the arrival state sends the customer back to the machine for another play.
        state.HasArrivedAtShelfStand=false;
        state.InspectEmoteShown=false;
        state.ShelfArrivalTick=-1;
        state.Phase=MirrorCustomerPhase.WalkingToShelf;
    }

    private void ContinueShoppingAfterClawMachine(MirrorCustomerState state,NPC npc)
    {
        // Shopping resumes only while the customer is under their purchase limit and their order
        // still has an active line.
        bool storePurchaseCapacityRemains=state.Memory.CompletedPurchaseCount<GetCustomerPurchaseLimit(state);
        if(storePurchaseCapacityRemains&&services.ShopProfiles.GetActiveLine(state.Order)!=null)
        {
            state.Phase=MirrorCustomerPhase.Wandering;
            return;
        }
        // With no line left, a queued forced add-on or entertainment intent can keep the customer in
        // the store.
        state.DemandActive=TryActivateForcedIntent(state)||TryActivateQueuedEntertainmentIntent(state);
        if(state.DemandActive)state.Phase=MirrorCustomerPhase.Wandering;
        else
        {
            // The stop text is told whether the purchase limit was reached, as opposed to demand
            // running out.
            QueueCustomerBubble(state,npc,GetShoppingStopText(state,state.Memory.CompletedPurchaseCount>=GetCustomerPurchaseLimit(state)));
            state.Phase=state.Cart.Count>0&&TryEnterOrWaitForRegisterQueue(state,npc)
                ?MirrorCustomerPhase.WalkingToRegister
                :MirrorCustomerPhase.LeavingStore;
        }
    }

    /// <summary>
    /// Adds an item without the satisfaction, score, poster and effect bookkeeping that
    /// CommitPreparedCustomerCartItem performs. When it merges, only quantity, tip and the source
    /// batch snapshot change.
    /// </summary>
    private void AddRawCartItem(MirrorCustomerState state, CustomerCartItem cartItem)
    {
        var existing=state.Cart.FirstOrDefault(candidate=>CartItemsCanMerge(candidate,cartItem));
        if(existing!=null)
        {
            // Each merge adds at least 1, so an incoming quantity of 0 still raises the existing
            // entry's quantity from 2 to 3. Negative tips are ignored.
            existing.Quantity+=Math.Max(1,cartItem.Quantity);
            existing.ShopMechanicTipAmount+=Math.Max(0,cartItem.ShopMechanicTipAmount);
            if(cartItem.SourceBatchSnapshot!=null)existing.SourceBatchSnapshot=CartInventoryRecoveryAlgorithms.CaptureSourceBatch(cartItem.SourceBatchSnapshot);
            services.Reviews.QueueInStoreReviewPreview(state);
            return;
        }
        // A new entry gets a fresh 32-character hex line id unless it already has one.
        if(string.IsNullOrWhiteSpace(cartItem.LineId))cartItem.LineId=Guid.NewGuid().ToString("N");
        state.Cart.Add(cartItem);
        services.Reviews.QueueInStoreReviewPreview(state);
    }

    /// <summary>
    /// Used when nothing needs to happen between preparing the item and committing it.
    /// </summary>
    public void AddCustomerCartItem(MirrorCustomerState state,ShelfState shelf,CustomerCartItem cartItem,bool demandSatisfied)
    {
        PrepareCustomerCartItem(state,shelf,cartItem,demandSatisfied);
        CommitPreparedCustomerCartItem(state,cartItem);
    }

    /// <summary>
    /// Mutates the prospective cart item without committing it to the customer cart.
    /// The item is added to the cart by <see cref="CommitPreparedCustomerCartItem"/>.
    /// </summary>
    public void PrepareCustomerCartItem(MirrorCustomerState state,ShelfState shelf,CustomerCartItem cartItem,bool demandSatisfied)
    {
        // Effects run first, so the value tags and quantity snapshotted below include any changes
        // they make.
        services.Effects.ApplyBeforeCartItemAdded(state,shelf,cartItem,demandSatisfied);
        StampReviewOrderContext(state,cartItem);
        // Snapshot the review-relevant value tags once, at the cart boundary.
        cartItem.ReviewValueTagIds=cartItem.ValueTagIds
            .Where(tagId=>services.Store.IsIntrinsicValueTag(tagId,cartItem.ValueTagData)||services.Store.IsValueTagEnabled(tagId,state.LocationName))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        cartItem.ReviewValueTagSnapshotCaptured=true;

        // Promotional gifts add no satisfaction. Otherwise the delta is the demand bonus plus
        // PurchaseBase times quantity: DemandSatisfied 5, PurchaseBase 2 and quantity 3 give 5 + 6
        // = 11. A negative PurchaseBase counts as 0, and a quantity below 1 counts as 1.
        var reviewSatisfaction=cartItem.IsPromotionalGift?0
            :(demandSatisfied?state.BehaviorSnapshot.SatisfactionRules.DemandSatisfied:0)
               +Math.Max(0,state.BehaviorSnapshot.SatisfactionRules.PurchaseBase)*Math.Max(1,cartItem.Quantity);
        cartItem.SatisfactionDelta+=reviewSatisfaction;
    }

    /// <summary>
    /// Call after PrepareCustomerCartItem, which sets SatisfactionDelta and the review tag snapshot
    /// that this method merges and applies.
    /// </summary>
    public void CommitPreparedCustomerCartItem(MirrorCustomerState state,CustomerCartItem cartItem)
    {
        var existing=state.Cart.FirstOrDefault(candidate=>CartItemsCanMerge(candidate,cartItem));
        if(existing!=null)
        {
            existing.Quantity+=Math.Max(1,cartItem.Quantity);
            existing.ShopMechanicTipAmount+=Math.Max(0,cartItem.ShopMechanicTipAmount);
            if(cartItem.SourceBatchSnapshot!=null)existing.SourceBatchSnapshot=CartInventoryRecoveryAlgorithms.CaptureSourceBatch(cartItem.SourceBatchSnapshot);
            // On a merge, satisfaction adds up, the customer score keeps the larger value, and
            // poster and effect ids are combined without case-insensitive duplicates.
            existing.SatisfactionDelta+=cartItem.SatisfactionDelta;
            existing.CustomerScore=Math.Max(existing.CustomerScore,cartItem.CustomerScore);
            foreach(var id in cartItem.AppliedPosterIds)if(!existing.AppliedPosterIds.Contains(id,StringComparer.OrdinalIgnoreCase))existing.AppliedPosterIds.Add(id);
            foreach(var id in cartItem.AppliedEffectIds)if(!existing.AppliedEffectIds.Contains(id,StringComparer.OrdinalIgnoreCase))existing.AppliedEffectIds.Add(id);
        }
        else
        {
            if(string.IsNullOrWhiteSpace(cartItem.LineId))cartItem.LineId=Guid.NewGuid().ToString("N");
            state.Cart.Add(cartItem);
        }

        // Customer satisfaction grows by the incoming item's delta, whether it merged or became a
        // new entry.
        state.Satisfaction+=cartItem.SatisfactionDelta;
        services.Reviews.QueueInStoreReviewPreview(state);
    }

    /// <summary>
    /// Whether the HUD may start checkout for this customer: the customer is the queue head, has a cart
    /// (or, on a farmhand, a pending checkout run), and the local player is within two tiles of the register.
    /// </summary>
    public bool CanStartHudCheckout(MirrorCustomerState state)
    {
        return state.Phase==MirrorCustomerPhase.WaitingForCheckout
            &&state.RegisterQueueIndex==0
            &&(state.Cart.Count>0||(!Context.IsMainPlayer&&!string.IsNullOrWhiteSpace(state.CheckoutRunId)&&state.ReceiptTotalPreview>=0))
            &&HasValidRegisterBinding(state)
            &&IsPlayerNearRegister(state);
    }

    /// <summary>
    /// Completes checkout for one HUD-activated queue head. A farmhand claims the receipt locally;
    /// the host finishes the checkout directly.
    /// </summary>
    public bool CompleteHudCheckout(string customerId,int? finalizedTotal)
    {
        var state=services.Save.Current.MirrorCustomers.FirstOrDefault(candidate=>candidate.Id.Equals(customerId,StringComparison.OrdinalIgnoreCase));
        // Only the host requires a non-empty cart here. A farmhand relies on its run id instead.
        if(state==null||state.Phase!=MirrorCustomerPhase.WaitingForCheckout||state.RegisterQueueIndex!=0||(state.Cart.Count==0&&Context.IsMainPlayer)||!HasValidRegisterBinding(state))return false;
        if(!Context.IsMainPlayer)
        {
            CustomerCheckoutHud.HideReceipt(state.Id);
            // A missing finalized total is sent as 0.
            return services.ReceiptClaims.TryClaimLocally(state.Id,state.CheckoutRunId,finalizedTotal??0);
        }
        // On the host, the local player is recorded as the claimant.
        return CompleteHostClaimedCheckout(state.Id,state.CheckoutRunId,finalizedTotal??0,Game1.player.UniqueMultiplayerID);
    }

    /// <summary>
    /// Host-side completion of a claimed checkout: validates the queue head and checkout run, finishes the
    /// checkout, sends the customer out of the store, and saves.
    /// </summary>
    internal bool CompleteHostClaimedCheckout(string customerId,string checkoutRunId,int finalizedTotal,long claimantPlayerId)
    {
        var state=services.Save.Current.MirrorCustomers.FirstOrDefault(candidate=>candidate.Id.Equals(customerId,StringComparison.OrdinalIgnoreCase));
        // The run id must match the customer's current checkout run (compared case-insensitively),
        // so a claim made for an earlier run is refused.
        if(state==null||!state.CheckoutRunId.Equals(checkoutRunId,StringComparison.OrdinalIgnoreCase)||state.Phase!=MirrorCustomerPhase.WaitingForCheckout||state.RegisterQueueIndex!=0||state.Cart.Count==0||!HasValidRegisterBinding(state))return false;
        var checkoutTotal=services.Checkout.FinishCustomerCheckout(state,finalizedTotal,claimantPlayerId:claimantPlayerId);
        Game1.addHUDMessage(new HUDMessage(I18n.Get("customer.checkout_done",new{Items=checkoutTotal}),HUDMessage.newQuest_type));
        // The customer is sent away before the queues are reconciled, so the reconciliation no
        // longer counts them in the queue.
        BeginCustomerLeavingStore(state);
        ReconcileRegisterQueues();
        services.Save.Save();
        return true;
    }

    // Checkout requires the local player to stand within two tiles of the register queue tile.
    private bool IsPlayerNearRegister(MirrorCustomerState state)
    {
        if(Game1.player==null||Game1.currentLocation==null)return false;
        if(!Game1.currentLocation.NameOrUniqueName.Equals(state.LocationName,StringComparison.OrdinalIgnoreCase))return false;
        // Point.Zero means the tile is unset. The register tile is used when there is no queue
        // tile, and checkout is refused when neither is set.
        var register=state.RegisterQueueTile!=Point.Zero?state.RegisterQueueTile:state.RegisterTile;
        if(register==Point.Zero)return false;
        return Distance(Game1.player.TilePoint,register)<=2;
    }

    /// <summary>
    /// Quantity, tip, line id, source batch snapshot, satisfaction, score and applied poster and
    /// effect ids are left out of the comparison. Merges add or combine those fields, and every
    /// other field must be equal. String fields compare case-insensitively.
    /// </summary>
    private static bool CartItemsCanMerge(CustomerCartItem left, CustomerCartItem right)
        => left.ItemId.Equals(right.ItemId, StringComparison.OrdinalIgnoreCase)
            && left.UnitPrice == right.UnitPrice
            && left.BaseUnitPrice == right.BaseUnitPrice
            && left.IsTargetItem == right.IsTargetItem
            && left.SourceShelfInstanceId.Equals(right.SourceShelfInstanceId, StringComparison.OrdinalIgnoreCase)
            && left.BatchId.Equals(right.BatchId, StringComparison.OrdinalIgnoreCase)
            && left.StockedDay == right.StockedDay
            && left.ShelfLifeDays == right.ShelfLifeDays
            && left.RecommendedTemperature.Equals(right.RecommendedTemperature, StringComparison.OrdinalIgnoreCase)
            && left.FreshnessState.Equals(right.FreshnessState, StringComparison.OrdinalIgnoreCase)
            && left.StoredTemperature.Equals(right.StoredTemperature, StringComparison.OrdinalIgnoreCase)
            && left.PreserveType.Equals(right.PreserveType, StringComparison.OrdinalIgnoreCase)
            && left.PreservedItemId.Equals(right.PreservedItemId, StringComparison.OrdinalIgnoreCase)
            && left.TintColor.Equals(right.TintColor, StringComparison.OrdinalIgnoreCase)
            && left.ColorSameIndexAsParentSheetIndex == right.ColorSameIndexAsParentSheetIndex
            && left.ClothingColor.Equals(right.ClothingColor, StringComparison.OrdinalIgnoreCase)
            && left.ClothingIsPrismatic == right.ClothingIsPrismatic
            && left.IsPromotionalGift == right.IsPromotionalGift
            && left.IsServiceFee == right.IsServiceFee
            && left.IsRestaurantOrderItem==right.IsRestaurantOrderItem
            && left.ReviewArchetypeId.Equals(right.ReviewArchetypeId,StringComparison.OrdinalIgnoreCase)
            && left.ReviewShopTypeId.Equals(right.ReviewShopTypeId,StringComparison.OrdinalIgnoreCase)
            && left.ReviewCombinationId.Equals(right.ReviewCombinationId,StringComparison.OrdinalIgnoreCase)
            && left.ReviewOrderLineId.Equals(right.ReviewOrderLineId,StringComparison.OrdinalIgnoreCase)
            && left.ReviewProductForm.Equals(right.ReviewProductForm,StringComparison.OrdinalIgnoreCase)
            && left.ReviewCategoryId.Equals(right.ReviewCategoryId,StringComparison.OrdinalIgnoreCase)
            && left.RestaurantPreparationFacts.IngredientCount==right.RestaurantPreparationFacts.IngredientCount
            && left.RestaurantPreparationFacts.WashedIngredientCount==right.RestaurantPreparationFacts.WashedIngredientCount
            && left.RestaurantPreparationFacts.ChoppedIngredientCount==right.RestaurantPreparationFacts.ChoppedIngredientCount
            && left.RestaurantPreparationFacts.CookingOutcome.Equals(right.RestaurantPreparationFacts.CookingOutcome,StringComparison.OrdinalIgnoreCase)
            && left.RestaurantPreparationFacts.UsedCleanPlate==right.RestaurantPreparationFacts.UsedCleanPlate
            && left.RestaurantPreparationFacts.CorrectDish==right.RestaurantPreparationFacts.CorrectDish
            && HaveSameStringSet(left.ValueTagIds,right.ValueTagIds)
            && left.ReviewValueTagSnapshotCaptured==right.ReviewValueTagSnapshotCaptured
            && HaveSameStringSet(left.ReviewValueTagIds,right.ReviewValueTagIds)
            && HaveSameStringDictionary(left.ValueTagData,right.ValueTagData);

    private static bool HaveSameStringSet(IReadOnlyCollection<string> left,IReadOnlyCollection<string> right)
        => left.Count==right.Count&&left.All(value=>right.Contains(value,StringComparer.OrdinalIgnoreCase));

    private static bool HaveSameStringDictionary(IReadOnlyDictionary<string,string> left,IReadOnlyDictionary<string,string> right)
        => left.Count==right.Count&&left.All(pair=>right.TryGetValue(pair.Key,out var value)&&value.Equals(pair.Value,StringComparison.OrdinalIgnoreCase));

    private bool IsCurrentShelfTargetValid(MirrorCustomerState state, NPC npc)
    {
        // A target stays valid only if its shelf still exists and is in the NPC's current
        // location.
        if (string.IsNullOrWhiteSpace(state.TargetShelfInstanceId)
            || !TryGetShelfById(state.TargetShelfInstanceId, out var shelf)
            || shelf == null
            || npc.currentLocation == null
            || !shelf.LocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            return false;

        // A NoStock target holds only while the shelf stays empty. Every other kind of target
        // needs stock.
        if (state.TargetVisitKind.Equals("NoStock", StringComparison.OrdinalIgnoreCase))
        {
            if (services.Store.GetShelfSlot(shelf).Quantity > 0)
                return false;
        }
        else
        {
            if (services.Store.GetShelfSlot(shelf).Quantity <= 0)
                return false;
            // A ClawMachine target must still be a claw machine. A NoMatch target skips the demand
            // check. Any other target needs an unvisited batch that matches the current intent.
            if (state.TargetVisitKind.Equals("ClawMachine", StringComparison.OrdinalIgnoreCase))
            {
                if(!StoreService.IsClawMachine(shelf)||services.Store.GetShelfSlot(shelf).Quantity<=0)return false;
            }
            else if (!state.TargetVisitKind.Equals("NoMatch", StringComparison.OrdinalIgnoreCase) && !TryFindDemandBatch(state, shelf, out _, out _))
                return false;
        }

        // The specific stand tile is preferred, with the shelf tile as fallback. The chosen tile
        // must be set and walkable for this NPC.
        var tile = state.TargetShelfStandTile == Point.Zero ? state.ShelfTile : state.TargetShelfStandTile;
        return tile != Point.Zero && services.Store.IsNpcPathTileWalkable(npc.currentLocation, tile, npc);
    }

    private bool TryGetShelfById(string shelfInstanceId, out ShelfState shelf)
        => services.ShopSimulation.StoreIndex.TryGetShelf(shelfInstanceId, out shelf!)
            && shelf != null;

    private bool TryFindDemandBatch(MirrorCustomerState state, ShelfState shelf, out ShelfStockBatchState batch, out CosItemDef item)
    {
        var profile=services.ShopProfiles.GetActiveLine(state.Order);
        // The check is (line is exhibit) != (shelf is exhibition). Exhibit lines only match
        // exhibition shelves, and all other lines only match other shelves.
        if(profile?.ProductForm.Equals("ExhibitVisit",StringComparison.OrdinalIgnoreCase)==true!=StoreService.IsExhibitionShelf(shelf)){batch=null!;item=null!;return false;}
        foreach (var (candidateBatch, candidateItem) in services.Store.EnumerateShelfBatches(shelf))
        {
            // The first batch in enumeration order wins. A batch is skipped once its item has been
            // visited on this shelf.
            if (BatchMatchesCurrentIntent(state, candidateBatch, candidateItem)
                && !state.RouteMemory.VisitedShelfItemKeys.Contains(GetShelfItemVisitKey(shelf,candidateBatch.ItemId),StringComparer.OrdinalIgnoreCase))
            {
                batch = candidateBatch;
                item = candidateItem;
                return true;
            }
        }
        batch = null!;
        item = null!;
        return false;
    }

    private bool BatchMatchesCurrentIntent(MirrorCustomerState state, ShelfStockBatchState batch, CosItemDef item)
    {
        // Gift batches never match, and this check runs before any intent or order line is
        // considered.
        if(services.Promotions.IsGiftBatch(batch,item))return false;
        var profile=services.ShopProfiles.GetActiveLine(state.Order);
        if(profile?.ProductForm.Equals("ExhibitVisit",StringComparison.OrdinalIgnoreCase)==true)
            // Exhibit visits count the exhibits ResolveAntiqueVisit charges for (artifacts, minerals
            // and board game items) that are still in stock.
            return item.Category is CosItemCategory.Artifact or CosItemCategory.Entertainment or CosItemCategory.Mineral && batch.Quantity>0;
        // For any line form other than Loose, the batch's product_form tag must equal the line's
        // form.
        if(profile!=null&&!profile.ProductForm.Equals("Loose",StringComparison.OrdinalIgnoreCase)&&!(batch.ValueTagData.TryGetValue("product_form",out var batchForm)&&batchForm.Equals(profile.ProductForm,StringComparison.OrdinalIgnoreCase)))
            return false;
        // A promotion target overrides every intent below. It matches only the exact item id,
        // preserve type and preserved item id, joined with the pipe character, compared with the
        // text after the flag prefix. Only the first such flag is used.
        var flag=state.Memory?.Flags.FirstOrDefault(candidate=>candidate.StartsWith("promotion-target:",StringComparison.OrdinalIgnoreCase));
        if(!string.IsNullOrWhiteSpace(flag))
        {
            var target=flag["promotion-target:".Length..];
            return $"{item.Id}|{batch.PreserveType}|{batch.PreservedItemId}".Equals(target,StringComparison.OrdinalIgnoreCase);
        }
        var intent=state.CurrentIntent;
        if(intent?.Type==CustomerIntentType.UseEntertainment)return batch.Quantity>0;
        if (intent?.Type==CustomerIntentType.PurchaseTag && !string.IsNullOrWhiteSpace(intent.TargetTagId))
            return services.Store.GetActiveValueTagIdsForBatch(batch).Contains(intent.TargetTagId, StringComparer.OrdinalIgnoreCase);
        if (intent?.Type is CustomerIntentType.BrowsePopularShelf or CustomerIntentType.VisitShelf)
        {
            // Browsing or visiting without a specific target item accepts any stocked batch. With
            // a target item, the checks continue below.
            if (string.IsNullOrWhiteSpace(intent.TargetItemId))return batch.Quantity>0;
        }
        if (profile?.AcceptAnyStockedItem==true)return batch.Quantity>0;
        // A line that requires the age fact rejects batches without age information before the
        // need is checked.
        if(profile!=null&&profile.RequiredFactIds.Contains("age",StringComparer.OrdinalIgnoreCase)&&!services.Store.HasAgeInformation(batch,item))return false;
        return BatchMatchesNeed(batch, item, state.Need);
    }
}
