/*
 * Keeps mirror customers' checkout queues in step with the cash registers actually placed in each
 * location. RefreshRegisterQueueInvalidation marks a location dirty when its register layout
 * fingerprint changes, or every 30 ticks when a checkout customer has no queue tile.
 * ReconcileRegisterQueues then reworks only those dirty locations: it unbinds customers from
 * missing registers, spreads checkout customers across registers, and gives each one an ordered
 * slot and a reachable tile. The dirty set, the fingerprint map and the retry tick are the state
 * shared by these steps. The remaining helpers cover facing, map-edge checks and arrival on a
 * tile.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using Microsoft.Xna.Framework;
using SVSpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Returns early unless some location is dirty. Each dirty location's customers then go through
    /// three passes in order: unbind from removed registers, rebind to the least-loaded register,
    /// then number each register's queue and pick tiles. The third pass depends on the bindings the
    /// second pass just wrote.
    /// </summary>
    private void ReconcileRegisterQueues()
    {
            RefreshRegisterQueueInvalidation();
            if (dirtyRegisterQueueLocations.Count == 0)
            {
                return;
            }
            // Works from a case-insensitive snapshot and empties the shared set, so marks raised
            // after this point wait for the next call instead of being lost or reprocessed here.
            var locationsToReconcile = new HashSet<string>(dirtyRegisterQueueLocations, StringComparer.OrdinalIgnoreCase);
            dirtyRegisterQueueLocations.Clear();
            services.RuntimeRoutes.InvalidateReservations();
        foreach (var group in services.Save.Current.MirrorCustomers
                     .Where(candidate => locationsToReconcile.Contains(candidate.LocationName))
                     .GroupBy(candidate => candidate.LocationName, StringComparer.OrdinalIgnoreCase))
        {
            var location = Game1.getLocationFromName(group.Key);
            var registers = services.Store.GetRegistersForLocation(group.Key);
            // With no register or no loaded location there is nothing to queue at, so every
            // customer in the group loses its binding, whatever its phase.
            if (registers.Count == 0 || location is null)
            {
                foreach (var customer in group)
		{
		    ClearInvalidRegisterQueue(customer, "register-queue-no-register");
		}
                continue;
            }

            // 不能在没有证据的情况下根据 register.IsActive 清空即将结账的顾客。
            // 真实收银机被拆除时，下面的 register.InstanceId 校验会清理它的顾客。
            var validRegisterIds = registers
                .Select(register => register.InstanceId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var customer in group.Where(candidate =>
                         !string.IsNullOrWhiteSpace(candidate.RegisterInstanceId) &&
                         !validRegisterIds.Contains(candidate.RegisterInstanceId)))
            {
                ClearInvalidRegisterQueue(customer, "register-queue-register-removed");
            }

            // Every checkout customer is rebound on each pass, not only unbound ones. For example,
            // with registers R1 and R2 and three customers all on R1, the first sees R1 with 2
            // others and R2 with 0 and moves to R2. The second then sees 1 and 1 and goes by
            // ShopQueueOrder.
            foreach (var customer in group.Where(state => state.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout))
            {
                // This is a greedy balance: counts come from the group's current bindings, which
                // this loop keeps changing. Other customers already bound to a register count toward
                // that register. Ties go to the lower ShopQueueOrder, then the lower TileX.
                var register = registers
                    .OrderBy(candidate => group.Count(queued => !ReferenceEquals(queued, customer) && StardewIdentity.Matches(queued.RegisterInstanceId, candidate.InstanceId)))
                    .ThenBy(candidate => candidate.ShopQueueOrder)
                    .ThenBy(candidate => candidate.TileX)
                    .First();
                customer.RegisterInstanceId = register.InstanceId;
                customer.RegisterTile = services.Store.GetRegisterCustomerTile(register);
            }

        foreach (var register in registers)
        {
            var queue = group
                // A 阶段“已到达队列尾排队”的也是结账顾客。
                // 只把 Waiting 视作队列成员会在 B 阶段追赶到 Point.Zero 时丢位次，
                // 后续顾客会围绕错误瓦片继续追赶，形成栏位堵塞。
                .Where(candidate => (candidate.Phase is MirrorCustomerPhase.WaitingForCheckout or MirrorCustomerPhase.WalkingToRegister) &&
                                    StardewIdentity.Matches(candidate.RegisterInstanceId, register.InstanceId))
                .OrderBy(candidate => candidate.RegisterQueueIndex < 0 ? int.MaxValue : candidate.RegisterQueueIndex)
                .ThenBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (var index = 0; index < queue.Count; index++)
            {
                var customer = queue[index];
                // The customer ahead already got its tile earlier in this loop. When that customer
                // was blocked its tile is Point.Zero, so this customer is only offered the store's
                // straight queue tile.
                var previousQueueTile = index == 0 ? Point.Zero : queue[index - 1].RegisterQueueTile;
                var queueTile = FindReachableRegisterQueueTile(register, location, customer, index, previousQueueTile);
                // Point.Zero is the "no tile found" signal from FindReachableRegisterQueueTile. It
                // also covers a customer with no runtime NPC and a reachability probe that ran out
                // of budget.
                if (queueTile == Point.Zero)
                {
                    customer.RegisterQueueIndex = index;
                    customer.RegisterQueueTile = Point.Zero;
                    customer.LastRouteFailureReason = "register-queue-temporary-blocked";
                    customer.Phase = MirrorCustomerPhase.WalkingToRegister;
                    // 队列前排如果被路障或障碍短暂占住，只暂停它，
                    // 并让它绕着目标瓦片等待。保留排位会让后面的顾客一直追不上。
                    ClearPath(customer, keepFailureReason: false);
                    services.RuntimeRoutes.InvalidateReservations();
                    continue;
                }

                // Compared before the assignment below, so the check sees the old slot and tile.
                var changed = customer.RegisterQueueIndex != index ||
                              customer.RegisterQueueTile != queueTile;
                customer.RegisterQueueIndex = index;
                customer.RegisterQueueTile = queueTile;
                customer.RegisterTile = services.Store.GetRegisterCustomerTile(register);
                // Reservations are dropped after each assignment so the next customer's
                // availability check takes this new tile into account.
                services.RuntimeRoutes.InvalidateReservations();
                // Only a changed slot resets the path and the checkout notice. A customer whose
                // index and tile both stayed the same keeps walking, or keeps waiting, without
                // being sent back.
                if (changed && customer.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout)
                {
                    customer.CheckoutReadyNotified = false;
                    customer.Phase = MirrorCustomerPhase.WalkingToRegister;
                    ClearPath(customer, keepFailureReason: false);
                }
            }
        }
    }

        // Recording the layout as just reconciled stops the next store-version bump from marking
        // these locations again unless their registers really changed.
        foreach (var locationName in locationsToReconcile)
            registerQueueLayoutFingerprints[locationName] = GetRegisterQueueLayoutFingerprint(locationName);
        services.RuntimeRoutes.InvalidateReservations();
    }

        /// <summary>
        /// Two triggers mark locations dirty. A change in the store index version leads to
        /// fingerprint checks, but only for locations that hold checkout customers. A 30-tick timer
        /// retries customers left without a queue tile.
        /// </summary>
        private void RefreshRegisterQueueInvalidation()
        {
            var storeVersion = services.ShopSimulation.StoreIndex.Version;
            if (observedRegisterIndexVersion != storeVersion)
            {
                observedRegisterIndexVersion = storeVersion;
                var locationsToInspect = new HashSet<string>();
                foreach (var customer in services.Save.Current.MirrorCustomers)
                    if (customer.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout)
                        locationsToInspect.Add(customer.LocationName);
                foreach (var locationName in locationsToInspect)
                {
                    var fingerprint = GetRegisterQueueLayoutFingerprint(locationName);
                    // A location seen for the first time has no stored fingerprint and is always
                    // marked.
                    if (!registerQueueLayoutFingerprints.TryGetValue(locationName, out var previous) || previous != fingerprint)
                    {
                        registerQueueLayoutFingerprints[locationName] = fingerprint;
                        MarkRegisterQueueDirty(locationName);
                    }
                }
            }

            if (services.WorldSimulationClock.Tick < nextRegisterQueueBlockedRetryTick)
                return;
            // The next retry tick is set before scanning, so the scan below runs at most once per
            // 30 ticks.
            nextRegisterQueueBlockedRetryTick = services.WorldSimulationClock.Tick + 30;
            foreach (var customer in services.Save.Current.MirrorCustomers)
            {
                if (customer.Phase is not (MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout))
                    continue;
                // Point.Zero covers both customers that were blocked and customers never given a
                // tile.
                if (customer.RegisterQueueTile == Point.Zero)
                    MarkRegisterQueueDirty(customer.LocationName);
            }
        }

        private void MarkRegisterQueueDirty(string locationName)
        {
            if (!string.IsNullOrWhiteSpace(locationName))
                dirtyRegisterQueueLocations.Add(locationName);
        }

        /// <summary>
        /// Builds a 64-bit FNV-1a style hash. Each value is mixed in as a whole rather than byte by
        /// byte: the structure version first, then for each register its ID, tile X, tile Y and
        /// facing. Registers are sorted by ID, so the order the store lists them in does not change
        /// the result.
        /// </summary>
        private ulong GetRegisterQueueLayoutFingerprint(string locationName)
        {
            const ulong offset = 14695981039346656037UL;
            const ulong prime = 1099511628211UL;
            var hash = offset;
            var storeVersion = services.ShopSimulation.StoreIndex.StructureVersion;
            hash ^= unchecked((ulong)storeVersion);
            hash *= prime;
            foreach (var register in services.Store.GetRegistersForLocation(locationName)
                         .OrderBy(register => register.InstanceId, StringComparer.OrdinalIgnoreCase))
            {
                foreach (var character in register.InstanceId)
                {
                    // Upper-casing makes the hash agree with the case-insensitive ID comparisons
                    // used elsewhere, so "Reg1" and "REG1" hash the same.
                    hash ^= char.ToUpperInvariant(character);
                    hash *= prime;
                }
                hash ^= unchecked((uint)register.TileX);
                hash *= prime;
                hash ^= unchecked((uint)register.TileY);
                hash *= prime;
                hash ^= unchecked((uint)register.FacingDirection);
                hash *= prime;
            }
            return hash;
        }

        /// <summary>
        /// Resets the binding to its "none" values: an empty ID, index and tick of -1, and
        /// Point.Zero tiles. The reason is stored so the cause stays visible after the path is
        /// cleared.
        /// </summary>
        private void ClearInvalidRegisterQueue(MirrorCustomerState customer, string reason)
        {
            customer.RegisterInstanceId = "";
            customer.RegisterQueueIndex = -1;
            customer.RegisterQueueTile = Point.Zero;
            customer.RegisterTile = Point.Zero;
            customer.QueuedAtRegisterTick = -1;
            customer.CheckoutReadyNotified = false;
            customer.LastRouteFailureReason = reason;
            // A customer already waiting at the register is sent back to walking, because its
            // register or tile is gone. Customers in other phases keep their phase.
            if (customer.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout)
                customer.Phase = MirrorCustomerPhase.WalkingToRegister;
            ClearPath(customer, keepFailureReason: false);
        }

        /// <summary>
        /// True only when the bound ID still names one of the location's registers, compared
        /// case-insensitively. An empty or blank binding is false.
        /// </summary>
        private bool HasValidRegisterBinding(MirrorCustomerState customer)
        {
            if (string.IsNullOrWhiteSpace(customer.RegisterInstanceId))
                return false;
            return services.Store.GetRegistersForLocation(customer.LocationName)
                .Any(register => register.InstanceId.Equals(customer.RegisterInstanceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requires both a register in the location and a loaded GameLocation. These are the same
        /// two conditions whose absence makes ReconcileRegisterQueues unbind a whole group.
        /// </summary>
        private bool CanWaitForRegisterQueue(MirrorCustomerState state)
        {
            return services.Store.GetRegistersForLocation(state.LocationName).Count > 0 &&
                   Game1.getLocationFromName(state.LocationName) is not null;
        }

        /// <summary>
        /// Tries candidates in the order GetRegisterQueueCandidates gives them. A tile taken by
        /// another NPC is skipped. The first tile that is statically reachable, or that the NPC
        /// already stands on, wins. A deferred probe stops the search for this frame and returns
        /// Point.Zero.
        /// </summary>
        private Point FindReachableRegisterQueueTile(ShelfState register, GameLocation location, MirrorCustomerState state, int preferredIndex, Point previousQueueTile)
        {
            if (!runtimeCustomers.TryGetValue(state.Id, out var npc))
                return Point.Zero;
            // A 阶段需要 Pathfinding 邻接；C/D 排队必须先尝试紧邻前方的理论结账瓦片。
            // 顾客本体不是当前瓦片上的静态障碍；只有其他顾客或地图事件才能拒绝该瓦片。
            preparedCustomerPaths.Remove(state.Id);
            // Unreachable candidates just move on to the next one. Only running out of candidates
            // or a deferred probe yields Point.Zero.
            foreach (var candidate in GetRegisterQueueCandidates(register, preferredIndex, previousQueueTile))
            {
                if (!services.RuntimeRoutes.IsRuntimeNpcTileAvailable(location, candidate, npc, state.Id, null, true))
                    continue;
                var reachability = services.RuntimeRoutes.ProbeStaticReachability(npc, location, npc.TilePoint, candidate);
                if (reachability == StaticRouteReachability.Reachable || IsAtTile(npc, candidate))
                    return candidate;
                if (reachability == StaticRouteReachability.Deferred)
                {
                    // 静态结账路线探针超预算只表示这一帧不能继续深挖。
                    // 它不是“目标不可用”的证据，不能因为一次预算耗尽就把顾客踢离队列。
                    lastRoutePathBuildDeferred = true;
                    return Point.Zero;
                }
            }
            return Point.Zero;
        }

        /// <summary>
        /// The store's tile for this index always comes first. For index 0, or when there is no
        /// tile ahead, it is the only candidate.
        /// </summary>
        private IEnumerable<Point> GetRegisterQueueCandidates(ShelfState register, int preferredIndex, Point previousQueueTile)
        {
            var straight = services.Store.GetRegisterQueueTile(register, preferredIndex);
            yield return straight;
            if (preferredIndex == 0 || previousQueueTile == Point.Zero)
                yield break;
            var back = GetDirectionOffset(register.FacingDirection);
            // Offsets run in the register's facing direction, then its two perpendiculars, then
            // the opposite direction. For facing down, (0,1), they are (0,1), (-1,0), (1,0) and
            // (0,-1).
            Point[] offsets = [back, new(-back.Y, back.X), new(back.Y, -back.X), new(-back.X, -back.Y)];
            // The radius cap grows with queue position but is at least 2. Index 1 scans radii 1 to
            // 3, giving up to 12 tiles around the customer ahead; index 4 scans radii 1 to 6.
            for (var radius = 1; radius <= Math.Max(2, preferredIndex + 2); radius++)
                foreach (var offset in offsets)
                {
                    var candidate = new Point(previousQueueTile.X + offset.X * radius, previousQueueTile.Y + offset.Y * radius);
                    if (candidate != straight)
                        yield return candidate;
                }
        }

        private bool IsCustomerTileReserved(string locationName, Point tile, string exceptCustomerId)
        {
            return services.RuntimeRoutes.IsRuntimeNpcTileReserved(locationName, tile, null, exceptCustomerId, null, true);
        }

    private void FaceCustomerTowardRegister(MirrorCustomerState state, NPC npc)
    {
        // Prefers the register the customer is bound to. If that ID no longer matches, it falls
        // back to whatever single register the store reports for the location.
        var register = services.Store.GetRegistersForLocation(state.LocationName).FirstOrDefault(candidate =>
                           candidate.InstanceId.Equals(state.RegisterInstanceId, StringComparison.OrdinalIgnoreCase)) ??
                       services.Store.GetRegisterForLocation(state.LocationName);
        if (register is null)
            return;
        ForceFaceDirection(npc, services.Store.GetCustomerFacingForRegister(register));
    }

        private int GetFacingTowardShelf(MirrorCustomerState state, NPC npc)
        {
            // Matching uses ordinal, case-sensitive ==. A shelf that is missing gives the default
            // facing of down.
            var shelf = services.Save.Current.Shelves.FirstOrDefault(candidate =>
                candidate.InstanceId == state.TargetShelfInstanceId);
            if (shelf is null)
                return Game1.down;
            // A cached interaction tile is used when set. Point.Zero means unset, so the tile is
            // worked out from the NPC's current position.
            var interactTile = state.TargetShelfInteractTile != Point.Zero
                ? state.TargetShelfInteractTile
                : services.Store.GetShelfInteractionTile(shelf, npc.TilePoint);
            return GetFacingTowardTile(npc.TilePoint, interactTile, Game1.down);
        }

        /// <summary>
        /// Picks the dominant axis, and ties go to the vertical axis. With dx=3 and dy=-3 the
        /// result is up; dx=4 and dy=1 gives right.
        /// </summary>
        private int GetFacingTowardTile(Point from, Point to, int fallback = Game1.down)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            if (dx == 0 && dy == 0)
                return fallback;
            if (Math.Abs(dx) > Math.Abs(dy))
                return dx > 0 ? Game1.right : Game1.left;
            return dy > 0 ? Game1.down : Game1.up;
        }

        private Point GetDirectionOffset(int direction)
        {
            // An unknown direction value falls back to the down offset, the same default the
            // facing helpers use.
            return direction switch
            {
                Game1.up => new Point(0, -1),
                Game1.right => new Point(1, 0),
                Game1.down => new Point(0, 1),
                Game1.left => new Point(-1, 0),
                _ => new Point(0, 1)
            };
        }

    private bool IsUnsafeIndoorWanderTile(GameLocation location, Point tile)
    {
        return !location.IsOutdoors && IsNearMapEdgeTile(location, tile, 2);
    }

    /// <summary>
    /// Uses the size of the map's first layer. On a 20-wide map with margin 2, columns 0 to 2 and
    /// 17 to 19 count as near the edge.
    /// </summary>
    private bool IsNearMapEdgeTile(GameLocation location, Point tile, int margin)
    {
        var width = location.map.Layers[0].LayerWidth;
        var height = location.map.Layers[0].LayerHeight;
        return tile.X <= margin ||
               tile.Y <= margin ||
               tile.X >= width - 1 - margin ||
               tile.Y >= height - 1 - margin;
    }

    /// <summary>
    /// Sets the property, the net field and the sprite, so the logic state and the drawn sprite
    /// agree. A missing sprite is skipped.
    /// </summary>
    private void ForceFaceDirection(NPC npc, int direction)
    {
        npc.FacingDirection = direction;
        npc.facingDirection.Value = direction;
        npc.Sprite?.faceDirection(direction);
    }

    private static bool IsRegister(ShelfState shelf)
    {
        return shelf.ShelfDefId.Equals("cash-register", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAtTile(NPC npc, Point tile)
    {
        // Only a distance of zero counts, so being next to the tile is not enough.
        return Distance(npc.TilePoint, tile) <= 0;
    }

        /// <summary>
        /// Standing on the tile is not enough on its own. The NPC must also have no controller, no
        /// temporary controller, and must not be moving, so a customer passing over the tile does
        /// not count as arrived.
        /// </summary>
        private bool HasCompletedPathToTile(NPC npc, Point tile)
        {
            if (!IsAtTile(npc, tile))
                return false;
            return npc.controller is null &&
                   npc.temporaryController is null &&
                   !npc.isMoving();
        }

        /// <summary>
        /// Only snaps an NPC that is already on the tile and in a location, so it corrects leftover
        /// pixel offset without teleporting a customer from somewhere else.
        /// </summary>
        private void AlignCustomerToTileCenter(NPC npc, Point tile)
        {
            if (npc.currentLocation is null || !IsAtTile(npc, tile))
                return;
            npc.setTileLocation(tile.ToVector2());
            npc.Halt();
        }

    private bool ShouldShowCustomerWorldHud(MirrorCustomerState state)
    {
        // The HUD needs both the shown flag and one of these five phases; any other phase hides it
        // even when the flag is set.
        return state.IndoorNeedShown && state.Phase is
            MirrorCustomerPhase.Wandering or
            MirrorCustomerPhase.WalkingToShelf or
            MirrorCustomerPhase.LeavingStore or
            MirrorCustomerPhase.WalkingToRegister or
            MirrorCustomerPhase.WaitingForCheckout;
    }
}
