using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Takeout orders: a villager orders goods of the store for delivery, the player packs them into a
/// takeout bag and carries it to the villager (or sets it down at the drop-off tile), and the order
/// is paid through the ledger. Orders live in SaveDataService.Current.TakeoutOrders; the bag's
/// contents live in the bag item's mod data.
/// </summary>
public sealed class TakeoutService
{
    private const string BagStateModDataKey = "bratelio.COS.TakeoutBagStateV1";
    private const string GroundPackageModDataKey = "bratelio.COS.GroundTakeoutPackage";
    private const string MarkerAsset = "assets/ui/takeout/destination_marker.png";
    private const string TakeoutCombinationId = "takeout_shop";
    /// <summary>
    /// An offer nobody accepts lapses after a minute of running game time.
    /// </summary>
    private const float OfferLifetimeSeconds = 60f;
    /// <summary>
    /// Offers are rolled every 30 seconds; the base chance is 10% and the shop profile multiplier
    /// (1 to 2) scales it, so a full external-takeout transfer doubles it.
    /// </summary>
    private const float OfferRollIntervalSeconds = 30f;
    private const int BaseOfferChancePercent = 10;
    /// <summary>
    /// The requester's position is re-read once a second, so the arrow follows a walking villager.
    /// </summary>
    private const float TargetRefreshIntervalSeconds = 1f;
    /// <summary>
    /// Finished orders kept for the history; older ones are dropped at the start of a day.
    /// </summary>
    private const int KeptFinishedOrders = 30;
    /// <summary>
    /// Deliveries before 8:00 or from 20:00 count as off hours.
    /// </summary>
    private const int OffHoursStart = 2000;
    private const int OffHoursEnd = 800;
    /// <summary>
    /// Delivery fee: 20g plus 1g for every 4 tiles of distance; a change of location counts as
    /// 40 tiles. Rain raises the fee by half.
    /// </summary>
    private const int DeliveryFeeBase = 20;
    private const int DeliveryFeeTilesPerGold = 4;
    private const int LocationChangeDistanceTiles = 40;

    private static readonly JsonSerializerOptions BagJsonOptions = new()
    {
        WriteIndented = false
    };

    private readonly ServiceHub services;
    private Texture2D? markerTexture;
    private float offerRollTimerSeconds;
    private float targetRefreshTimerSeconds;

    public TakeoutService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Runs on save load and on each new day: orders a save kept mid-payment finish paying, orders
    /// of an earlier day that were never finished fail, and the history is trimmed.
    /// </summary>
    public void StartDay()
    {
        ResetRuntime();
        if (!Context.IsMainPlayer)
        {
            return;
        }

        List<TakeoutOrderState> orders = services.Save.Current.TakeoutOrders ??= new List<TakeoutOrderState>();
        int today = Game1.Date.TotalDays;
        foreach (TakeoutOrderState order in orders.ToList())
        {
            if (order.Status == TakeoutOrderStatus.Settling)
            {
                CommitSettlement(order);
            }
            else if (order.CreatedDay < today && order.Status is TakeoutOrderStatus.Active or TakeoutOrderStatus.Offered)
            {
                FailOrder(order, "expired-overnight");
            }
        }

        TrimFinishedOrders(orders);
    }

    /// <summary>
    /// A villager does not wait overnight: every open or offered order fails when the day ends.
    /// </summary>
    public void EndDay()
    {
        foreach (TakeoutOrderState order in GetOrders()
                     .Where(order => order.Status is TakeoutOrderStatus.Active or TakeoutOrderStatus.Offered)
                     .ToList())
        {
            FailOrder(order, "day-ended");
        }

        foreach (TakeoutOrderState order in GetOrders().Where(order => order.Status == TakeoutOrderStatus.Settling).ToList())
        {
            CommitSettlement(order);
        }
    }

    public void ResetRuntime()
    {
        offerRollTimerSeconds = 0f;
        targetRefreshTimerSeconds = 0f;
    }

    public void InvalidateContentCaches()
    {
        markerTexture = null;
    }

    /// <summary>
    /// Advances the delivery clocks by real seconds of running game time. An active order that
    /// runs out of time fails; an offer nobody took lapses. The host also rolls new offers here.
    /// </summary>
    public void TickRealSeconds(float seconds)
    {
        if (seconds <= 0f || !Context.IsWorldReady)
        {
            return;
        }

        foreach (TakeoutOrderState order in GetOrders().ToList())
        {
            if (order.Status == TakeoutOrderStatus.Active)
            {
                order.DeliveryElapsedSeconds += seconds;
                order.RemainingSeconds -= seconds;
                if (order.RemainingSeconds <= 0f)
                {
                    order.RemainingSeconds = 0f;
                    FailOrder(order, "timed-out");
                }
            }
            else if (order.Status == TakeoutOrderStatus.Offered)
            {
                // While offered, the elapsed clock measures the offer's age; accepting resets it.
                order.DeliveryElapsedSeconds += seconds;
                if (order.DeliveryElapsedSeconds >= OfferLifetimeSeconds)
                {
                    FailOrder(order, "offer-lapsed");
                }
            }
        }

        targetRefreshTimerSeconds += seconds;
        if (targetRefreshTimerSeconds >= TargetRefreshIntervalSeconds)
        {
            targetRefreshTimerSeconds = 0f;
            foreach (TakeoutOrderState order in GetOrders().Where(order => order.Status == TakeoutOrderStatus.Active))
            {
                RefreshNpcTarget(order);
            }
        }

        if (Context.IsMainPlayer)
        {
            offerRollTimerSeconds += seconds;
            if (offerRollTimerSeconds >= OfferRollIntervalSeconds)
            {
                offerRollTimerSeconds = 0f;
                TryRollOffer();
            }
        }
    }

