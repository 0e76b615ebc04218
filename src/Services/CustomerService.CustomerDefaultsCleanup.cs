/*
 * Keeps mirror customers consistent and tears them down. Customer records with gaps get default
 * values and clamped behavior settings. A leaving customer has its cart emptied, its runtime
 * character taken out of every location, its path bookkeeping cleared, and the real NPC it stood
 * in for made visible again. The real NPC stays hidden while its mirror is active, and its
 * original visibility is recorded in hiddenNpcs so the restore puts back exactly what was there.
 * Path state lives in several dictionaries whose keys begin with the customer Id, cleared by
 * prefix or by phase key. Door and entry tiles come from warps first, then from shelves, and
 * Point.Zero means no tile was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewModdingAPI;
using StardewValley.Characters;
using StardewValley.Network;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Normalizes a customer in place: it fills blank ids and missing sub-objects and clamps
    /// numbers into ranges, so later code can read them without null or range checks. Need and
    /// Order are created before the forced-order step because CreateForcedOrder reads
    /// customer.Need.
    /// </summary>
    private void EnsureCustomerDefaults(MirrorCustomerState customer)
    {
        if (string.IsNullOrWhiteSpace(customer.Id))
        {
            customer.Id = Guid.NewGuid().ToString("N");
        }
        if (string.IsNullOrWhiteSpace(customer.BehaviorId))
        {
            customer.BehaviorId = "default";
        }
        customer.Need ??= new CustomerNeedState();
        customer.Order ??= new CustomerOrderState();
        customer.Order.Lines ??= [];
        // An empty order with an assigned location is rebuilt from the need, and the whole Order
        // object is replaced.
        if (customer.Order.Lines.Count == 0 && !string.IsNullOrWhiteSpace(customer.OrderAssignedLocationName))
        {
            customer.Order = CreateForcedOrder(customer.Need);
        }
        // A snapshot is taken only when none exists or it has no id; an existing snapshot is kept
        // but is still clamped below. If BehaviorId names no loaded behavior,
        // ResolveCustomerBehavior picks one and BehaviorId is overwritten with that behavior's id.
        if (customer.BehaviorSnapshot == null || string.IsNullOrWhiteSpace(customer.BehaviorSnapshot.Id))
        {
            CustomerBehaviorDef behavior = services.Data.CustomerBehaviors.TryGetValue(customer.BehaviorId, out CustomerBehaviorDef? loadedBehavior)
                ? loadedBehavior
                : ResolveCustomerBehavior();
            customer.BehaviorId = behavior.Id;
            // The snapshot is a copy, so the clamps that follow change only this customer and not
            // the definition held in services.Data.
            customer.BehaviorSnapshot = CloneBehavior(behavior);
        }
        // MaxActiveCustomers and MaxRegisterQueueLength are held to 1..12, so a loaded 0 becomes 1
        // and a loaded 40 becomes 12.
        customer.BehaviorSnapshot.MaxActiveCustomers = Math.Clamp(customer.BehaviorSnapshot.MaxActiveCustomers, 1, 12);
        // Inspect ticks are floored at SourceRouteDeferredRetryTicks and capped at 600.
        customer.BehaviorSnapshot.InspectTicks = Math.Clamp(customer.BehaviorSnapshot.InspectTicks, SourceRouteDeferredRetryTicks, 600);
        customer.BehaviorSnapshot.MaxRegisterQueueLength = Math.Clamp(customer.BehaviorSnapshot.MaxRegisterQueueLength, 1, 12);
        customer.BehaviorSnapshot.RouteWeights ??= new CustomerRouteWeights();
        customer.BehaviorSnapshot.SatisfactionRules ??= new CustomerSatisfactionRules();
        customer.BehaviorSnapshot.TipRules ??= new CustomerTipRules();
        // Tip amounts are floored at zero: negative values become 0 and positive values are kept
        // as they are.
        customer.BehaviorSnapshot.TipRules.Positive = Math.Max(0, customer.BehaviorSnapshot.TipRules.Positive);
        customer.BehaviorSnapshot.TipRules.Neutral = Math.Max(0, customer.BehaviorSnapshot.TipRules.Neutral);
        customer.BehaviorSnapshot.TipRules.Negative = Math.Max(0, customer.BehaviorSnapshot.TipRules.Negative);
        customer.BehaviorSnapshot.PathFailurePolicy ??= new CustomerPathFailurePolicy();
        // Retry ticks use the same floor and cap as inspect ticks, and the failure limit is held
        // to 1..10.
        customer.BehaviorSnapshot.PathFailurePolicy.RetryTicks = Math.Clamp(customer.BehaviorSnapshot.PathFailurePolicy.RetryTicks, SourceRouteDeferredRetryTicks, 600);
        customer.BehaviorSnapshot.PathFailurePolicy.MaxFailures = Math.Clamp(customer.BehaviorSnapshot.PathFailurePolicy.MaxFailures, 1, 10);
        // Point.Zero marks an unset tile here, so a missing stand tile falls back to the shelf
        // tile itself.
        if (customer.TargetShelfStandTile == Point.Zero && customer.ShelfTile != Point.Zero)
        {
            customer.TargetShelfStandTile = customer.ShelfTile;
        }
        // A queued customer (index 0 or more) that has no queue tile falls back to the register
        // tile.
        if (customer.RegisterQueueIndex >= 0 && customer.RegisterQueueTile == Point.Zero && customer.RegisterTile != Point.Zero)
        {
            customer.RegisterQueueTile = customer.RegisterTile;
        }
        // Blank demand ids on the customer are copied from its need.
        if (string.IsNullOrWhiteSpace(customer.DemandProfileId))
        {
            customer.DemandProfileId = customer.Need.DemandProfileId;
        }
        if (string.IsNullOrWhiteSpace(customer.DemandGroupId))
        {
            customer.DemandGroupId = customer.Need.DemandGroupId;
        }
        // The need's count is filled from the customer's own count when it is zero or less. The
        // customer's count is then clamped to 1..12, taking the need's value when its own is
        // unset. Example: customer 20 and need 0 give need 20 and customer 12; customer 0 and need
        // 0 give need 1 and customer 1. The need's count itself is not capped.
        if (customer.Need.MaxPurchaseCount <= 0)
        {
            customer.Need.MaxPurchaseCount = Math.Max(1, customer.MaxPurchaseCount);
        }
        customer.MaxPurchaseCount = Math.Clamp(customer.MaxPurchaseCount <= 0 ? customer.Need.MaxPurchaseCount : customer.MaxPurchaseCount, 1, 12);
        // A limit of zero or less becomes 6; positive limits are kept and not capped.
        if (customer.VisitPurchaseLimit <= 0)
        {
            customer.VisitPurchaseLimit = 6;
        }
    }

    /// <summary>
    /// Builds a new definition with new nested rule objects and copies each value field by field,
    /// so the result shares none of the nested rule objects with source.
    /// </summary>
    private static CustomerBehaviorDef CloneBehavior(CustomerBehaviorDef source)
    {
        return new CustomerBehaviorDef
        {
            Id = source.Id,
            MaxActiveCustomers = source.MaxActiveCustomers,
            InspectTicks = source.InspectTicks,
            MaxRegisterQueueLength = source.MaxRegisterQueueLength,
            RouteWeights = new CustomerRouteWeights
            {
                DemandMatchBonus = source.RouteWeights.DemandMatchBonus,
                PriceAttractionPerGold = source.RouteWeights.PriceAttractionPerGold,
                PathLengthPenalty = source.RouteWeights.PathLengthPenalty,
                CrowdingPenalty = source.RouteWeights.CrowdingPenalty,
                RandomShelfBonus = source.RouteWeights.RandomShelfBonus
            },
            SatisfactionRules = new CustomerSatisfactionRules
            {
                PurchaseBase = source.SatisfactionRules.PurchaseBase,
                DemandSatisfied = source.SatisfactionRules.DemandSatisfied,
                QueueJoin = source.SatisfactionRules.QueueJoin,
                QueueBlocked = source.SatisfactionRules.QueueBlocked,
                PathFailure = source.SatisfactionRules.PathFailure,
                LeaveWithoutPurchase = source.SatisfactionRules.LeaveWithoutPurchase
            },
            TipRules = new CustomerTipRules
            {
                Positive = source.TipRules.Positive,
                Neutral = source.TipRules.Neutral,
                Negative = source.TipRules.Negative
            },
            PathFailurePolicy = new CustomerPathFailurePolicy
            {
                RetryTicks = source.PathFailurePolicy.RetryTicks,
                MaxFailures = source.PathFailurePolicy.MaxFailures,
                ShelfFailureAction = source.PathFailurePolicy.ShelfFailureAction,
                RegisterFailureAction = source.PathFailurePolicy.RegisterFailureAction,
                QueueBlockedAction = source.PathFailurePolicy.QueueBlockedAction
            }
        };
    }

    /// <summary>
    /// Hides the real NPC and its shadow, and records its prior state only on the first call for
    /// that name. Later calls while it is hidden leave the record alone, so the record is never
    /// overwritten with the already-hidden flags.
    /// </summary>
    private void HideRealNpc(NPC npc)
    {
        if (!hiddenNpcs.ContainsKey(npc.Name))
        {
            hiddenNpcs[npc.Name] = new HiddenNpcState(npc.IsInvisible, npc.HideShadow);
            npc.IsInvisible = true;
            npc.HideShadow = true;
        }
    }

    /// <summary>
    /// The staged-hidden entry is dropped even when no original state was recorded.
    /// </summary>
    private void RestoreHiddenNpc(string npcName)
    {
        vanillaSaveStagedHiddenNpcs.Remove(npcName);
        if (!hiddenNpcs.TryGetValue(npcName, out HiddenNpcState original))
        {
            return;
        }
        // If the NPC can no longer be found, its flags are not restored, but its record is still
        // removed below.
        if (Game1.getCharacterFromName(npcName) is { } npc)
        {
            npc.IsInvisible = original.WasInvisible;
            npc.HideShadow = original.HadHiddenShadow;
        }
        hiddenNpcs.Remove(npcName);
    }

    private void RestoreAllHiddenNpcs()
    {
        // The keys are copied first because RestoreHiddenNpc removes entries from hiddenNpcs
        // during the loop.
        foreach (string npcName in hiddenNpcs.Keys.ToArray())
        {
            RestoreHiddenNpc(npcName);
        }
    }

    /// <summary>
    /// Removes a customer completely. The leave event and effects run first, while the state is
    /// still intact. Then the cart is emptied, the runtime character and each per-customer record
    /// are dropped, the real NPC is restored, the queues are reconciled and the save is written.
    /// </summary>
    private void RemoveCustomerAndRestore(MirrorCustomerState state, NPC npc)
    {
        services.ShopSimulation.Publish(ShopEventType.BeforeCustomerLeave, state, null, "", 0);
        services.Effects.ApplyBeforeCustomerLeave(state);
        // This is read before RestoreHiddenNpc below removes the entry, for the realNpcExists
        // check.
        bool didHideRealNpc = hiddenNpcs.ContainsKey(state.RealNpcName);
        bool didReturnCartItems = state.Cart.Count > 0;
        // This must run before runtimeCustomers.Remove, because TryReturnCartItemToPlayer looks up
        // the live NPC there to decide where items are dropped.
        if (didReturnCartItems)
        {
            ReturnCartItemsToShelves(state, "remove-customer");
        }

        RemoveRuntimeCustomerFromAllLocations(npc);
        runtimeCustomers.Remove(state.Id);
        liveCustomerIds.Remove(state.Id);
        preparedCustomerPaths.Remove(state.Id);
        demandTargetScans.Remove(state.Id);
        MarkRegisterQueueDirty(state.LocationName);
        if (services.Restaurant.IsRestaurantCustomer(state))
        {
            MarkRestaurantQueueDirty(state.LocationName, true);
        }
        services.Save.Current.MirrorCustomers.RemoveAll(candidate => candidate.Id == state.Id);
        services.Reviews.ForgetCustomerPreview(state.Id);
        services.Save.Current.CustomerTraffic.LeftCustomerCount++;
        RestoreHiddenNpc(state.RealNpcName);
        returnSourceRoutePlans.Remove(state.Id);
        leavingTargetCandidateIndexes.Remove(state.Id);
        ClearCustomerRouteCycleState(state);
        // True when the real NPC is found and it either was never hidden or its hidden record has
        // since been cleared.
        bool realNpcExists = Game1.getCharacterFromName(state.RealNpcName) != null && (!didHideRealNpc || !hiddenNpcs.ContainsKey(state.RealNpcName));
        FinalizeDebugCustomerLifecycle(state, npc, realNpcExists);
        ClearActiveRouteSteps(state);
        ClearPath(state);
        ReconcileRegisterQueues();
        services.Save.Save(false);
    }

    /// <summary>
    /// Empties the cart of returnable goods and logs the outcome. Counts are in units, and each row
    /// counts as at least 1 even when its quantity is 0 or less.
    /// </summary>
    private void ReturnCartItemsToShelves(MirrorCustomerState state, string reason)
    {
        if (state.Cart.Count == 0)
        {
            return;
        }
        int expected = state.Cart.Sum(item => Math.Max(1, item.Quantity));
        int returned = 0;
        // Iterates over a copy because rows are removed from state.Cart inside the loop.
        foreach (CustomerCartItem cartItem in state.Cart.ToList())
        {
            // Service fees are not goods, so they are taken out of expected and dropped from the
            // cart.
            if (cartItem.IsServiceFee)
            {
                expected -= Math.Max(1, cartItem.Quantity);
                state.Cart.Remove(cartItem);
                continue;
            }
            // Restaurant order items are treated as already bought. They move to
            // CompletedPurchaseItems unless a row with the same LineId, ignoring case, is already
            // there.
            if (cartItem.IsRestaurantOrderItem)
            {
                expected -= Math.Max(1, cartItem.Quantity);
                if (!state.CompletedPurchaseItems.Any(item => item.LineId.Equals(cartItem.LineId, StringComparison.OrdinalIgnoreCase)))
                {
                    state.CompletedPurchaseItems.Add(cartItem);
                }
                state.Cart.Remove(cartItem);
                continue;
            }
            // A shelf return is tried first, and the player drop only if that fails. Rows that
            // fail both stay in the cart and appear in the logged rows count.
            if (services.Store.TryReturnCartItemToShelf(cartItem)
                || TryReturnCartItemToPlayer(cartItem, state))
            {
                returned += Math.Max(1, cartItem.Quantity);
                state.Cart.Remove(cartItem);
                // The sale is undone, so the promotional demand it used up is given back.
                if (cartItem.SourceBatchSnapshot is not null && services.Store.TryResolveStockItemDef(cartItem.ItemId, out var def) && def is not null)
                    services.Promotions.RestorePromotionalDemand(def, cartItem.SourceBatchSnapshot, Math.Max(1, cartItem.Quantity));
            }
        }
        services.Reviews.QueueInStoreReviewPreview(state);
        // Example: a row of quantity 2 that is returned and a row of quantity 0 (counted as 1)
        // that fails give expected 3 and returned 2, which logs a warning with rows=1.
        LogLevel level = returned == expected ? LogLevel.Info : LogLevel.Warn;
        services.Monitor.Log($"COS customer cart returned: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, reason={reason}, returned={returned}, expected={expected}, rows={state.Cart.Count}", level);
    }

    /// <summary>
    /// Picks where a cart item handed back to the player is placed. First choice is the live
    /// customer NPC's location and tile. Next is the route location, at the route tile, or at the
    /// player's tile when the route tile is unset. Last is the current location at the player's
    /// tile.
    /// </summary>
    private bool TryReturnCartItemToPlayer(CustomerCartItem cartItem, MirrorCustomerState state)
    {
        GameLocation? targetLocation = null;
        Vector2 fallbackTile = Vector2.Zero;
        if (runtimeCustomers.TryGetValue(state.Id, out NPC? npc) && npc.currentLocation != null)
        {
            targetLocation = npc.currentLocation;
            fallbackTile = npc.TilePoint.ToVector2();
        }
        else if (!string.IsNullOrWhiteSpace(state.RouteLocationName))
        {
            targetLocation = Game1.getLocationFromName(state.RouteLocationName);
            fallbackTile = state.RouteTile == Point.Zero
                ? Game1.player.TilePoint.ToVector2()
                : state.RouteTile.ToVector2();
        }
        else
        {
            targetLocation = Game1.currentLocation;
            fallbackTile = Game1.player.TilePoint.ToVector2();
        }
        return services.Store.TryReturnCartItemToPlayer(cartItem, targetLocation, fallbackTile);
    }

    /// <summary>
    /// Removes every character whose name starts with the runtime customer prefix from all
    /// locations, whether or not it is tracked in runtimeCustomers. Matches are copied to an array
    /// before removal so the characters list is not changed while it is enumerated, and returning
    /// true keeps the walk going.
    /// </summary>
    private void RemoveAllRuntimeCustomerCharacters()
    {
        Utility.ForEachLocation(static location =>
        {
            foreach (NPC npc in location.characters.Where(npc => npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                location.characters.Remove(npc);
            }
            return true;
        }, true, true);
    }

    /// <summary>
    /// Delegates to RuntimeRoutes, which handles registering the NPC in the location.
    /// </summary>
    private void EnsureCharacterRegistered(NPC npc, GameLocation location)
    {
        services.RuntimeRoutes.RegisterUnique(npc, location);
    }

    private void RemoveRuntimeCustomerFromAllLocations(NPC npc)
    {
        services.RuntimeRoutes.RemoveFromAllLocations(npc);
    }

    /// <summary>
    /// Removes the NPC, and any character sharing its name, from every location except target.
    /// </summary>
    private void RemoveRuntimeCustomerFromOtherLocations(NPC npc, GameLocation target)
    {
        Utility.ForEachLocation(location =>
        {
            if (ReferenceEquals(location, target))
            {
                return true;
            }
            RemoveCharacterReference(location, npc);
            return true;
        }, true, true);
    }

    private void RemoveCharacterReference(GameLocation location, NPC npc)
    {
        // Walks backwards so RemoveAt does not shift indexes that are still to be visited. It
        // matches the same instance or any character with the same name, ignoring case.
        for (int index = location.characters.Count - 1; index >= 0; index--)
        {
            NPC candidate = location.characters[index];
            if (ReferenceEquals(candidate, npc) || candidate.Name.Equals(npc.Name, StringComparison.OrdinalIgnoreCase))
            {
                location.characters.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Keeps the given instance and removes only other characters with the same name, ignoring
    /// case.
    /// </summary>
    private void RemoveDuplicateRuntimeCustomerReferences(GameLocation location, NPC npc)
    {
        for (int index = location.characters.Count - 1; index >= 0; index--)
        {
            NPC candidate = location.characters[index];
            if (!ReferenceEquals(candidate, npc) && candidate.Name.Equals(npc.Name, StringComparison.OrdinalIgnoreCase))
            {
                location.characters.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Drops path state for a customer across all phases by matching dictionary keys that start
    /// with its Id. It also stops the live NPC and resets the stored route fields.
    /// </summary>
    private void ClearPath(MirrorCustomerState state, bool preservePreparedPath = false, bool allowRepicking = true, bool keepFailureReason = false, bool clearFailureReason = true, bool preserveArrival = true)
    {
        // allowRepicking: false keeps the route's target and location, so the path is dropped without a new target being
        // picked; keepFailureReason or clearFailureReason: false keep the recorded path reasons; preserveArrival: false
        // also forgets that the customer had arrived at its shelf stand.
        if (!preservePreparedPath)
        {
            preparedCustomerPaths.Remove(state.Id);
        }
        if (runtimeCustomers.TryGetValue(state.Id, out NPC? npc))
        {
            // Clearing both controllers and halting stops the NPC where it stands, so it does not
            // keep walking an old path.
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            npc.Halt();
        }
        // When allowRepicking is false this filter matches nothing, so targets and locations
        // survive.
        foreach (string key in activePathTargets.Keys.Where(key => allowRepicking && key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            activePathTargets.Remove(key);
        }
        foreach (string key in activePathLocations.Keys.Where(key => allowRepicking && key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            activePathLocations.Remove(key);
        }
        foreach (string key in activePathReasons.Keys.Where(key => clearFailureReason && !keepFailureReason && key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            activePathReasons.Remove(key);
        }
        // Retry timers and failure counts are cleared whatever the flags say.
        foreach (string key in nextPathRetryTicks.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            nextPathRetryTicks.Remove(key);
        }
        foreach (string key in pathFailureCounts.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            pathFailureCounts.Remove(key);
        }
        foreach (string key in nextCustomerSlowUpdateLogTicks.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            nextCustomerSlowUpdateLogTicks.Remove(key);
        }
        foreach (string key in nextLongOffscreenRouteLogTicks.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            nextLongOffscreenRouteLogTicks.Remove(key);
        }
        foreach (string key in pendingRouteCursors.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            pendingRouteCursors.Remove(key);
        }
        returnRoutePlanReadyTicks.Remove(state.Id);
        nextReturnRoutePlanLogTicks.Remove(state.Id);
        nextLeavingTargetDiagnosticLogTicks.Remove(state.Id);
        outdoorBubbleStates.Remove(state.Id);
        state.PathPlanId = "";
        state.PathSegmentKind = "";
        state.PathNodes.Clear();
        state.PathNodeIndex = 0;
        state.PathBlockedTicks = 0;
        state.RouteIntent = "";
        if (!preserveArrival)
            (state.HasArrivedAtShelfStand, state.ShelfArrivalTick) = (false, -1);
        ClearOffscreenRoute(state);
        ResetRouteStall(state);
    }

    /// <summary>
    /// Clears path state for one phase only. It uses the single key from GetPathKey plus any
    /// pending cursor keys that start with Id:phase:.
    /// </summary>
    private void ClearPathForPhase(MirrorCustomerState state, MirrorCustomerPhase phase, bool clearFailureState = false, bool clearString = true, bool resetProtectedMovement = true, bool preserveArrival = true)
    {
        // clearString: false keeps the stored route (plan, nodes, intent) while the controller is dropped;
        // resetProtectedMovement: false leaves the NPC's own movement alone; preserveArrival: false resets the shelf arrival.
        preparedCustomerPaths.Remove(state.Id);
        // The NPC is stopped only when phase is the customer's current phase, so clearing another
        // phase's path does not interrupt movement under way.
        if (resetProtectedMovement && phase == state.Phase && runtimeCustomers.TryGetValue(state.Id, out NPC? npc))
        {
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            npc.Halt();
        }
        string key = GetPathKey(state, phase);
        activePathTargets.Remove(key);
        activePathLocations.Remove(key);
        foreach (string routeKey in pendingRouteCursors.Keys.Where(candidate => candidate.StartsWith($"{state.Id}:{phase}:", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            pendingRouteCursors.Remove(routeKey);
        }
        // Return-plan timers are kept per customer, not per phase, so they are cleared only for
        // the returning phase.
        if (phase == MirrorCustomerPhase.ReturningToRealNpc)
        {
            returnRoutePlanReadyTicks.Remove(state.Id);
            nextReturnRoutePlanLogTicks.Remove(state.Id);
        }
        // Without clearFailureState, the failure reasons, retry ticks and counts for this phase
        // survive the clear.
        if (clearFailureState)
        {
            activePathReasons.Remove(key);
            nextPathRetryTicks.Remove(key);
            pathFailureCounts.Remove(key);
            state.PathBlockedTicks = 0;
            ResetRouteStall(state);
        }
        if (!preserveArrival)
            (state.HasArrivedAtShelfStand, state.ShelfArrivalTick) = (false, -1);
        // The offscreen route is cleared even when clearString is false.
        ClearOffscreenRoute(state);
        if (!clearString)
            return;
        state.PathPlanId = "";
        state.PathSegmentKind = "";
        state.PathNodes.Clear();
        state.PathNodeIndex = 0;
        state.RouteIntent = "";
    }

    /// <summary>
    /// Shows the checkout-ready HUD message at most once per customer, using a flag stored on the
    /// state.
    /// </summary>
    private void NotifyCheckoutReadyOnce(MirrorCustomerState state)
    {
        if (state.CheckoutReadyNotified)
        {
            return;
        }
        state.CheckoutReadyNotified = true;
        Game1.addHUDMessage(new HUDMessage(I18n.Get("customer.checkout_ready"), HUDMessage.newQuest_type));
    }

    /// <summary>
    /// Records where the real NPC is and hides it. The location name is updated whenever the NPC
    /// has a location, but the tile only when the NPC is a valid return target, so an unsuitable
    /// position keeps the last good tile.
    /// </summary>
    private void UpdateRealNpcSnapshot(MirrorCustomerState state)
    {
        NPC? realNpc = GetRealNpcCached(state.RealNpcName);
        if (realNpc?.currentLocation == null)
        {
            return;
        }

        state.RealNpcLocationName = realNpc.currentLocation.NameOrUniqueName;
        if (IsValidRealNpcReturnTarget(realNpc))
        {
            state.RealNpcTile = realNpc.TilePoint;
        }

        HideRealNpc(realNpc);
    }

    /// <summary>
    /// Only NPCs that are found get cached, so a name that resolves to null is looked up again on
    /// the next call.
    /// </summary>
    private NPC? GetRealNpcCached(string npcName)
    {
        if (string.IsNullOrWhiteSpace(npcName))
        {
            return null;
        }
        if (realNpcCache.TryGetValue(npcName, out NPC? cachedNpc))
        {
            return cachedNpc;
        }
        NPC? resolvedNpc = Game1.getCharacterFromName(npcName);
        if (resolvedNpc != null)
        {
            realNpcCache[npcName] = resolvedNpc;
        }
        return resolvedNpc;
    }

    /// <summary>
    /// Finds an interior tile near the door. It tries a warp that is not NPC-only and leads to the
    /// given exterior, then the first player warp, then the tile just below the first shelf in this
    /// location. Point.Zero means nothing was found, which includes a location with no shelves.
    /// </summary>
    private Point GetInteriorDoorTile(GameLocation location, Character character, string? exteriorLocationName = null)
    {
        Warp doorWarp = string.IsNullOrWhiteSpace(exteriorLocationName)
            ? null!
            : location.warps.FirstOrDefault(candidate => !candidate.npcOnly.Value
                && candidate.TargetName.Equals(exteriorLocationName, StringComparison.OrdinalIgnoreCase));
        // This also covers a named exterior that no warp leads to.
        doorWarp ??= location.GetFirstPlayerWarp();
        if (doorWarp != null)
        {
            return GetInteriorEntryTile(location, new Point(doorWarp.X, doorWarp.Y), character);
        }
        Point shelfFront = services.Save.Current.Shelves
            .Where(shelf => shelf.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            .Select(shelf => new Point(shelf.TileX, shelf.TileY + 1))
            .FirstOrDefault();
        return shelfFront == Point.Zero ? Point.Zero : FindNearbyWalkableUnoccupiedWithMovement(location, shelfFront, character);
    }

    /// <summary>
    /// Replaces the stored door tile only when a better one is found. A usable door is kept when no
    /// target is found or when it lies within 7 of the target by Distance. Otherwise a non-zero
    /// target that differs from the door replaces it.
    /// </summary>
    private void RepairCustomerDoorTarget(MirrorCustomerState state, Character? character = null)
    {
        GameLocation? location = Game1.getLocationFromName(state.LocationName);
        if (location == null)
        {
            return;
        }
        // Walkability checks use the player when no character is given.
        character ??= Game1.player;

        // The exterior name comes from the state, or from the store route anchor when the state
        // has none.
        string? routeAnchorExterior = state.StoreExteriorLocationName;
        if (string.IsNullOrWhiteSpace(routeAnchorExterior)
            && TryGetStoreRouteAnchor(state.LocationName, out StoreRouteAnchor routeAnchor))
        {
            routeAnchorExterior = routeAnchor.ExteriorLocation.NameOrUniqueName;
        }
        Point doorTarget = GetInteriorDoorTile(location, character, routeAnchorExterior);
        bool hasUsableDoor = state.DoorTile != Point.Zero
            && !IsMapEdgeTile(location, state.DoorTile)
            && IsSafePathEndpoint(location, state.DoorTile, character)
            && CanStartMovingFromTile(location, state.DoorTile, character);
        if (hasUsableDoor)
        {
            if (doorTarget == Point.Zero || Distance(state.DoorTile, doorTarget) <= 7)
            {
                return;
            }
        }
        if (doorTarget == Point.Zero || doorTarget == state.DoorTile)
        {
            return;
        }
        services.Monitor.Log($"COS repaired customer door target: customer={state.Id[..Math.Min(8, state.Id.Length)]}, store={state.LocationName}, old={state.DoorTile}, new={doorTarget}", LogLevel.Info);
        state.DoorTile = doorTarget;
    }

    /// <summary>
    /// Tries the tiles above, below, left and right of the door, then the door itself. It returns
    /// the first tile that is placeable, off the map edge, free of non-customer characters and one
    /// the character can start moving from. Otherwise it falls back to a nearby search, whose
    /// result is rejected if it is zero or on the map edge.
    /// </summary>
    private Point GetInteriorEntryTile(GameLocation location, Point doorTile, Character character)
    {
        Point[] candidates =
        [
            new Point(doorTile.X, doorTile.Y - 1),
            new Point(doorTile.X, doorTile.Y + 1),
            new Point(doorTile.X - 1, doorTile.Y),
            new Point(doorTile.X + 1, doorTile.Y),
            doorTile
        ];
        foreach (Point candidate in candidates)
        {
            if (IsSafePlacementTile(location, candidate, character)
                && !IsMapEdgeTile(location, candidate)
                && !IsCustomerTileBlockedByNonCustomerCharacter(location, candidate, character)
                && CanStartMovingFromTile(location, candidate, character))
            {
                return candidate;
            }
        }
        Point fallback = FindNearbyWalkableUnoccupiedWithMovement(location, doorTile, character);
        return fallback == Point.Zero || IsMapEdgeTile(location, fallback) ? Point.Zero : fallback;
    }
}
