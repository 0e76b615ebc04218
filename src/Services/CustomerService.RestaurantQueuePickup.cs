/*
 * Keeps restaurant customers' order queues and pickup slots consistent for each location, and
 * picks localized bubble text. RefreshRestaurantQueueInvalidation marks a location dirty when its
 * retry deadline passes or when its order-counter layout fingerprint changes after a store
 * structure version bump. ReconcileDirtyRestaurantOrderQueues then handles each dirty location at
 * most once per tick. It first assigns order counters and queue tiles, then moves paid customers
 * onto one of three slots per pickup counter. Deferred work is retried 30 ticks later, and any
 * reservation change invalidates runtime route reservations once per call. The dirty set, retry
 * ticks, fingerprints and last-reconcile ticks are state shared across these methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Has two sources of dirtiness: retry deadlines that have elapsed, and order-counter layouts
    /// that differ from the fingerprint last stored for a location.
    /// </summary>
    private void RefreshRestaurantQueueInvalidation()
    {
        int tick = this.services.WorldSimulationClock.Tick;
        // ToArray copies the entries so the loop can remove from the dictionary it is walking.
        foreach ((string locationName, int retryTick) in this.nextRestaurantQueueRetryTicks.ToArray())
        {
            if (tick >= retryTick)
            {
                this.nextRestaurantQueueRetryTicks.Remove(locationName);
                this.MarkRestaurantQueueDirty(locationName, notifyStructure: false);
            }
        }

        // Fingerprints are recomputed only after the store index's structure version moves. While
        // it stays the same, this method returns right after the retry check.
        long structureVersion = this.services.ShopSimulation.StoreIndex.StructureVersion;
        if (this.observedRestaurantQueueStructureVersion == structureVersion)
            return;

        this.observedRestaurantQueueStructureVersion = structureVersion;
        // Only locations that still have restaurant customers walking to, waiting at, or waiting
        // beyond the order counter are checked. Fingerprints of other locations are left as they
        // were.
        foreach (string locationName in this.services.Save.Current.MirrorCustomers
            .Where(customer => this.services.Restaurant.IsRestaurantCustomer(customer)
                && customer.Phase is MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WaitingToOrder or MirrorCustomerPhase.WaitingForPickupPosition)
            .Select(customer => customer.LocationName)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ulong fingerprint = this.GetRestaurantQueueLayoutFingerprint(locationName);
            // A location seen for the first time has no stored fingerprint, so it is always marked
            // dirty once.
            if (!this.restaurantQueueLayoutFingerprints.TryGetValue(locationName, out ulong previous) || previous != fingerprint)
                this.MarkRestaurantQueueDirty(locationName, notifyStructure: true);
            this.restaurantQueueLayoutFingerprints[locationName] = fingerprint;
        }
    }

    private void ReconcileDirtyRestaurantOrderQueues()
    {
        if (this.dirtyRestaurantQueueLocations.Count == 0)
            return;

        int tick = this.services.WorldSimulationClock.Tick;
        // The dirty set is copied and cleared before work starts. Marks made during
        // reconciliation, such as those from ReleaseRestaurantOrderQueuePosition, land in the
        // emptied set for a later call instead of changing the set being walked.
        HashSet<string> locations = new(this.dirtyRestaurantQueueLocations, StringComparer.OrdinalIgnoreCase);
        this.dirtyRestaurantQueueLocations.Clear();
        bool reservationsChanged = false;
        foreach (string locationName in locations)
        {
            // A location already reconciled at this tick is put back into the dirty set and waits
            // for a later tick, so each location runs at most once per tick.
            if (this.lastRestaurantQueueReconcileTicks.TryGetValue(locationName, out int lastTick) && lastTick == tick)
            {
                this.MarkRestaurantQueueDirty(locationName, notifyStructure: false);
                continue;
            }

            this.lastRestaurantQueueReconcileTicks[locationName] = tick;
            bool orderDeferred = this.ReconcileRestaurantOrderQueue(locationName, out bool orderChanged);
            bool pickupDeferred = this.ReconcileRestaurantPickupPositions(locationName, out bool pickupChanged);
            reservationsChanged |= orderChanged || pickupChanged;
            // Deferral schedules a retry 30 ticks out. For example, a deferral at tick 100 stores
            // 130, and Refresh marks the location dirty again once the clock reaches 130.
            if (orderDeferred || pickupDeferred)
                this.nextRestaurantQueueRetryTicks[locationName] = tick + 30;
            else
                this.nextRestaurantQueueRetryTicks.Remove(locationName);
            // Storing the fingerprint after reconciling keeps the next structure bump from marking
            // this location again unless its counters really moved.
            this.restaurantQueueLayoutFingerprints[locationName] = this.GetRestaurantQueueLayoutFingerprint(locationName);
        }

        if (reservationsChanged)
            this.services.RuntimeRoutes.InvalidateReservations();
    }

    /// <summary>
    /// Uses the 64-bit FNV-1a offset basis and prime over counters sorted by id. Id characters are
    /// upper-cased, so neither id case nor counter order changes the hash. With no counters, the
    /// offset basis itself is returned.
    /// </summary>
    private ulong GetRestaurantQueueLayoutFingerprint(string locationName)
    {
        ulong hash = 14695981039346656037UL;
        foreach (ShelfState counter in this.services.Restaurant.GetOrderCounters(locationName)
            .OrderBy(counter => counter.InstanceId, StringComparer.OrdinalIgnoreCase))
        {
            foreach (char character in counter.InstanceId)
                unchecked { hash ^= char.ToUpperInvariant(character); hash *= 1099511628211UL; }
            unchecked
            {
                hash ^= (uint)counter.TileX; hash *= 1099511628211UL;
                hash ^= (uint)counter.TileY; hash *= 1099511628211UL;
                hash ^= (uint)counter.FacingDirection; hash *= 1099511628211UL;
            }
        }

        return hash;
    }

    /// <summary>
    /// Returns true when any customer was left without a queue tile, whether it was unreachable or
    /// deferred. Included are customers who have not seen the menu and are walking to or waiting at
    /// the counter, plus those waiting for a pickup position, who keep their queue spot until one
    /// is found. Sorting by QueueSequence, then Id, fixes each customer's queue index.
    /// </summary>
    private bool ReconcileRestaurantOrderQueue(string locationName, out bool reservationsChanged)
    {
        reservationsChanged = false;
        bool contentionDeferred = false;
        List<MirrorCustomerState> restaurantCustomers = this.services.Save.Current.MirrorCustomers
            .Where(customer => customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                && this.services.Restaurant.IsRestaurantCustomer(customer)
                && ((!customer.RestaurantOrder.MenuRevealed && customer.Phase is MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WaitingToOrder)
                    || customer.Phase == MirrorCustomerPhase.WaitingForPickupPosition))
            .OrderBy(customer => customer.RestaurantOrder.QueueSequence)
            .ThenBy(customer => customer.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        IReadOnlyList<ShelfState> orderCounters = this.services.Restaurant.GetOrderCounters(locationName);
        GameLocation? location = Game1.getLocationFromName(locationName);
        // With no order counters or no loaded location, nothing changes and false is returned, so
        // no retry is scheduled.
        if (orderCounters.Count == 0 || location is null)
            return false;

        HashSet<string> counterIds = orderCounters.Select(counter => counter.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary needs counter ids that are unique ignoring case. The counts start at zero
        // and then tally the customers who already hold a counter that still exists.
        Dictionary<string, int> queueCounts = orderCounters.ToDictionary(counter => counter.InstanceId, _ => 0, StringComparer.OrdinalIgnoreCase);
        foreach (MirrorCustomerState customer in restaurantCustomers)
        {
            if (counterIds.Contains(customer.RestaurantOrder.OrderCounterInstanceId))
                queueCounts[customer.RestaurantOrder.OrderCounterInstanceId]++;
            else if (!string.IsNullOrWhiteSpace(customer.RestaurantOrder.OrderCounterInstanceId))
            {
                // Assignments that point at a counter no longer present are cleared, so the next
                // loop reassigns them.
                customer.RestaurantOrder.OrderCounterInstanceId = "";
                reservationsChanged = true;
            }
        }

        foreach (MirrorCustomerState customer in restaurantCustomers.Where(customer => string.IsNullOrWhiteSpace(customer.RestaurantOrder.OrderCounterInstanceId)))
        {
            // Picks the least-loaded counter, with ties broken by id. For example, with A holding
            // 2 and B holding 1, the customer goes to B, making it 2. The next tie then goes to A.
            ShelfState counter = orderCounters.OrderBy(candidate => queueCounts[candidate.InstanceId]).ThenBy(candidate => candidate.InstanceId, StringComparer.OrdinalIgnoreCase).First();
            customer.RestaurantOrder.OrderCounterInstanceId = counter.InstanceId;
            queueCounts[counter.InstanceId]++;
            reservationsChanged = true;
        }

        // Shared by all counters, so two queues never claim the same tile.
        HashSet<Point> assignedQueueTiles = new();
        foreach (ShelfState counter in orderCounters)
        {
            List<MirrorCustomerState> customers = restaurantCustomers
                .Where(customer => customer.RestaurantOrder.OrderCounterInstanceId.Equals(counter.InstanceId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Zero for the head of each line. After that it carries the tile just assigned into
            // the next candidate search.
            Point previousTile = Point.Zero;
            for (int index = 0; index < customers.Count; index++)
            {
                MirrorCustomerState customer = customers[index];
                // A customer waiting for pickup keeps its current tile, with no new path, as long
                // as that tile is still free and usable.
                if (customer.Phase == MirrorCustomerPhase.WaitingForPickupPosition
                    && !assignedQueueTiles.Contains(customer.RestaurantOrder.OrderQueueTile)
                    && this.IsUsableRestaurantQueueTile(location, customer, customer.RestaurantOrder.OrderQueueTile))
                {
                    assignedQueueTiles.Add(customer.RestaurantOrder.OrderQueueTile);
                    previousTile = customer.RestaurantOrder.OrderQueueTile;
                    continue;
                }

                Point queueTile = this.FindReachableRestaurantOrderQueueTile(counter, location, customer, index, previousTile, assignedQueueTiles, out bool deferred);
                // When the probe was deferred rather than failing, the customer's current tile is
                // kept if it is still usable, instead of being dropped.
                if (queueTile == Point.Zero && deferred
                    && !assignedQueueTiles.Contains(customer.RestaurantOrder.OrderQueueTile)
                    && this.IsUsableRestaurantQueueTile(location, customer, customer.RestaurantOrder.OrderQueueTile))
                {
                    queueTile = customer.RestaurantOrder.OrderQueueTile;
                }

                // The index is still recorded, but the tile is zeroed and previousTile is not
                // advanced. Both the unreachable and the deferred case set the return flag, so a
                // retry follows.
                if (queueTile == Point.Zero)
                {
                    bool changed = customer.RestaurantOrder.OrderQueueIndex != index || customer.RestaurantOrder.OrderQueueTile != Point.Zero;
                    customer.RestaurantOrder.OrderQueueIndex = index;
                    customer.RestaurantOrder.OrderQueueTile = Point.Zero;
                    customer.LastRouteFailureReason = deferred ? "restaurant-order-queue-probe-deferred" : "restaurant-order-queue-unreachable";
                    reservationsChanged |= changed;
                    contentionDeferred = true;
                    continue;
                }

                bool queueChanged = customer.RestaurantOrder.OrderQueueIndex != index || customer.RestaurantOrder.OrderQueueTile != queueTile;
                customer.RestaurantOrder.OrderCounterInstanceId = counter.InstanceId;
                customer.RestaurantOrder.OrderQueueIndex = index;
                customer.RestaurantOrder.OrderQueueTile = queueTile;
                assignedQueueTiles.Add(queueTile);
                previousTile = queueTile;
                reservationsChanged |= queueChanged;
                // A customer who was already waiting whose spot moved has to walk again.
                if (queueChanged && customer.Phase == MirrorCustomerPhase.WaitingToOrder)
                    customer.Phase = MirrorCustomerPhase.WalkingToOrderCounter;
                if (queueChanged)
                    this.ClearPath(customer, clearFailureReason: false);
            }
        }

        return contentionDeferred;
    }

    // WaitingForPickupPosition customers may hold a capacity-3 pickup counter.
    private bool ReconcileRestaurantPickupPositions(string locationName, out bool reservationsChanged)
    {
        // Handles customers waiting for a pickup position in QueueSequence order. Returns true if
        // any of them must be retried.
        reservationsChanged = false;
        List<MirrorCustomerState> paidCustomers = this.services.Save.Current.MirrorCustomers
            .Where(customer => customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                && this.services.Restaurant.IsRestaurantCustomer(customer)
                && customer.Phase == MirrorCustomerPhase.WaitingForPickupPosition)
            .OrderBy(customer => customer.RestaurantOrder.QueueSequence)
            .ThenBy(customer => customer.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paidCustomers.Count == 0)
            return false;

        // Builds "counterId:slot" keys from every customer in this location that holds a slot
        // index of 0 or more while in a slot-holding phase. This includes waiting customers who
        // already hold one.
        HashSet<string> reservedSlots = new();
        foreach (MirrorCustomerState other in this.services.Save.Current.MirrorCustomers)
        {
            if (!other.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                || other.RestaurantOrder.PickupSlotIndex < 0
                || other.Phase is not (MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForPickupPosition or MirrorCustomerPhase.WaitingForMeal or MirrorCustomerPhase.RestaurantTasting or MirrorCustomerPhase.RestaurantSettling))
            {
                continue;
            }

            reservedSlots.Add(GetRestaurantPickupSlotKey(other.RestaurantOrder.PickupCounterInstanceId, other.RestaurantOrder.PickupSlotIndex));
        }

        bool deferred = false;
        foreach (MirrorCustomerState state in paidCustomers)
        {
            // A customer with no runtime NPC yet cannot be routed, so it counts as deferred.
            if (!this.runtimeCustomers.TryGetValue(state.Id, out NPC? npc))
            {
                deferred = true;
                continue;
            }

            // Passing the set makes the assignment check occupancy against it and add the slot it
            // takes. Later customers in this loop therefore see that slot as taken.
            RestaurantPickupAssignmentResult result = this.TryAssignRestaurantPickup(state, npc, reservedSlots);
            if (result == RestaurantPickupAssignmentResult.Deferred)
            {
                deferred = true;
                state.LastDecisionReason = "restaurant-pickup-position-deferred";
                continue;
            }

            // With no slot at all, the order fails: the customer gives up its order queue spot and
            // starts leaving.
            if (result == RestaurantPickupAssignmentResult.NoPosition)
            {
                state.RestaurantOrder.FailureReason = "pickup-position-unavailable";
                state.LastDecisionReason = "restaurant-no-pickup-position";
                this.ReleaseRestaurantOrderQueuePosition(state);
                this.BeginCustomerLeavingStore(state);
                reservationsChanged = true;
                continue;
            }

            // Releasing the spot marks this location dirty again. Because it was just reconciled
            // at this tick, the same-tick guard leaves the queue's compaction for a later tick.
            this.ReleaseRestaurantOrderQueuePosition(state);
            state.Phase = MirrorCustomerPhase.WalkingToPickup;
            state.LastDecisionReason = "restaurant-walking-to-pickup";
            this.ClearPath(state, clearFailureReason: false);
            reservationsChanged = true;
        }

        return deferred;
    }

    /// <summary>
    /// For example, counter "grill" with slot 2 gives "grill:2".
    /// </summary>
    private static string GetRestaurantPickupSlotKey(string counterInstanceId, int slotIndex) => $"{counterInstanceId}:{slotIndex}";

    /// <summary>
    /// Tries candidates in order. The first one that has a route stores a prepared path to it. A
    /// tile the NPC already stands on is accepted without a route. A deferred path build stops the
    /// search and reports deferred. Without a runtime NPC it returns Point.Zero with deferred
    /// false.
    /// </summary>
    private Point FindReachableRestaurantOrderQueueTile(ShelfState counter, GameLocation location, MirrorCustomerState state, int preferredIndex, Point previousTile, HashSet<Point> assignedQueueTiles, out bool deferred)
    {
        deferred = false;
        if (!this.runtimeCustomers.TryGetValue(state.Id, out NPC? npc))
            return Point.Zero;
        foreach (Point candidate in this.GetRegisterQueueCandidates(counter, preferredIndex, previousTile))
        {
            if (assignedQueueTiles.Contains(candidate)
                || !this.IsUsableRestaurantQueueTile(location, state, candidate))
            {
                continue;
            }

            Stack<Point>? route = this.TryFindCustomerPath(location, npc.TilePoint, candidate, npc, MaxPathSearchIterations, state.Id);
            if (route is not null)
            {
                this.StorePreparedCustomerPath(state, location, npc.TilePoint, candidate, MirrorCustomerPhase.WalkingToOrderCounter, route);
                return candidate;
            }
            if (this.IsAtTile(npc, candidate))
                return candidate;
            // Set by the path search. Stopping at the first deferred build leaves any remaining
            // candidates for the retry.
            if (this.lastRoutePathBuildDeferred)
            {
                deferred = true;
                return Point.Zero;
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Point.Zero means unassigned, so it is never usable. A tile is also rejected if it is an
    /// unsafe endpoint, held in runtime reservations, or at a distance of 1 or less from the
    /// customer's door tile. A blocking non-customer character is tolerated only when the NPC is
    /// already on that tile.
    /// </summary>
    private bool IsUsableRestaurantQueueTile(GameLocation location, MirrorCustomerState state, Point tile)
    {
        if (!this.runtimeCustomers.TryGetValue(state.Id, out NPC? npc)
            || tile == Point.Zero
            || !this.IsSafePathEndpoint(location, tile, npc)
            || !this.services.RuntimeRoutes.IsRuntimeNpcTileAvailable(location, tile, npc, state.Id)
            || (state.DoorTile != Point.Zero && Distance(tile, state.DoorTile) <= 1))
        {
            return false;
        }
        return !this.IsCustomerTileBlockedByNonCustomerCharacter(location, tile, npc) || this.IsAtTile(npc, tile);
    }

    /// <summary>
    /// Walks the pickup counters in the order given, then slots 0 to 2, rows 0 and 1, then stand
    /// candidates, and takes the first reachable spot. If the NPC is in a different location, the
    /// result is Deferred.
    /// </summary>
    private RestaurantPickupAssignmentResult TryAssignRestaurantPickup(MirrorCustomerState state, NPC npc, HashSet<string>? reservedSlots = null)
    {
        GameLocation? location = npc.currentLocation;
        if (location is null || !location.NameOrUniqueName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase))
            return RestaurantPickupAssignmentResult.Deferred;

        bool pathDeferred = false;
        foreach (ShelfState counter in this.services.Restaurant.GetPickupCounters(state.LocationName))
        {
            for (int slotIndex = 0; slotIndex < 3; slotIndex++)
            {
                string reservationKey = GetRestaurantPickupSlotKey(counter.InstanceId, slotIndex);
                // Without a reservation set, occupancy comes from scanning the saved customers,
                // leaving out this customer itself.
                bool occupied = reservedSlots?.Contains(reservationKey) ?? this.services.Save.Current.MirrorCustomers.Any(other =>
                    !other.Id.Equals(state.Id, StringComparison.OrdinalIgnoreCase)
                    && other.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase)
                    && other.RestaurantOrder.PickupCounterInstanceId.Equals(counter.InstanceId, StringComparison.OrdinalIgnoreCase)
                    && other.RestaurantOrder.PickupSlotIndex == slotIndex
                    && other.Phase is MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForPickupPosition or MirrorCustomerPhase.WaitingForMeal
                        or MirrorCustomerPhase.RestaurantTasting or MirrorCustomerPhase.RestaurantSettling);
                if (occupied)
                    continue;

                for (int row = 0; row < 2; row++)
                {
                    foreach (Point standTile in this.services.Restaurant.GetPickupStandCandidates(counter, slotIndex, row))
                    {
                        if (!this.IsSafePathEndpoint(location, standTile, npc))
                            continue;
                        // A tile held by another runtime NPC may free up later, so it marks the
                        // result as deferred. An unsafe endpoint is simply skipped.
                        if (!this.services.RuntimeRoutes.IsRuntimeNpcTileAvailable(location, standTile, npc, state.Id))
                        {
                            pathDeferred = true;
                            continue;
                        }
                        // Runtime availability was checked just above, so the path search skips
                        // that check.
                        Stack<Point>? route = this.TryFindCustomerPath(location, npc.TilePoint, standTile, npc, MaxPathSearchIterations, state.Id, skipRuntimeReservationCheck: true);
                        if (route is null && !this.IsAtTile(npc, standTile))
                        {
                            pathDeferred |= this.lastRoutePathBuildDeferred;
                            continue;
                        }

                        state.RestaurantOrder.PickupCounterInstanceId = counter.InstanceId;
                        state.RestaurantOrder.PickupSlotIndex = slotIndex;
                        state.RestaurantOrder.PickupRowIndex = row;
                        state.RestaurantOrder.PickupRouteTile = standTile;
                        // Game1.tileSize is 64, so adding 32 gives the tile's horizontal center.
                        // Tile X 5 gives 5 * 64 + 32 = 352.
                        state.RestaurantOrder.PickupExactCenterX = standTile.X * Game1.tileSize + 32;
                        if (route is not null)
                            this.StorePreparedCustomerPath(state, location, npc.TilePoint, standTile, MirrorCustomerPhase.WalkingToPickup, route);
                        reservedSlots?.Add(reservationKey);
                        return RestaurantPickupAssignmentResult.Assigned;
                    }
                }
            }
        }

        // Deferred if any candidate was blocked or had its path build deferred. Otherwise no spot
        // exists, and the customer will leave.
        return pathDeferred ? RestaurantPickupAssignmentResult.Deferred : RestaurantPickupAssignmentResult.NoPosition;
    }

    /// <summary>
    /// Resets to the unqueued values: index -1, zero tile, empty counter. Marking the location
    /// dirty lets the remaining line close up.
    /// </summary>
    private void ReleaseRestaurantOrderQueuePosition(MirrorCustomerState state)
    {
        state.RestaurantOrder.OrderQueueIndex = -1;
        state.RestaurantOrder.OrderQueueTile = Point.Zero;
        state.RestaurantOrder.OrderCounterInstanceId = "";
        this.MarkRestaurantQueueDirty(state.LocationName, notifyStructure: true);
    }

    /// <summary>
    /// These values fail IsRestaurantPickupAssignmentValid: slot -1 is out of range and the tile is
    /// zero.
    /// </summary>
    private void ClearRestaurantPickupAssignment(MirrorCustomerState state)
    {
        state.RestaurantOrder.PickupCounterInstanceId = "";
        state.RestaurantOrder.PickupSlotIndex = -1;
        state.RestaurantOrder.PickupRowIndex = -1;
        state.RestaurantOrder.PickupRouteTile = Point.Zero;
        state.RestaurantOrder.PickupExactCenterX = 0;
    }

    /// <summary>
    /// Valid when the slot is 0 to 2, a route tile is set, and the counter still exists. No
    /// customer with an earlier QueueSequence may hold the same slot while walking to pickup,
    /// waiting for a position, waiting for a meal, or tasting. An equal sequence does not
    /// invalidate.
    /// </summary>
    private bool IsRestaurantPickupAssignmentValid(MirrorCustomerState state)
    {
        int slotIndex = state.RestaurantOrder.PickupSlotIndex;
        if (slotIndex is < 0 or >= 3
            || state.RestaurantOrder.PickupRouteTile == Point.Zero
            || !this.services.Restaurant.GetPickupCounters(state.LocationName).Any(counter => counter.InstanceId.Equals(state.RestaurantOrder.PickupCounterInstanceId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return !this.services.Save.Current.MirrorCustomers.Any(other =>
            !other.Id.Equals(state.Id, StringComparison.OrdinalIgnoreCase)
            && other.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase)
            && other.RestaurantOrder.PickupCounterInstanceId.Equals(state.RestaurantOrder.PickupCounterInstanceId, StringComparison.OrdinalIgnoreCase)
            && other.RestaurantOrder.PickupSlotIndex == state.RestaurantOrder.PickupSlotIndex
            && other.RestaurantOrder.QueueSequence < state.RestaurantOrder.QueueSequence
            && other.Phase is MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForPickupPosition
                or MirrorCustomerPhase.WaitingForMeal or MirrorCustomerPhase.RestaurantTasting);
    }

    /// <summary>
    /// Snaps the NPC to the tile, then shifts only X so its bounding box center lands on
    /// exactCenterX. For example, a center at 340 with a target of 352 moves it 12 pixels right.
    /// Halt then stops any movement.
    /// </summary>
    private static void AlignRestaurantPickupPosition(NPC npc, Point routeTile, int exactCenterX)
    {
        npc.setTileLocation(routeTile.ToVector2());
        Rectangle bounds = npc.GetBoundingBox();
        npc.Position = new Vector2(npc.Position.X + exactCenterX - bounds.Center.X, npc.Position.Y);
        npc.Halt();
    }

    private void QueueCustomerBubble(MirrorCustomerState state, NPC npc, string text)
    {
        this.services.CustomerMessages.QueueBubble(state, npc, text);
    }

    /// <summary>
    /// Gathers the base key and its numbered variants that exist, then picks one at random. If none
    /// exist, the base key is still used.
    /// </summary>
    private string GetShoppingText(string baseKey, object? tokens = null)
    {
        List<string> available = new();
        if (I18n.Has(baseKey))
            available.Add(baseKey);
        for (int index = 1; index <= OutdoorCustomerBubbleTextCount; index++)
        {
            // The 00 format pads to two digits: 1 becomes "01" and 12 stays "12".
            string key = $"{baseKey}.{index:00}";
            if (I18n.Has(key))
                available.Add(key);
        }

        string selectedKey = available.Count == 0 ? baseKey : available[this.random.Next(available.Count)];
        return tokens is null ? I18n.Get(selectedKey) : I18n.Get(selectedKey, tokens);
    }

    /// <summary>
    /// The NPC-specific key is built from the trimmed, lower-cased real NPC name. Only that exact
    /// key is checked, so numbered variants without a base key fall back to the generic text. The
    /// tokens supply the player's display name as target and the customer's display name.
    /// </summary>
    private string GetOutdoorGoingToStoreText(MirrorCustomerState state)
    {
        var customer = new { target = Game1.player.displayName, customer = state.DisplayName };
        string npcSpecificKey = "customer.bubble.going_to_store.npc." + state.RealNpcName.Trim().ToLowerInvariant();
        if (!I18n.Has(npcSpecificKey))
            return this.GetShoppingText("customer.bubble.going_to_store", customer);

        return this.GetShoppingText(npcSpecificKey, customer);
    }
}