    /// <summary>
    /// Leaving a location with a packed bag for the local player's active order starts the
    /// delivery journey; bag changes and other activity from then on count against the review.
    /// </summary>
    public void OnPlayerWarped()
    {
        Farmer? player = Game1.player;
        if (player is null)
        {
            return;
        }

        foreach (TakeoutOrderState order in GetOrders().Where(order => IsActiveFor(order, player)))
        {
            if (!order.DeliveryJourneyStarted && FindPackedBag(player) is not null)
            {
                order.DeliveryJourneyStarted = true;
            }

            RefreshNpcTarget(order);
        }
    }

    /// <summary>
    /// A left click on the journey with something other than a takeout bag in hand (a tool swing,
    /// a weapon, eating) counts as doing other things on the way.
    /// </summary>
    public void TrackPlayerActivity(SButton button)
    {
        Farmer? player = Game1.player;
        if (player is null || button != SButton.MouseLeft || Game1.activeClickableMenu is not null
            || StoreService.IsTakeoutBag(player.CurrentItem))
        {
            return;
        }

        foreach (TakeoutOrderState order in GetOrders()
                     .Where(order => IsActiveFor(order, player) && order.DeliveryJourneyStarted))
        {
            order.PlayerDidOtherActivity = true;
        }
    }

    /// <summary>
    /// Right click with a packed bag: sets it down on the clicked tile when that tile is next to
    /// the player. At the order's drop-off tile this delivers it; elsewhere it stays on the ground as
    /// a package the player can pick up again.
    /// </summary>
    public bool TryPlaceHeldBagAtTile(Farmer who, Vector2 tile)
    {
        if (who?.ActiveObject is not { } bag || !StoreService.IsTakeoutBag(bag) || !StoreService.HasTakeoutBagContents(bag)
            || who.currentLocation is not { } location)
        {
            return false;
        }

        Point target = new((int)tile.X, (int)tile.Y);
        Point standing = who.TilePoint;
        // A villager or an object on the tile takes the click instead: the villager for a hand-over,
        // the object for its own action (a package there is picked up).
        if (Math.Abs(target.X - standing.X) > 1 || Math.Abs(target.Y - standing.Y) > 1 || target == standing
            || location.characters.Any(npc => npc.TilePoint == target) || location.objects.ContainsKey(tile))
        {
            return false;
        }

        Object placed = (Object)bag.getOne();
        if (!PlacePackage(placed, location, target, who))
        {
            return false;
        }

        who.reduceActiveItemByOne();
        return true;
    }

    /// <summary>
    /// Left click with a takeout bag: takes the bag's front slot back out into the inventory.
    /// </summary>
    public bool TryUseHeldBagFront(Farmer who)
    {
        if (who?.ActiveObject is not { } bag || !StoreService.IsTakeoutBag(bag))
        {
            return false;
        }

        TakeoutBagStateV1 state = ReadBag(bag);
        if (state.Slots.Count == 0)
        {
            return false;
        }

        return TryTakeBagSlot(who, bag, 0);
    }

    /// <summary>
    /// The game's placement of a packed bag (x, y in pixels), called from the placement patch. The
    /// caller uses up the held bag when this returns true.
    /// </summary>
    public bool TryPlacePackage(Object bag, GameLocation location, int x, int y, Farmer who)
    {
        if (!StoreService.IsTakeoutBag(bag) || !StoreService.HasTakeoutBagContents(bag) || location is null)
        {
            return false;
        }

        return PlacePackage(bag, location, new Point(x / Game1.tileSize, y / Game1.tileSize), who);
    }

    /// <summary>
    /// An action on a package left on the ground gives the bag back, contents and all.
    /// </summary>
    public bool TryLootGroundPackage(GameLocation location, Vector2 tile, Object package, Farmer who)
    {
        if (package is null || who is null || !package.modData.ContainsKey(GroundPackageModDataKey))
        {
            return false;
        }

        package.modData.Remove(GroundPackageModDataKey);
        location.objects.Remove(tile);
        Item? leftover = who.addItemToInventory(package);
        if (leftover is not null)
        {
            // No room: the package stays where it was.
            package.modData[GroundPackageModDataKey] = "1";
            location.objects[tile] = package;
            Game1.addHUDMessage(new HUDMessage(I18n.Get("delivery.inventory_full"), HUDMessage.error_type));
            return true;
        }

        Game1.playSound("pickUpItem");
        return true;
    }

    /// <summary>
    /// Handing the packed bag to the villager who ordered it delivers the order.
    /// </summary>
    public bool TryDeliverToNpc(NPC npc, Farmer who)
    {
        if (!TryGetDeliverableOrder(npc, who, out TakeoutOrderState? order, out Object? bag))
        {
            return false;
        }

        Settle(order!, bag!, who);
        who.removeItemFromInventory(bag!);
        npc.doEmote(20);
        return true;
    }

