/*
 * Runs restaurant customers through their phases on the main player: ordering at a counter,
 * waiting for a pickup spot, waiting for and tasting dishes, then a timed settlement that commits
 * payment through the checkout service. On clients it does not simulate customers. It copies
 * host-sent intents into the saved MirrorCustomers list, then walks each mirror NPC toward the
 * tile its current phase implies. All paths share the saved MirrorCustomers list and the
 * runtimeCustomers dictionary, keyed case-insensitively by customer id, and they defer kitchen
 * queue recalculation by adding locations to dirtyRestaurantQueueLocations. A stress-test snapshot
 * method gathers debug counters from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using CommercializationOfStardewValley.Models;
using SObject = StardewValley.Object;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData.Characters;
using StardewValley.Menus;
using StardewValley.Pathfinding;
using SCharacter = StardewValley.Character;
using SNPC = StardewValley.NPC;
using StardewValley.TokenizableStrings;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// 顾客运行时只由主玩家 Main 级 NPC 扮演；客户端按主玩家快照创建无 AI 视觉镜像。
/// </summary>
public sealed partial class CustomerService
{
    /// <summary>
    /// A sessionId of zero or below means no session filter, so every debug lifecycle result and
    /// every mirror customer counted from them is included.
    /// </summary>
    public DebugStressCustomerSnapshot GetDebugStressSnapshot(int sessionId)
    {
        var lifecycle = debugCustomerTestResults.Values
            .Where(result => sessionId <= 0 || result.StressSessionId == sessionId)
            .ToList();
        // Ids of results still marked "pending", compared case-insensitively like every other
        // customer id lookup here.
        var stressIds = lifecycle
            .Where(result => result.Status == "pending")
            .Select(result => result.CustomerId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A mirror customer is counted when its id matches any lifecycle result of the session.
        // The pending set alone already satisfies this, so the match against the full lifecycle
        // list decides the result.
        var stressCustomers = services.Save.Current.MirrorCustomers
            .Where(customer => sessionId <= 0 || stressIds.Contains(customer.Id) || lifecycle.Any(result => result.CustomerId.Equals(customer.Id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var moving = 0;
        var controllers = 0;
        var stallCount = 0;
        var stallRecoveryCount = 0;
        foreach (var customer in stressCustomers)
        {
            // Moving and controller counts need a live NPC, so customers without a runtime entry
            // add nothing there. Stall figures come from saved route memory and are counted for
            // every selected customer.
            if (runtimeCustomers.TryGetValue(customer.Id, out var npc))
            {
                if (npc.isMoving()) moving++;
                if (npc.controller != null || npc.temporaryController != null) controllers++;
            }

            if (customer.RouteMemory.RouteStallTicks > 0) stallCount++;
            stallRecoveryCount += customer.RouteMemory.RouteStallRecoveries;
        }
        // When the session is no longer tracked, RequestedCount falls back to the number of
        // lifecycle results. For example, a finished session with 12 results reports 12 requested.
        var stressSession = debugStressSessions.TryGetValue(sessionId, out var currentSession) ? currentSession : null;
        var requestedCount = stressSession?.Requested ?? lifecycle.Count;
        // Source prewarm requests still waiting to spawn, filtered by the same session rule.
        var pendingSourcePrewarmCount = pendingDebugSpawnRequests.Values.Count(request => sessionId <= 0 || request.StressSessionId == sessionId);
        // IsRunning needs a positive id that is still tracked. PendingCheckoutCount,
        // PathFailureCount and RouteStepFailureCount are global totals and are not filtered by
        // session.
        return new DebugStressCustomerSnapshot
        {
            IsRunning = sessionId > 0 && debugStressSessions.ContainsKey(sessionId),
            SessionId = sessionId,
            RequestedCount = requestedCount,
            RuntimeCount = stressCustomers.Count,
            MovingCount = moving,
            ControllerCount = controllers,
            PendingSourcePrewarmCount = pendingSourcePrewarmCount,
            PendingCheckoutCount = services.Save.Current.PendingCheckouts.Count,
            LifecyclePassCount = lifecycle.Count(result => result.Status == "pass"),
            LifecycleFailCount = lifecycle.Count(result => result.Status == "fail"),
            LifecyclePendingCount = lifecycle.Count(result => result.Status == "pending"),
            PathFailureCount = totalDebugPathFailureCount,
            RouteStepFailureCount = totalDebugRouteStepFailureCount,
            ActiveStallCount = stallCount,
            StallRecoveryCount = stallRecoveryCount
        };
    }

    /// <summary>
    /// 客户端不再保存或修改营业顾客数量；它只按主机下发的公共意图
    /// 创建、更新或释放自己的视觉镜像，因此多个客户端看到的是同一批顾客状态。
    /// </summary>
    public void ApplyCustomerVisualIntents(IReadOnlyList<CustomerVisualIntent> intents, IReadOnlyList<string> removedCustomerIds)
    {
        // The host owns the real customer state and never applies its own intents.
        if (Context.IsMainPlayer)
        {
            return;
        }

        // Removals run before updates. An id that appears both in removedCustomerIds and in
        // intents is first dropped and then rebuilt from its intent.
        var removed = removedCustomerIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var state in services.Save.Current.MirrorCustomers.Where(state => removed.Contains(state.Id)).ToArray())
        {
            if (runtimeCustomers.TryGetValue(state.Id, out var npc))
            {
                // The NPC is detached from game locations before its dictionary entry and saved
                // state are dropped. Once those entries are gone, nothing here can reach that NPC
                // again.
                RemoveRuntimeCustomerFromAllLocations(npc);
            }

            runtimeCustomers.Remove(state.Id);
            services.Save.Current.MirrorCustomers.Remove(state);
        }

        foreach (var intent in intents)
        {
            // An intent without an id or a location cannot place a mirror, so it is skipped and
            // its existing state is left unchanged.
            if (string.IsNullOrWhiteSpace(intent.CustomerId) || string.IsNullOrWhiteSpace(intent.LocationName))
            {
                continue;
            }

            // Existing mirrors are updated in place, and unknown ids get a new state appended to
            // the saved list.
            var state = services.Save.Current.MirrorCustomers
                .FirstOrDefault(candidate => candidate.Id.Equals(intent.CustomerId, StringComparison.OrdinalIgnoreCase));
            if (state is null)
            {
                state = new MirrorCustomerState { Id = intent.CustomerId };
                services.Save.Current.MirrorCustomers.Add(state);
            }

            // Every field is overwritten from the intent, so the host's value always wins over
            // anything the client computed.
            state.DisplayName = intent.DisplayName;
            state.RealNpcName = intent.RealNpcName;
            state.BehaviorId = intent.BehaviorId;
            state.DemandProfileId = intent.DemandProfileId;
            state.TargetOwnerPlayerId = intent.TargetOwnerPlayerId;
            state.Phase = intent.Phase;
            state.LocationName = intent.LocationName;
            state.DoorTile = intent.DoorTile;
            state.StoreExteriorLocationName = intent.StoreExteriorLocationName;
            state.StoreExteriorDoorTile = intent.StoreExteriorDoorTile;
            state.TargetShelfInstanceId = intent.TargetShelfInstanceId;
            state.TargetShelfStandTile = intent.TargetShelfStandTile;
            // ShelfTile and RegisterTile receive the same tiles as the stand and queue fields. The
            // fallbacks in GetClientVisualTarget therefore resolve to the same tile.
            state.ShelfTile = intent.TargetShelfStandTile;
            state.RegisterInstanceId = intent.RegisterInstanceId;
            state.RegisterQueueIndex = intent.RegisterQueueIndex;
            state.RegisterQueueTile = intent.RegisterQueueTile;
            state.RegisterTile = intent.RegisterQueueTile;
            state.RouteLocationName = intent.RouteLocationName;
            state.RouteTile = intent.RouteTile;
            state.CheckoutRunId = intent.CheckoutRunId;
            // A negative receipt total from the host is shown as 0.
            state.ReceiptTotalPreview = Math.Max(0, intent.ReceiptTotal);

            // Makes sure the NPC exists and is registered as soon as its intent arrives, not only
            // on the next visual update.
            var template = GetRealNpcCached(state.RealNpcName);
            var npc = EnsureRuntimeCustomer(state, template);
            EnsureRuntimeCustomerRegistered(state, npc);
        }
    }

    /// <summary>
    /// 客户端视觉镜像只移动本机内容；它不生成真实购买意图，避免多人状态分叉。
    /// </summary>
    public void UpdateClientVisualCustomers()
    {
        // Only clients move mirrors, and only while the simulation clock is advancing, so a paused
        // world leaves the mirrors where they stand.
        if (Context.IsMainPlayer || !services.WorldSimulationClock.IsAdvancing)
        {
            return;
        }

        // Loops over a copy, so changes to the saved list during the loop cannot break
        // enumeration.
        foreach (var state in services.Save.Current.MirrorCustomers.ToArray())
        {
            var template = GetRealNpcCached(state.RealNpcName);
            var npc = EnsureRuntimeCustomer(state, template);
            EnsureRuntimeCustomerRegistered(state, npc);
            // Point.Zero means no target for this phase. An NPC standing in a different location
            // from its target location is also left alone, because this loop never moves it
            // between locations.
            var target = GetClientVisualTarget(state);
            if (target == Point.Zero || npc.currentLocation is null || !npc.currentLocation.NameOrUniqueName.Equals(GetClientVisualTargetLocation(state), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only walking phases request a path. Phases like InspectingShelf or
            // WaitingForCheckout have a target tile but no movement is issued.
            switch (state.Phase)
            {
                case MirrorCustomerPhase.WalkingToStoreDoor:
                case MirrorCustomerPhase.WalkingToShelf:
                case MirrorCustomerPhase.WalkingToRegister:
                case MirrorCustomerPhase.WalkingOutFarm:
                case MirrorCustomerPhase.ReturningToRealNpc:
                case MirrorCustomerPhase.WalkingToOrderCounter:
                case MirrorCustomerPhase.WalkingToPickup:
                    EnsurePath(state, npc, target, state.Phase);
                    break;
            }
        }
    }

    /// <summary>
    /// Point.Zero is treated as "unset", so each walking phase falls back to a secondary tile when
    /// its primary tile is zero. Phases with no mapping return Point.Zero and are skipped by the
    /// caller.
    /// </summary>
    private Point GetClientVisualTarget(MirrorCustomerState state)
    {
        return state.Phase switch
        {
            MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.InspectingShelf
                => state.TargetShelfStandTile != Point.Zero ? state.TargetShelfStandTile : state.ShelfTile,
            MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout
                => state.RegisterQueueTile != Point.Zero ? state.RegisterQueueTile : state.RegisterTile,
            MirrorCustomerPhase.WalkingToStoreDoor
                => state.StoreExteriorDoorTile != Point.Zero ? state.StoreExteriorDoorTile : state.RouteTile,
            MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WalkingToPickup
                => state.RouteTile,
            _ => Point.Zero
        };
    }

    /// <summary>
    /// Door, order-counter and pickup walks use the route location sent by the host. Every other
    /// phase uses the store's LocationName.
    /// </summary>
    private string GetClientVisualTargetLocation(MirrorCustomerState state)
    {
        return state.Phase is MirrorCustomerPhase.WalkingToStoreDoor
            or MirrorCustomerPhase.WalkingToOrderCounter
            or MirrorCustomerPhase.WalkingToPickup
            ? state.RouteLocationName
            : state.LocationName;
    }

    /// <summary>
    /// Returns false only when no order line has the "RestaurantOrder" product form. An order with
    /// no lines also returns false, because All is true on an empty list. Every other outcome
    /// returns true, including failures that send the customer out of the store, so the caller
    /// knows the restaurant flow took over.
    /// </summary>
    private bool TryBeginRestaurantOrderFlow(MirrorCustomerState state, SNPC npc)
    {
        if (state.Order.Lines.All(line => !line.ProductForm.Equals("RestaurantOrder", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // InitializeOrder has to leave RestaurantOrder active. Otherwise the menu is treated as
        // unavailable and the customer leaves.
        services.Restaurant.InitializeOrder(state);
        if (!state.RestaurantOrder.IsActive)
        {
            state.RestaurantOrder.FailureReason = "menu-unavailable";
            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.LeavingStore;
            return true;
        }

        // The first counter in the store location is chosen. Its instance id is stored so later
        // ticks look up the same counter rather than any counter.
        var counter = services.Restaurant.GetOrderCounters(state.LocationName).FirstOrDefault();
        if (counter is null)
        {
            state.RestaurantOrder.FailureReason = "order-counter-unavailable";
            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.LeavingStore;
            return true;
        }

        state.RestaurantOrder.OrderCounterInstanceId = counter.InstanceId;
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToOrderCounter;
        // Clears the speech flags so the need and demand messages can be shown again in this new
        // phase.
        state.IndoorNeedShown = false;
        state.DemandSpeechShown = false;
        state.LastDecisionReason = "restaurant-order-counter";
        // The queue tile is assigned later by the kitchen queue pass, which this marks as due for
        // this location.
        MarkRestaurantQueueDirty(state.LocationName);
        return true;
    }

    /// <summary>
    /// If the stored counter is gone, the customer leaves. Until a queue tile is assigned, the
    /// customer waits in place and keeps flagging the queue. Once arrived, the NPC is centred on
    /// the tile, faced toward the counter, and moved to WaitingToOrder.
    /// </summary>
    private void UpdateWalkingToOrderCounter(MirrorCustomerState state, SNPC npc)
    {
        var counter = services.Restaurant.GetOrderCounters(state.LocationName)
            .FirstOrDefault(candidate => candidate.InstanceId.Equals(state.RestaurantOrder.OrderCounterInstanceId, StringComparison.OrdinalIgnoreCase));
        if (counter is null)
        {
            state.RestaurantOrder.FailureReason = "order-counter-unavailable";
            BeginCustomerLeavingStore(state);
            return;
        }

        if (state.RestaurantOrder.OrderQueueTile == Point.Zero)
        {
            MarkRestaurantQueueDirty(state.LocationName);
            state.LastDecisionReason = "restaurant-waiting-for-order-queue-position";
            return;
        }

        var orderStandTile = state.RestaurantOrder.OrderQueueTile;
        // A failed path also marks the queue dirty, so a blocked queue tile can be reassigned
        // before the repeated-failure handler escalates.
        if (!EnsurePath(state, npc, orderStandTile, CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToOrderCounter))
        {
            MarkRestaurantQueueDirty(state.LocationName);
            state.LastRouteFailureReason = "restaurant-order-counter-temporarily-blocked";
            HandleRepeatedPathFailure(state, npc, CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToOrderCounter);
            return;
        }

        if (!HasCompletedPathToTile(npc, orderStandTile))
        {
            return;
        }

        AlignCustomerToTileCenter(npc, orderStandTile);
        ClearPath(state);
        // The facing comes from the store's register-facing rule applied to this counter, so
        // ordering customers face the counter the same way checkout customers face a register.
        ForceFaceDirection(npc, services.Store.GetCustomerFacingForRegister(counter));
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingToOrder;
    }

    /// <summary>
    /// Nothing here moves the customer on to pickup; that happens through
    /// BeginRestaurantPickupAfterOrder. If the queue tile changes, for example when the line moves
    /// up, the NPC is no longer at its stand tile and is sent back to WalkingToOrderCounter with a
    /// fresh path.
    /// </summary>
    private void UpdateWaitingToOrder(MirrorCustomerState state, SNPC npc)
    {
        if (state.RestaurantOrder.OrderQueueTile == Point.Zero)
        {
            MarkRestaurantQueueDirty(state.LocationName);
            state.LastDecisionReason = "restaurant-waiting-for-order-queue-position";
            return;
        }

        var standTile = state.RestaurantOrder.OrderQueueTile;
        var hasCompletedPathToStand = HasCompletedPathToTile(npc, standTile);
        if (!hasCompletedPathToStand)
        {
            MarkRestaurantQueueDirty(state.LocationName);
            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToOrderCounter;
            ClearPath(state);
        }
    }

    /// <summary>
    /// Public entry after the order is taken. It does nothing when the customer has no runtime NPC.
    /// A deferred result keeps the order-queue spot while waiting for a pickup spot. The other two
    /// results free the order-queue spot before either leaving or walking to pickup.
    /// </summary>
    public void BeginRestaurantPickupAfterOrder(MirrorCustomerState state)
    {
        if (!runtimeCustomers.TryGetValue(state.Id, out var npc))
        {
            return;
        }

        var result = TryAssignRestaurantPickup(state, npc);
        if (result == RestaurantPickupAssignmentResult.Deferred)
        {
            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForPickupPosition;
            state.LastDecisionReason = "restaurant-pickup-position-deferred";
            ClearPath(state);
            MarkRestaurantQueueDirty(state.LocationName);
            return;
        }

        if (result == RestaurantPickupAssignmentResult.NoPosition)
        {
            state.RestaurantOrder.FailureReason = "pickup-position-unavailable";
            state.LastDecisionReason = "restaurant-no-pickup-position";
            ReleaseRestaurantOrderQueuePosition(state);
            BeginCustomerLeavingStore(state);
            return;
        }

        ReleaseRestaurantOrderQueuePosition(state);
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToPickup;
        state.LastDecisionReason = "restaurant-walking-to-pickup";
        ClearPath(state);
        MarkRestaurantQueueDirty(state.LocationName);
    }

    /// <summary>
    /// The customer only keeps flagging the queue. Moving out of this phase depends on code outside
    /// this method.
    /// </summary>
    private void UpdateWaitingForPickupPosition(MirrorCustomerState state, SNPC npc)
    {
        MarkRestaurantQueueDirty(state.LocationName);
    }

    /// <summary>
    /// The assignment is checked again on every update. When a new spot is assigned, the path is
    /// cleared and the method returns, so the next update paths to the new PickupRouteTile.
    /// </summary>
    private void UpdateWalkingToPickup(MirrorCustomerState state, SNPC npc)
    {
        if (!IsRestaurantPickupAssignmentValid(state))
        {
            ClearRestaurantPickupAssignment(state);
            var assignment = TryAssignRestaurantPickup(state, npc);
            if (assignment == RestaurantPickupAssignmentResult.NoPosition)
            {
                state.RestaurantOrder.FailureReason = "pickup-position-unavailable";
                BeginCustomerLeavingStore(state);
                return;
            }

            if (assignment == RestaurantPickupAssignmentResult.Deferred)
            {
                state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForPickupPosition;
                state.LastDecisionReason = "restaurant-pickup-position-deferred";
                ClearPath(state);
                return;
            }

            ClearPath(state);
            return;
        }

        var target = state.RestaurantOrder.PickupRouteTile;
        if (!EnsurePath(state, npc, target, CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToPickup))
        {
            state.LastRouteFailureReason = "restaurant-pickup-temporarily-blocked";
            HandleRepeatedPathFailure(state, npc, CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToPickup);
            return;
        }

        if (!HasCompletedPathToTile(npc, target))
        {
            return;
        }

        // Uses the stored exact centre X rather than the plain tile centre, then faces direction
        // 0, which is up in Stardew Valley.
        AlignRestaurantPickupPosition(npc, target, state.RestaurantOrder.PickupExactCenterX);
        ClearPath(state);
        ForceFaceDirection(npc, 0);
        // Patience starts at 2400 ticks. The start and last-update ticks are both set to now, so
        // waiting time counts only from arrival.
        state.RestaurantOrder.PatienceRemainingTicks = 2400;
        state.RestaurantOrder.PatienceStartedTick = services.WorldSimulationClock.Tick;
        state.RestaurantOrder.LastPatienceUpdateTick = services.WorldSimulationClock.Tick;
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForMeal;
    }

    /// <summary>
    /// If the pickup spot becomes invalid while waiting, the customer is reassigned: an assigned
    /// spot means walking there again, a deferred result means WaitingForPickupPosition, and no
    /// spot means leaving.
    /// </summary>
    private void UpdateWaitingForMeal(MirrorCustomerState state, SNPC npc)
    {
        if (!IsRestaurantPickupAssignmentValid(state))
        {
            ClearRestaurantPickupAssignment(state);
            var assignment = TryAssignRestaurantPickup(state, npc);
            if (assignment == RestaurantPickupAssignmentResult.NoPosition)
            {
                state.RestaurantOrder.FailureReason = "pickup-position-unavailable";
                BeginCustomerLeavingStore(state);
                return;
            }

            if (assignment == RestaurantPickupAssignmentResult.Assigned)
            {
                state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WalkingToPickup;
                ClearPath(state);
                return;
            }

            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForPickupPosition;
            state.LastDecisionReason = "restaurant-pickup-position-deferred";
            return;
        }

        // Patience drops by the ticks elapsed since the last update, clamped at zero. For example,
        // 2400 remaining with a last update at 1000 and now at 1150 gives 2250. If the clock reads
        // earlier than the last update, elapsed is 0.
        var tick = services.WorldSimulationClock.Tick;
        var elapsed = Math.Max(0, tick - Math.Max(0, state.RestaurantOrder.LastPatienceUpdateTick));
        state.RestaurantOrder.LastPatienceUpdateTick = tick;
        state.RestaurantOrder.PatienceRemainingTicks = Math.Max(0, state.RestaurantOrder.PatienceRemainingTicks - elapsed);
        if (state.RestaurantOrder.PatienceRemainingTicks <= 0)
        {
            state.RestaurantOrder.TimedOut = true;
            state.LastDecisionReason = "restaurant-patience-expired";
            BeginCustomerLeavingStore(state);
            // Route reservations are invalidated after the customer leaves, so the freed pickup
            // spot is no longer counted as held.
            services.RuntimeRoutes.InvalidateReservations();
            return;
        }

        // Without a ready dish the customer keeps waiting, and patience keeps draining on later
        // ticks.
        if (!services.Restaurant.TryGetReadyDish(state, out var dish) || dish is null)
        {
            return;
        }

        // Tasting lasts 180 ticks and is tied to the dish id. If a different dish shows up later,
        // the tasting is treated as interrupted.
        state.RestaurantOrder.TastingDishId = dish.Id;
        state.RestaurantOrder.TastingRemainingTicks = 180;
        state.RestaurantOrder.LastTastingUpdateTick = tick;
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.RestaurantTasting;
        state.LastDecisionReason = "restaurant-tasting";
        services.CustomerMessages.QueueBubble(state, npc, GetShoppingText("restaurant.order.tasting"));
    }

    /// <summary>
    /// Tasting continues only while the pickup spot is valid and the same dish is still ready.
    /// Otherwise the customer returns to waiting, and patience does not drain during tasting.
    /// </summary>
    private void UpdateRestaurantTasting(MirrorCustomerState state, SNPC npc)
    {
        if (!IsRestaurantPickupAssignmentValid(state)
            || !services.Restaurant.TryGetReadyDish(state, out var dish)
            || dish is null
            || !dish.Id.Equals(state.RestaurantOrder.TastingDishId, StringComparison.OrdinalIgnoreCase))
        {
            ResumeRestaurantMealWaiting(state);
            return;
        }

        var tick = services.WorldSimulationClock.Tick;
        // -1 is the "no tasting" sentinel. A countdown that reaches this point still negative
        // restarts at the full 180 ticks.
        if (state.RestaurantOrder.TastingRemainingTicks < 0)
        {
            state.RestaurantOrder.TastingRemainingTicks = 180;
        }

        state.RestaurantOrder.TastingRemainingTicks = RestaurantAlgorithms.AdvanceCountdown(
            state.RestaurantOrder.TastingRemainingTicks,
            state.RestaurantOrder.LastTastingUpdateTick,
            tick);
        state.RestaurantOrder.LastTastingUpdateTick = tick;
        if (state.RestaurantOrder.TastingRemainingTicks > 0)
        {
            return;
        }

        // The dish is consumed only after the countdown ends. If consumption fails or returns a
        // different dish, the customer goes back to waiting instead of settling.
        if (!services.Restaurant.TryConsumeReadyDish(state, out var consumed)
            || consumed is null
            || !consumed.Id.Equals(state.RestaurantOrder.TastingDishId, StringComparison.OrdinalIgnoreCase))
        {
            ResumeRestaurantMealWaiting(state);
            return;
        }

        state.RestaurantOrder.TastingDishId = "";
        state.RestaurantOrder.TastingRemainingTicks = -1;
        state.RestaurantOrder.LastTastingUpdateTick = -1;
        // While dishes remain, the patience clock restarts from now, so time spent tasting is not
        // charged against patience.
        if (!state.RestaurantOrder.IsComplete)
        {
            state.RestaurantOrder.LastPatienceUpdateTick = tick;
            state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForMeal;
            state.LastDecisionReason = "restaurant-waiting-next-dish";
            return;
        }

        BeginRestaurantSettlement(state, npc);
    }

    /// <summary>
    /// Clears the tasting sentinels and returns to WaitingForMeal. The remaining patience is kept,
    /// not refilled.
    /// </summary>
    private void ResumeRestaurantMealWaiting(MirrorCustomerState state)
    {
        state.RestaurantOrder.TastingDishId = "";
        state.RestaurantOrder.TastingRemainingTicks = -1;
        state.RestaurantOrder.LastTastingUpdateTick = -1;
        // 品尝被路线/餐点异常中断时保留用餐窗口，想吃剩余饭菜的客人可以继续等待。
        state.RestaurantOrder.LastPatienceUpdateTick = services.WorldSimulationClock.Tick;
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.WaitingForMeal;
        state.LastDecisionReason = "restaurant-tasting-interrupted";
    }

    /// <summary>
    /// The review is ensured before settlement. The total is clamped at 0, and the duration comes
    /// from the dish count and 60. The remaining ticks start at that duration so
    /// UpdateRestaurantSettling counts down from the full value.
    /// </summary>
    private void BeginRestaurantSettlement(MirrorCustomerState state, SNPC npc)
    {
        services.Reviews.EnsureInStoreReview(state, npc);
        state.Phase = CommercializationOfStardewValley.Models.MirrorCustomerPhase.RestaurantSettling;
        state.LastDecisionReason = "restaurant-auto-settlement";
        state.RestaurantOrder.SettlementTotal = Math.Max(0, services.Checkout.CalculateCustomerCheckoutTotal(state));
        state.RestaurantOrder.SettlementDurationTicks = RestaurantAlgorithms.GetSettlementDurationTicks(state.RestaurantOrder.Dishes.Count, 60);
        state.RestaurantOrder.SettlementRemainingTicks = state.RestaurantOrder.SettlementDurationTicks;
        state.RestaurantOrder.LastSettlementUpdateTick = services.WorldSimulationClock.Tick;
        ClearPath(state);
        services.RuntimeRoutes.InvalidateReservations();
    }

    /// <summary>
    /// A committed settlement only leads to leaving. A settlement that is incomplete or has an
    /// empty cart fails with "settlement-invalid" instead of charging.
    /// </summary>
    private void UpdateRestaurantSettling(MirrorCustomerState state)
    {
        if (state.RestaurantOrder.SettlementCommitted)
        {
            BeginCustomerLeavingStore(state);
            return;
        }
        // 有餐点数据的客户在所有菜上完后由店内系统负责支付与离店。
        if (!state.RestaurantOrder.IsComplete || state.Cart.Count == 0)
        {
            state.RestaurantOrder.FailureReason = "settlement-invalid";
            BeginCustomerLeavingStore(state);
            return;
        }

        var tick = services.WorldSimulationClock.Tick;
        // Repairs state that has no valid duration, or that holds the -1 remaining sentinel,
        // before the countdown advances.
        if (state.RestaurantOrder.SettlementDurationTicks <= 0)
        {
            state.RestaurantOrder.SettlementDurationTicks = RestaurantAlgorithms.GetSettlementDurationTicks(state.RestaurantOrder.Dishes.Count, 60);
        }
        if (state.RestaurantOrder.SettlementRemainingTicks < 0)
        {
            state.RestaurantOrder.SettlementRemainingTicks = state.RestaurantOrder.SettlementDurationTicks;
        }

        state.RestaurantOrder.SettlementRemainingTicks = RestaurantAlgorithms.AdvanceCountdown(
            state.RestaurantOrder.SettlementRemainingTicks,
            state.RestaurantOrder.LastSettlementUpdateTick,
            tick);
        state.RestaurantOrder.LastSettlementUpdateTick = tick;
        // Checkout is attempted only when the countdown is exactly 0. A negative stored total is
        // passed as null.
        if (state.RestaurantOrder.SettlementRemainingTicks == 0)
        {
            CompleteRestaurantCheckout(state.Id, state.RestaurantOrder.SettlementTotal >= 0 ? state.RestaurantOrder.SettlementTotal : null);
        }
    }

    /// <summary>
    /// Returns false unless the customer is settling, the order is complete and not yet committed,
    /// the countdown has ended and the cart is not empty. Clients always get false, even when these
    /// checks pass. SettlementCommitted is set right after FinishCustomerCheckout, so any repeat
    /// call fails the guard. The state is saved after leaving begins.
    /// </summary>
    public bool CompleteRestaurantCheckout(string customerId, int? finalizedTotal)
    {
        var state = services.Save.Current.MirrorCustomers
            .FirstOrDefault(candidate => candidate.Id.Equals(customerId, StringComparison.OrdinalIgnoreCase));
        if (state is null
            || state.Phase != MirrorCustomerPhase.RestaurantSettling
            || !state.RestaurantOrder.IsComplete
            || state.RestaurantOrder.SettlementCommitted
            || state.RestaurantOrder.SettlementRemainingTicks > 0
            || state.Cart.Count == 0)
        {
            return false;
        }

        if (!Context.IsMainPlayer)
        {
            return false;
        }

        var receipt = services.Checkout.FinishCustomerCheckout(state, finalizedTotal, true);
        state.RestaurantOrder.SettlementCommitted = true;
        // The value returned by FinishCustomerCheckout is passed as the total in the localized HUD
        // message.
        Game1.addHUDMessage(new HUDMessage(I18n.Get("restaurant.checkout.done", new { total = receipt }), HUDMessage.newQuest_type));
        BeginCustomerLeavingStore(state);
        services.Save.Save(forceNpcRebuild: false);
        return true;
    }

    // 多张桌子的压测会同时出现很多入队/离队。这里先记录涉及的餐厅，
    // 然后把真正的后厨序列计算留给下一次小更新，避免同一秒重算多次。
    private void MarkRestaurantQueueDirty(string? locationName, bool force = false, bool notifyStructure = false)
    {
        // A blank location name has no queue to mark, so the call does nothing.
        if (string.IsNullOrWhiteSpace(locationName))
        {
            return;
        }

        // notifyStructure: the queue's layout or a held queue tile changed, so route reservations are told at once.
        if (notifyStructure)
            services.RuntimeRoutes.InvalidateReservations();

        // A location is queued only when forced, when it has no retry tick, or when the retry tick
        // has been reached. For example, with a retry tick of 500, a call at tick 480 is ignored
        // unless forced, while a call at tick 500 adds the location. Adding the same location
        // again has no effect, because it is a set.
        if (force || !nextRestaurantQueueRetryTicks.TryGetValue(locationName, out var retryTick) || services.WorldSimulationClock.Tick >= retryTick)
        {
            dirtyRestaurantQueueLocations.Add(locationName);
        }

    }
}