    public bool CanDeliverToNpc(NPC npc, Farmer who)
    {
        return TryGetDeliverableOrder(npc, who, out _, out _);
    }

    /// <summary>
    /// A villager waiting for a delivery, or offered to order one, is kept out of the store's
    /// customer traffic.
    /// </summary>
    public bool IsNpcReserved(string npcName)
    {
        return !string.IsNullOrWhiteSpace(npcName)
            && GetOrders().Any(order => order.Status is TakeoutOrderStatus.Active or TakeoutOrderStatus.Offered or TakeoutOrderStatus.Settling
                && order.RequesterNpcName.Equals(npcName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The order the local player sees: their own active order first, then an open offer.
    /// </summary>
    public TakeoutOrderState? GetVisibleOrder()
    {
        Farmer? player = Game1.player;
        List<TakeoutOrderState> orders = GetOrders();
        return (player is null ? null : orders.FirstOrDefault(order => IsActiveFor(order, player)))
            ?? orders.FirstOrDefault(order => order.Status == TakeoutOrderStatus.Offered);
    }

    /// <summary>
    /// Accepting an offer starts its five-minute delivery clock, claims it for the player and hands
    /// them an empty takeout bag when they carry none.
    /// </summary>
    public bool TryAcceptOffer(string orderId, Farmer who)
    {
        TakeoutOrderState? order = GetOrders().FirstOrDefault(candidate =>
            candidate.Id.Equals(orderId, StringComparison.OrdinalIgnoreCase) && candidate.Status == TakeoutOrderStatus.Offered);
        if (order is null || who is null)
        {
            return false;
        }

        Activate(order, who);
        return true;
    }

    /// <summary>
    /// Marks where the order goes: above the requester when they stand in this location, or on the
    /// drop-off tile.
    /// </summary>
    public void DrawDestinationMarker(SpriteBatch b)
    {
        TakeoutOrderState? order = GetVisibleOrder();
        GameLocation? current = Game1.currentLocation;
        if (order?.Status != TakeoutOrderStatus.Active || current is null
            || !current.NameOrUniqueName.Equals(order.TargetLocationName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Vector2 world = new(order.TargetTile.X * Game1.tileSize, order.TargetTile.Y * Game1.tileSize);
        if (order.DeliveryMode == TakeoutDeliveryMode.Npc
            && current.characters.FirstOrDefault(npc => npc.Name.Equals(order.RequesterNpcName, StringComparison.OrdinalIgnoreCase)) is { } requester)
        {
            world = requester.Position;
        }

        try
        {
            markerTexture ??= LocalizedUiTexture.Load(services, MarkerAsset);
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS takeout marker texture failed: {ex.Message}", LogLevel.Trace);
            return;
        }

        // The marker bobs 6 pixels over a second, one tile above the target.
        double seconds = Game1.currentGameTime?.TotalGameTime.TotalSeconds ?? 0d;
        float bob = MathF.Sin((float)(seconds * Math.PI * 2d)) * 6f;
        Vector2 screen = new(
            world.X - Game1.viewport.X + Game1.tileSize / 2f,
            world.Y - Game1.viewport.Y - Game1.tileSize + bob);
        b.Draw(markerTexture, screen, null, Color.White, 0f,
            new Vector2(markerTexture.Width / 2f, markerTexture.Height), Game1.pixelZoom / 2f, SpriteEffects.None, 1f);
    }

    /// <summary>
    /// The cos_takeout_order command: the named villager (or the first eligible one) orders from the
    /// store at once, and the order is accepted for the local player.
    /// </summary>
    public bool CreateDebugOrder(string requestedNpc, out string reason)
    {
        if (!Context.IsWorldReady || Game1.player is null)
        {
            reason = "world-not-ready";
            return false;
        }

        NPC? npc;
        if (string.IsNullOrWhiteSpace(requestedNpc))
        {
            npc = services.Customers.GetEligibleTakeoutNpcCandidates().FirstOrDefault(candidate => !IsNpcReserved(candidate.Name));
            if (npc is null)
            {
                reason = "no-eligible-npc";
                return false;
            }
        }
        else if (!services.Customers.TryGetEligibleTakeoutNpc(requestedNpc, out npc, out string failureReason) || npc is null)
        {
            reason = failureReason;
            return false;
        }

        if (IsNpcReserved(npc.Name))
        {
            reason = $"npc-reserved npc={npc.Name}";
            return false;
        }

        TakeoutOrderState? order = TryCreateOrder(npc, includePlayerInventory: true, out reason);
        if (order is null)
        {
            return false;
        }

        Activate(order, Game1.player);
        reason = $"order={order.Id}, npc={order.RequesterNpcName}, items={order.RequestedItems.Sum(line => line.Quantity)}, total={order.RequestedTotal}, target={order.TargetLocationName}@{order.TargetTile}, mode={order.DeliveryMode}";
        return true;
    }

    /// <summary>
    /// The bag's contents; an unreadable or missing state reads as an empty bag.
    /// </summary>
    public TakeoutBagStateV1 ReadBag(Item? bag)
    {
        if (bag is null || !bag.modData.TryGetValue(BagStateModDataKey, out string? json) || string.IsNullOrWhiteSpace(json))
        {
            return new TakeoutBagStateV1();
        }

        try
        {
            TakeoutBagStateV1? state = JsonSerializer.Deserialize<TakeoutBagStateV1>(json, BagJsonOptions);
            if (state is null)
            {
                return new TakeoutBagStateV1();
            }

            state.Slots = (state.Slots ?? new List<TakeoutBagSlotState>()).Where(slot => slot?.Snapshot is not null && slot.Count > 0).ToList();
            return state;
        }
        catch (JsonException)
        {
            return new TakeoutBagStateV1();
        }
    }

    /// <summary>
    /// Moves the whole stack <paramref name="source"/> from the player's inventory into the bag.
    /// Units join a slot holding the same exact item; a new kind needs a free slot of the bag's
    /// capacity. False when nothing could go in.
    /// </summary>
    public bool TryAddItemToBag(Farmer who, Item bag, Item source)
    {
        if (who is null || bag is null || source is null || ReferenceEquals(bag, source) || StoreService.IsTakeoutBag(source)
            || !StoreService.IsTakeoutBag(bag) || source.Stack <= 0)
        {
            return false;
        }

        TakeoutBagStateV1 state = ReadBag(bag);
        StorageBagVariantSnapshot snapshot = services.Store.CaptureExactItemSnapshot(source);
        TakeoutBagSlotState? slot = state.Slots.FirstOrDefault(existing => StorageBagAlgorithms.ExactEquals(existing.Snapshot, snapshot));
        if (slot is null)
        {
            if (state.Slots.Count >= GetBagSlotCapacity(bag))
            {
                return false;
            }

            slot = new TakeoutBagSlotState { Snapshot = snapshot };
            state.Slots.Add(slot);
        }

        slot.Count += source.Stack;
        who.removeItemFromInventory(source);
        WriteBag(bag, state);
        RecordBagMutation(who);
        return true;
    }

    /// <summary>
    /// Takes one slot of the bag back into the player's inventory; what does not fit stays in the
    /// bag.
    /// </summary>
    public bool TryTakeBagSlot(Farmer who, Item bag, int slotIndex)
    {
        TakeoutBagStateV1 state = ReadBag(bag);
        if (who is null || slotIndex < 0 || slotIndex >= state.Slots.Count)
        {
            return false;
        }

        TakeoutBagSlotState slot = state.Slots[slotIndex];
        Item? item = services.Store.CreateExactItemSnapshotItem(slot.Snapshot);
        if (item is null)
        {
            return false;
        }

        item.Stack = slot.Count;
        Item? leftover = who.addItemToInventory(item);
        int returned = slot.Count - Math.Max(0, leftover?.Stack ?? 0);
        if (returned <= 0)
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("delivery.inventory_full"), HUDMessage.error_type));
            return false;
        }

        slot.Count -= returned;
        if (slot.Count <= 0)
        {
            state.Slots.RemoveAt(slotIndex);
        }

        WriteBag(bag, state);
        RecordBagMutation(who);
        return true;
    }

    public int GetBagSlotCapacity(Item? bag)
    {
        TakeoutRulesDef rules = GetRules();
        if (bag is not null && rules.BagSlotCapacities.TryGetValue(bag.QualifiedItemId, out int capacity) && capacity > 0)
        {
            return capacity;
        }

        return Math.Max(1, rules.DefaultBagSlotCapacity);
    }

    private void WriteBag(Item bag, TakeoutBagStateV1 state)
    {
        state.Revision++;
        if (state.Slots.Count == 0)
        {
            bag.modData.Remove(BagStateModDataKey);
            return;
        }

        bag.modData[BagStateModDataKey] = JsonSerializer.Serialize(state, BagJsonOptions);
    }

    private void RecordBagMutation(Farmer who)
    {
        foreach (TakeoutOrderState order in GetOrders().Where(order => IsActiveFor(order, who)))
        {
            order.BagMutationCount++;
            order.LastBagMutationElapsedSeconds = order.DeliveryElapsedSeconds;
            if (order.DeliveryJourneyStarted)
            {
                order.BagMutationDuringJourneyCount++;
            }
        }
    }

    private bool PlacePackage(Object bag, GameLocation location, Point tile, Farmer who)
    {
        TakeoutOrderState? order = GetOrders().FirstOrDefault(candidate => IsActiveFor(candidate, who)
            && candidate.DeliveryMode == TakeoutDeliveryMode.Dropoff
            && candidate.TargetLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(candidate.TargetTile.X - tile.X) <= 1
            && Math.Abs(candidate.TargetTile.Y - tile.Y) <= 1);
        if (order is not null)
        {
            // At the drop-off tile the requester takes the package in at once.
            Settle(order, bag, who);
            return true;
        }

        Vector2 position = new(tile.X, tile.Y);
        if (location.objects.ContainsKey(position) || !location.CanItemBePlacedHere(position))
        {
            return false;
        }

        bag.modData[GroundPackageModDataKey] = "1";
        bag.TileLocation = position;
        bag.Location = location;
        location.objects[position] = bag;
        Game1.playSound("woodyStep");
        return true;
    }

    private bool TryGetDeliverableOrder(NPC npc, Farmer who, out TakeoutOrderState? order, out Object? bag)
    {
        order = null;
        bag = null;
        if (npc is null || who?.ActiveObject is not { } held || !StoreService.IsTakeoutBag(held)
            || !StoreService.HasTakeoutBagContents(held))
        {
            return false;
        }

        order = GetOrders().FirstOrDefault(candidate => IsActiveFor(candidate, who)
            && candidate.DeliveryMode == TakeoutDeliveryMode.Npc
            && candidate.RequesterNpcName.Equals(npc.Name, StringComparison.OrdinalIgnoreCase));
        bag = held;
        return order is not null;
    }

    /// <summary>
    /// Compares what arrived with what was ordered, works out fee, review and tip, and pays. The
    /// order passes through Settling so a payment interrupted by a save is finished on load, and
    /// never paid twice.
    /// </summary>
    private void Settle(TakeoutOrderState order, Item bag, Farmer who)
    {
        TakeoutBagStateV1 contents = ReadBag(bag);
        order.Status = TakeoutOrderStatus.Settling;
        order.DeliveredTime = Game1.timeOfDay;
        order.DeliveredInRain = Game1.isRaining;
        order.DeliveredItems = contents.Slots.Select(slot => CreateDeliveredLine(order, slot)).ToList();
        order.DeliveredTotal = order.DeliveredItems.Sum(line => line.UnitPrice * line.Quantity);

        Dictionary<string, int> requested = CountByItem(order.RequestedItems);
        Dictionary<string, int> delivered = CountByItem(order.DeliveredItems);
        bool exact = requested.Count == delivered.Count
            && requested.All(pair => delivered.TryGetValue(pair.Key, out int count) && count == pair.Value);
        bool higherValue = order.DeliveredTotal > order.RequestedTotal;
        order.MatchKind = exact ? "exact" : order.DeliveredTotal >= order.RequestedTotal ? "substitute" : "wrong";

        bool preparedFood = order.DeliveredItems.Any(line => services.Store.TryResolveStockItemDef(line.QualifiedItemId, out CosItemDef? item) && item?.IsFood == true)
            || contents.Slots.Any(slot => StorageBagStorageRules.IsCookedSnapshot(slot.Snapshot));
        bool offHours = order.DeliveredTime >= OffHoursStart || order.DeliveredTime < OffHoursEnd;
        ReviewScoringRulesDef reviewRules = services.Data.ReviewScoringRules.GetValueOrDefault("default") ?? new ReviewScoringRulesDef();
        ReviewDimensionEvaluation review = ReviewScoringAlgorithms.EvaluateTakeoutService(
            order.DeliveryElapsedSeconds,
            order.DeliveredInRain,
            offHours,
            preparedFood,
            order.PlayerDidOtherActivity,
            order.BagMutationDuringJourneyCount > 0,
            order.MatchKind,
            higherValue,
            reviewRules);
        order.ReviewScore = review.Score;
        // The fact that moved the score most names the review's body.
        order.ReviewBodyKey = review.Facts
            .OrderByDescending(fact => Math.Abs(fact.Impact))
            .Select(fact => fact.FactId)
            .FirstOrDefault() ?? "";

        // The customer pays for the goods up to what they ordered: a better substitute costs them
        // no more, a cheaper one is paid at its own value.
        int goods = Math.Min(order.DeliveredTotal, order.RequestedTotal);
        order.DeliveryFee = order.DeliveredInRain
            ? (int)MathF.Ceiling(order.BaseDeliveryFee * 1.5f)
            : order.BaseDeliveryFee;
        // Each half point of service above the starting score adds 5% of the goods as a tip.
        float tipRate = Math.Max(0f, order.ReviewScore - reviewRules.InitialDimensionScore) * 0.1f;
        order.Tip = (int)MathF.Round(goods * tipRate);
        order.FinalTotal = Math.Max(0, goods + order.DeliveryFee + order.Tip);
        if (order.ClaimedByPlayerId == 0L)
        {
            order.ClaimedByPlayerId = who.UniqueMultiplayerID;
            order.ClaimedByPlayerName = who.Name;
        }

        CommitSettlement(order);
        Game1.playSound("purchase");
        services.Monitor.Log(
            $"COS takeout delivered: order={order.Id}, npc={order.RequesterNpcName}, match={order.MatchKind}, goods={goods}, fee={order.DeliveryFee}, tip={order.Tip}, total={order.FinalTotal}, review={order.ReviewScore}, seconds={order.DeliveryElapsedSeconds:0.0}",
            LogLevel.Info);
    }

    private void CommitSettlement(TakeoutOrderState order)
    {
        if (!order.SettlementCommitted)
        {
            order.SettlementCommitted = true;
            string storeLocationName = services.Save.Current.OpenStores
                .Select(store => store.LocationName)
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "";
            long ownerPlayerId = order.ClaimedByPlayerId != 0L
                ? order.ClaimedByPlayerId
                : services.Economy.ResolveBranchOwnerPlayerId(storeLocationName);
            services.Economy.AddLedger(
                "ledger.type.sale",
                order.FinalTotal,
                "ledger.detail.checkout",
                order.RequesterDisplayName,
                ownerPlayerId: ownerPlayerId);
            RecordCheckoutSnapshot(order, ownerPlayerId, storeLocationName);
        }

        order.Status = TakeoutOrderStatus.Completed;
    }

    private void RecordCheckoutSnapshot(TakeoutOrderState order, long ownerPlayerId, string storeLocationName)
    {
        ProgressionState progress = services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        progress.CheckoutSnapshots.Add(new CheckoutSnapshotState
        {
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            CheckoutType = "takeout",
            ReferenceId = order.RequesterNpcName,
            CustomerName = order.RequesterDisplayName,
            StoreLocationName = storeLocationName,
            StoreIndex = string.IsNullOrWhiteSpace(storeLocationName) ? 0 : Math.Max(0, services.Store.GetOpenedStoreOrdinal(storeLocationName)),
            MatchKind = order.MatchKind,
            DeliveryMode = order.DeliveryMode.ToString(),
            Total = order.FinalTotal,
            DeliveryFee = order.DeliveryFee,
            Tip = order.Tip,
            RequestedItems = order.RequestedItems.Select(ToSnapshotItem).ToList(),
            Items = order.DeliveredItems.Select(ToSnapshotItem).ToList()
        });
        // As for store checkouts, only the 120 latest snapshots by day are kept, oldest first.
        progress.CheckoutSnapshots = progress.CheckoutSnapshots
            .OrderByDescending(item => item.Day)
            .Take(120)
            .OrderBy(item => item.Day)
            .ToList();
    }

    private static CheckoutSnapshotItemState ToSnapshotItem(TakeoutOrderLineState line)
    {
        return new CheckoutSnapshotItemState
        {
            ItemId = line.QualifiedItemId,
            DisplayName = line.DisplayName,
            Quantity = Math.Max(1, line.Quantity),
            BaseUnitPrice = Math.Max(0, line.BaseUnitPrice > 0 ? line.BaseUnitPrice : line.UnitPrice),
            UnitPrice = Math.Max(0, line.UnitPrice),
            ValueTagIds = line.ValueTagIds.ToList(),
            ValueTagData = new Dictionary<string, string>(line.ValueTagData, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A delivered slot is valued at the ordered line's price when the order asked for that item,
    /// otherwise at the item's market price.
    /// </summary>
    private TakeoutOrderLineState CreateDeliveredLine(TakeoutOrderState order, TakeoutBagSlotState slot)
    {
        StorageBagVariantSnapshot snapshot = slot.Snapshot;
        TakeoutOrderLineState? requested = order.RequestedItems.FirstOrDefault(line =>
            line.QualifiedItemId.Equals(snapshot.QualifiedItemId, StringComparison.OrdinalIgnoreCase));
        int marketPrice = services.Store.TryResolveStockItemDef(snapshot.QualifiedItemId, out CosItemDef? item) && item is not null
            ? item.MarketPrice
            : Math.Max(0, snapshot.ObjectPrice ?? 0);
        int unitPrice = requested?.UnitPrice ?? marketPrice;
        return new TakeoutOrderLineState
        {
            QualifiedItemId = snapshot.QualifiedItemId,
            DisplayName = item is not null ? services.Store.GetItemDisplayName(item) : snapshot.Name,
            Quantity = Math.Max(1, slot.Count),
            UnitPrice = unitPrice,
            BaseUnitPrice = requested?.BaseUnitPrice ?? marketPrice,
            MarketPrice = marketPrice,
            Quality = snapshot.Quality
        };
    }

    private static Dictionary<string, int> CountByItem(IEnumerable<TakeoutOrderLineState> lines)
    {
        Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
        foreach (TakeoutOrderLineState line in lines)
        {
            counts[line.QualifiedItemId] = counts.GetValueOrDefault(line.QualifiedItemId) + Math.Max(1, line.Quantity);
        }

        return counts;
    }

    private void FailOrder(TakeoutOrderState order, string reason)
    {
        order.Status = TakeoutOrderStatus.Failed;
        order.RemainingSeconds = Math.Max(0f, order.RemainingSeconds);
        services.Monitor.Log($"COS takeout order failed: order={order.Id}, npc={order.RequesterNpcName}, reason={reason}", LogLevel.Debug);
    }

    private void Activate(TakeoutOrderState order, Farmer who)
    {
        TakeoutRulesDef rules = GetRules();
        order.Status = TakeoutOrderStatus.Active;
        order.ClaimedByPlayerId = who.UniqueMultiplayerID;
        order.ClaimedByPlayerName = who.Name;
        order.RemainingSeconds = new TakeoutOrderState().RemainingSeconds;
        order.DeliveryElapsedSeconds = 0f;
        order.BagQualifiedItemId = rules.DefaultBagQualifiedItemId;
        order.BagSlotCapacity = rules.BagSlotCapacities.GetValueOrDefault(rules.DefaultBagQualifiedItemId, rules.DefaultBagSlotCapacity);
        if (!who.Items.Any(StoreService.IsTakeoutBag) && ItemRegistry.Create(order.BagQualifiedItemId, 1, allowNull: true) is { } bag)
        {
            Item? leftover = who.addItemToInventory(bag);
            if (leftover is not null && who.currentLocation is not null)
            {
                Game1.createItemDebris(leftover, who.Position, who.FacingDirection, who.currentLocation);
            }
        }
    }

    /// <summary>
    /// Every 30 seconds, while a store with the takeout combination is open, an eligible villager
    /// may offer an order.
    /// </summary>
    private void TryRollOffer()
    {
        if (GetOrders().Any(order => order.Status is TakeoutOrderStatus.Active or TakeoutOrderStatus.Offered)
            || !services.Save.Current.OpenStores.Any(store => !string.IsNullOrWhiteSpace(store.LocationName)
                && services.ShopProfiles.IsCombinationActive(TakeoutCombinationId, store.LocationName)))
        {
            return;
        }

        float chance = BaseOfferChancePercent * services.ShopProfiles.GetTakeoutOfferRateMultiplier();
        if (Game1.random.NextDouble() * 100d >= chance)
        {
            return;
        }

        List<NPC> candidates = services.Customers.GetEligibleTakeoutNpcCandidates()
            .Where(npc => !IsNpcReserved(npc.Name))
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        NPC npc = candidates[Game1.random.Next(candidates.Count)];
        TakeoutOrderState? order = TryCreateOrder(npc, includePlayerInventory: false, out string reason);
        services.Monitor.Log(order is null
            ? $"COS takeout offer skipped: npc={npc.Name}, {reason}"
            : $"COS takeout offer: order={order.Id}, npc={npc.Name}, total={order.RequestedTotal}", LogLevel.Trace);
    }

    /// <summary>
    /// Builds an order from the goods on the open stores' shelves: the takeout level (the takeout
    /// combination's rank, at least 1) times ItemsPerLevel units, of at most the bag's slot count
    /// divided by the variety divisor kinds. The debug command may also draw on the player's own
    /// store goods when the shelves are empty.
    /// </summary>
    private TakeoutOrderState? TryCreateOrder(NPC npc, bool includePlayerInventory, out string reason)
    {
        TakeoutRulesDef rules = GetRules();
        List<string> storeLocations = services.Save.Current.OpenStores.Select(store => store.LocationName)
            .Concat(services.Save.Current.OpenedStoreLocationNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Dictionary<string, (CosItemDef Item, int Quantity, int UnitPrice, ShelfStockBatchState? Batch)> stock = new(StringComparer.OrdinalIgnoreCase);
        foreach (string locationName in storeLocations)
        {
            foreach (ShelfState shelf in services.Store.GetPlacedStockedShelves(locationName))
            {
                foreach ((ShelfStockBatchState batch, CosItemDef item) in services.Store.EnumerateShelfBatches(shelf))
                {
                    if (batch.Quantity <= 0 || string.IsNullOrWhiteSpace(item.QualifiedItemId))
                    {
                        continue;
                    }

                    int unitPrice = batch.Price.CustomPrice > 0 ? batch.Price.CustomPrice : Math.Max(1, item.MarketPrice);
                    stock[item.QualifiedItemId] = stock.TryGetValue(item.QualifiedItemId, out var existing)
                        ? (existing.Item, existing.Quantity + batch.Quantity, existing.UnitPrice, existing.Batch)
                        : (item, batch.Quantity, unitPrice, batch);
                }
            }
        }

        if (stock.Count == 0 && includePlayerInventory && Game1.player is not null)
        {
            foreach (Item carried in Game1.player.Items.Where(carried => carried is not null && !StoreService.IsTakeoutBag(carried)))
            {
                if (services.Store.TryGetItemDefFromItem(carried, out CosItemDef? item) && item is not null)
                {
                    stock[carried.QualifiedItemId] = stock.TryGetValue(carried.QualifiedItemId, out var existing)
                        ? (existing.Item, existing.Quantity + carried.Stack, existing.UnitPrice, null)
                        : (item, carried.Stack, Math.Max(1, item.MarketPrice), null);
                }
            }
        }

        if (stock.Count == 0)
        {
            reason = "no-stocked-items";
            return null;
        }

        int level = Math.Max(1, storeLocations.Select(GetTakeoutLevel).DefaultIfEmpty(0).Max());
        int targetCount = TakeoutOrderAlgorithms.CalculateTargetItemCount(level, rules.ItemsPerLevel);
        int bagSlots = rules.BagSlotCapacities.GetValueOrDefault(rules.DefaultBagQualifiedItemId, rules.DefaultBagSlotCapacity);
        int variety = TakeoutOrderAlgorithms.CalculateVarietyLimit(bagSlots, rules.OrderVarietyCapacityDivisor);
        // Shuffled so each order asks for a different mix of what is in stock.
        var candidates = stock.Values.OrderBy(_ => Game1.random.Next()).ToList();
        int[] quantities = TakeoutOrderAlgorithms.AllocateQuantities(
            candidates.Select(candidate => new TakeoutStockCapacity(candidate.Quantity, true)).ToList(),
            targetCount,
            variety,
            bagSlots);

        TakeoutOrderState order = new()
        {
            RequesterNpcName = npc.Name,
            RequesterDisplayName = npc.displayName,
            Status = TakeoutOrderStatus.Offered,
            CreatedDay = Game1.Date.TotalDays,
            CreatedTime = Game1.timeOfDay,
            BagQualifiedItemId = rules.DefaultBagQualifiedItemId,
            BagSlotCapacity = bagSlots
        };
        for (int i = 0; i < candidates.Count; i++)
        {
            if (quantities[i] <= 0)
            {
                continue;
            }

            var candidate = candidates[i];
            order.RequestedItems.Add(new TakeoutOrderLineState
            {
                QualifiedItemId = candidate.Item.QualifiedItemId,
                DisplayName = services.Store.GetItemDisplayName(candidate.Item),
                Quantity = quantities[i],
                UnitPrice = candidate.UnitPrice,
                BaseUnitPrice = candidate.UnitPrice,
                MarketPrice = candidate.Item.MarketPrice,
                Quality = candidate.Batch?.Quality ?? 0,
                ValueTagIds = candidate.Batch?.ValueTagIds.ToList() ?? [],
                ValueTagData = new Dictionary<string, string>(candidate.Batch?.ValueTagData ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                ShelfLifeDays = candidate.Batch?.ShelfLifeDays ?? candidate.Item.ShelfLifeDays,
                StockedDay = candidate.Batch?.StockedDay ?? -1,
                StoredTemperature = candidate.Batch?.StoredTemperature ?? ""
            });
        }

        if (order.RequestedItems.Count == 0)
        {
            reason = "no-allocatable-items";
            return null;
        }

        order.RequestedTotal = order.RequestedItems.Sum(line => line.UnitPrice * line.Quantity);
        SetTarget(order, npc);
        string originLocation = storeLocations.FirstOrDefault() ?? "";
        order.DeliveryDistanceTiles = EstimateDistance(originLocation, order.TargetLocationName, order.TargetTile);
        order.BaseDeliveryFee = DeliveryFeeBase + order.DeliveryDistanceTiles / DeliveryFeeTilesPerGold;
        GetOrders().Add(order);
        reason = "";
        return order;
    }

    /// <summary>
    /// A villager standing somewhere takes the bag by hand; one whose whereabouts are unknown gets
    /// it dropped off at home.
    /// </summary>
    private static void SetTarget(TakeoutOrderState order, NPC npc)
    {
        if (npc.currentLocation is { } location)
        {
            order.DeliveryMode = TakeoutDeliveryMode.Npc;
            order.TargetLocationName = location.NameOrUniqueName;
            order.TargetTile = npc.TilePoint;
            return;
        }

        order.DeliveryMode = TakeoutDeliveryMode.Dropoff;
        order.TargetLocationName = npc.DefaultMap;
        order.TargetTile = new Point((int)(npc.DefaultPosition.X / Game1.tileSize), (int)(npc.DefaultPosition.Y / Game1.tileSize));
    }

    private void RefreshNpcTarget(TakeoutOrderState order)
    {
        if (order.DeliveryMode != TakeoutDeliveryMode.Npc
            || Game1.getCharacterFromName(order.RequesterNpcName) is not { currentLocation: { } location } npc)
        {
            return;
        }

        order.TargetLocationName = location.NameOrUniqueName;
        order.TargetTile = npc.TilePoint;
    }

    private static int EstimateDistance(string originLocation, string targetLocation, Point targetTile)
    {
        GameLocation? origin = string.IsNullOrWhiteSpace(originLocation) ? null : Game1.getLocationFromName(originLocation);
        if (origin is not null && origin.NameOrUniqueName.Equals(targetLocation, StringComparison.OrdinalIgnoreCase))
        {
            Point door = origin.warps.Count > 0 ? new Point(origin.warps[0].X, origin.warps[0].Y) : Point.Zero;
            return Math.Abs(door.X - targetTile.X) + Math.Abs(door.Y - targetTile.Y);
        }

        return LocationChangeDistanceTiles + Math.Abs(targetTile.X) / 2 + Math.Abs(targetTile.Y) / 2;
    }

    private int GetTakeoutLevel(string locationName)
    {
        return services.ShopProfiles.GetDailySnapshot(locationName).Combinations
            .Where(state => state.CombinationId.Equals(TakeoutCombinationId, StringComparison.OrdinalIgnoreCase))
            .Select(state => state.Rank)
            .DefaultIfEmpty(0)
            .Max();
    }

    private static Object? FindPackedBag(Farmer player)
    {
        return player.Items.OfType<Object>().FirstOrDefault(item => StoreService.IsTakeoutBag(item) && StoreService.HasTakeoutBagContents(item));
    }

    private static bool IsActiveFor(TakeoutOrderState order, Farmer player)
    {
        return order.Status == TakeoutOrderStatus.Active
            && (order.ClaimedByPlayerId == 0L || order.ClaimedByPlayerId == player.UniqueMultiplayerID);
    }

    private void TrimFinishedOrders(List<TakeoutOrderState> orders)
    {
        List<TakeoutOrderState> finished = orders
            .Where(order => order.Status is TakeoutOrderStatus.Completed or TakeoutOrderStatus.Failed)
            .OrderByDescending(order => order.CreatedDay)
            .ThenByDescending(order => order.CreatedTime)
            .ToList();
        foreach (TakeoutOrderState order in finished.Skip(KeptFinishedOrders))
        {
            orders.Remove(order);
        }
    }

    private TakeoutRulesDef GetRules()
    {
        return services.Data.TakeoutRules.GetValueOrDefault("default")
            ?? services.Data.TakeoutRules.Values.FirstOrDefault()
            ?? new TakeoutRulesDef();
    }

    private List<TakeoutOrderState> GetOrders()
    {
        return services.Save.Current.TakeoutOrders ??= new List<TakeoutOrderState>();
    }
}
