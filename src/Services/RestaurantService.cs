/*
 * Runs restaurant-style service for a shop location: it decides whether a location can take
 * orders, picks each customer's dishes from stocked menu shelves, and tracks plates and served
 * dishes on pickup counters. Each pickup counter keeps its three-slot state as JSON in the placed
 * object's modData, read through ReadPickupCounterState and written back after every change. A
 * customer gets a dish count and queue sequence in InitializeOrder, and TryRevealOrder chooses the
 * dishes once the player stands near the customer's queue tile. The player puts a plate and then a
 * dish on a slot through TryHandlePickupCounterAction or TryServeDishAt. TryConsumeReadyDish
 * matches the slot's dish to an unserved requested dish, clears the slot, adds a cart item and
 * drops a dirty plate. Cooking facts stored on items by CaptureCookingFacts travel with the served
 * dish into the cart item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class RestaurantService
{
    /// <summary>
    /// Shelf definition ids (the first three) and placed item qualified ids (the next three) are
    /// separate identifiers for the same furniture, and every comparison against them ignores case.
    /// </summary>
    public const string MenuShelfId = "food-shelf";
    public const string PickupCounterShelfId = "food-shelf-variant1";
    public const string OrderCounterShelfId = "queue-counter-2";
    public const string MenuShelfQualifiedItemId = "(BC)bratelio.COS.FoodShelf";
    public const string PickupCounterQualifiedItemId = "(BC)bratelio.COS.FoodShelfVariant1";
    public const string OrderCounterQualifiedItemId = "(BC)bratelio.COS.QueueCounter2";
    /// <summary>
    /// These modData keys hold JSON: the first on cooked items (preparation facts), the second on
    /// placed pickup counter objects (slot state).
    /// </summary>
    public const string PreparationFactsModDataKey = "bratelio.COS.Restaurant.PreparationFactsV1";
    public const string PickupCounterStateModDataKey = "bratelio.COS.Restaurant.PickupCounterV1";
    /// <summary>
    /// ReadPickupCounterState pads or trims the slot list to this count. The draw code and the
    /// plate mask still index slots 0 to 2 directly, and dishLogicalX has exactly three entries, so
    /// those must change together with this value.
    /// </summary>
    public const int PickupSlotCount = 3;
    /// <summary>
    /// Starting patience for each order, and the reference for waiting time. For example, 1800
    /// ticks remaining gives WaitingTicks = 2400 - 1800 = 600 in TryConsumeReadyDish.
    /// </summary>
    public const int PatienceTicks = 2400;
    private const string PickupTextureAsset = "assets/furniture/pickup_counter_plates.png";
    /// <summary>
    /// These options are shared by every serialize and deserialize call here, so both directions
    /// use the same settings. The output is compact JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    private readonly ServiceHub services;
    /// <summary>
    /// Loaded lazily on the first counter draw and kept afterwards. InvalidateContentCaches nulls
    /// it so the next draw reloads the asset.
    /// </summary>
    private Texture2D? pickupTexture;

    public RestaurantService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// A null shelf yields false; otherwise the shelf definition id is compared case-insensitively.
    /// </summary>
    public static bool IsMenuShelf(
        Models.ShelfState shelf)
    {
        return shelf is not null && IsMenuShelf(shelf.ShelfDefId);
    }

    public static bool IsMenuShelf(
        string shelfDefId)
    {
        return shelfDefId.Equals(
            MenuShelfId,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPickupCounter(
        Models.ShelfState shelf)
    {
        return shelf is not null && IsPickupCounter(shelf.ShelfDefId);
    }

    public static bool IsPickupCounter(
        string shelfDefId)
    {
        return shelfDefId.Equals(
            PickupCounterShelfId,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the menu shelf and the pickup counter count as special here; the order counter is not
    /// included in this check.
    /// </summary>
    public static bool IsRestaurantSpecialShelf(
        Models.ShelfState shelf)
    {
        return shelf is not null
            && IsRestaurantSpecialShelf(shelf.ShelfDefId);
    }

    public static bool IsRestaurantSpecialShelf(
        string shelfDefId)
    {
        return IsMenuShelf(shelfDefId)
            || IsPickupCounter(shelfDefId);
    }

    /// <summary>
    /// A customer qualifies either through an active restaurant order or through any order line
    /// whose ProductForm is "RestaurantOrder". The null-conditional chain turns a null customer,
    /// order or line list into false.
    /// </summary>
    public bool IsRestaurantCustomer(
        Models.MirrorCustomerState customer)
    {
        return customer?.RestaurantOrder?.IsActive == true
            || customer?.Order?.Lines?.Any(
                line => line.ProductForm.Equals(
                    "RestaurantOrder",
                    StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Both counter lists come from GetPlacedSpecialShelves, so they hold only shelves bound to a
    /// placed object. They are sorted by row, then column, then instance id, which makes "first
    /// counter" lookups deterministic.
    /// </summary>
    public IReadOnlyList<Models.ShelfState> GetOrderCounters(
        string locationName)
    {
        return GetPlacedSpecialShelves(
            locationName,
            OrderCounterShelfId);
    }

    public IReadOnlyList<Models.ShelfState> GetPickupCounters(
        string locationName)
    {
        return GetPlacedSpecialShelves(
            locationName,
            PickupCounterShelfId);
    }

    /// <summary>
    /// All three conditions must hold: a positive food_shop level, at least one placed order
    /// counter and one placed pickup counter, and at least one menu entry. The cheaper checks run
    /// first, so the menu scan only happens when the furniture is present.
    /// </summary>
    public bool CanOfferOrders(
        string locationName)
    {
        if (services.ShopProfiles.GetShopTypeLevel(
            locationName,
            "food_shop") <= 0)
        {
            return false;
        }

        if (GetOrderCounters(locationName).Count <= 0
            || GetPickupCounters(locationName).Count <= 0)
        {
            return false;
        }

        return GetMenuEntries(locationName).Count > 0;
    }

    /// <summary>
    /// The menu count passed here counts distinct dishes, because GetMenuEntries drops entries with
    /// a duplicate dish identity.
    /// </summary>
    public int GetOrderDishCount(
        string locationName)
    {
        int qualifiedMenuItemCount = GetMenuEntries(locationName).Count;
        int foodShopLevel = services.ShopProfiles.GetShopTypeLevel(
            locationName,
            "food_shop");
        return RestaurantAlgorithms.CalculateOrderDishCount(
            qualifiedMenuItemCount,
            foodShopLevel);
    }

    public void InitializeOrder(
        Models.MirrorCustomerState customer)
    {
        int dishCount = GetOrderDishCount(customer.LocationName);
        // QueueSequence places the world tick in the bits above 20 and the low 20 bits of a stable
        // per-customer seed below them. Sequences therefore order by tick first, and the seed
        // breaks ties within a tick. For example, tick 3 with masked seed 5 gives 3 * 1048576 + 5
        // = 3145733. The 0xFFFFF mask keeps the seed part from reaching the tick bits. IsActive is
        // false when the dish count is zero.
        customer.RestaurantOrder = new Models.RestaurantOrderState
        {
            IsActive = dishCount > 0,
            QueueSequence = ((long)services.WorldSimulationClock.Tick << 20)
                + ((uint)ShopSimulationAlgorithms.StableSeed(
                    Game1.uniqueIDForThisGame,
                    Game1.Date.TotalDays,
                    customer.Id,
                    "restaurant-order") & 0xFFFFF),
            PatienceRemainingTicks = PatienceTicks
        };
        // Only the first line marked RestaurantOrder gets the target quantity. When no such line
        // exists, just the purchase limits below are set.
        Models.CustomerOrderLineState? line =
            customer.Order.Lines.FirstOrDefault(
                candidate => candidate.ProductForm.Equals(
                    "RestaurantOrder",
                    StringComparison.OrdinalIgnoreCase));
        if (line is not null)
        {
            line.TargetQuantity = dishCount;
        }

        // Both the per-visit limit and the maximum purchase count equal the dish count, so the
        // customer buys at most one item per ordered dish.
        customer.VisitPurchaseLimit = dishCount;
        customer.MaxPurchaseCount = dishCount;
    }

    /// <summary>
    /// Every gate must pass before dishes are chosen: the customer is found by id (ignoring case)
    /// and is a restaurant customer, the menu is not yet revealed, the phase is WaitingToOrder, and
    /// the customer is first in queue (index 0). The player must also be in the customer's location
    /// within Manhattan distance 2 of the queue tile.
    /// </summary>
    public bool TryRevealOrder(
        string customerId,
        Farmer who)
    {
        Models.MirrorCustomerState? customer =
            services.Save.Current.MirrorCustomers.FirstOrDefault(candidate =>
                candidate.Id.Equals(
                    customerId,
                    StringComparison.OrdinalIgnoreCase));
        if (customer is null
            || !IsRestaurantCustomer(customer)
            || customer.RestaurantOrder!.MenuRevealed
            || customer.Phase != Models.MirrorCustomerPhase.WaitingToOrder
            || customer.RestaurantOrder.OrderQueueIndex != 0
            || who.currentLocation is null
            || !who.currentLocation.NameOrUniqueName.Equals(
                customer.LocationName,
                StringComparison.OrdinalIgnoreCase)
            || Distance(who.TilePoint, customer.RestaurantOrder.OrderQueueTile) > 2)
        {
            return false;
        }

        // The counter the customer queued at must still be a placed order counter; if it was
        // picked up, the reveal fails.
        if (!GetOrderCounters(customer.LocationName).Any(counter =>
            counter.InstanceId.Equals(
                customer.RestaurantOrder.OrderCounterInstanceId,
                StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        IReadOnlyList<MenuEntry> menu = GetMenuEntries(customer.LocationName);
        int dishCount = GetOrderDishCount(customer.LocationName);
        // There must be at least dishCount distinct menu entries. Each entry is taken at most
        // once, so no dish repeats within an order.
        if (dishCount <= 0 || menu.Count < dishCount)
        {
            return false;
        }

        // When the NPC is found, entries it rates with gift taste 0 form a preferred group placed
        // ahead of every other entry. When no NPC is found, every entry is ordinary.
        NPC? npc = Game1.getCharacterFromName(
            customer.RealNpcName,
            true);
        List<MenuEntry> preferred = [];
        List<MenuEntry> ordinary = [];
        foreach (MenuEntry entry in menu)
        {
            if (npc is not null && npc.getGiftTasteForThisItem(entry.DisplayItem) == 0)
            {
                preferred.Add(entry);
            }
            else
            {
                ordinary.Add(entry);
            }
        }

        // The seed combines the game id, the day number and the customer id plus location, so the
        // same customer gets the same picks on the same day. Both groups are shuffled with one
        // Random in a fixed order and then concatenated. For example, with 1 preferred entry, 4
        // ordinary entries and dishCount 2, the result is the preferred dish plus the first
        // shuffled ordinary one.
        int seed = ShopSimulationAlgorithms.StableSeed(
            Game1.uniqueIDForThisGame,
            Game1.Date.TotalDays,
            customer.Id + ":" + customer.LocationName,
            "restaurant-menu");
        Random random = new(seed);
        Shuffle(preferred, random);
        Shuffle(ordinary, random);
        List<MenuEntry> selected = [.. preferred.Concat(ordinary).Take(dishCount)];
        if (selected.Count != dishCount)
        {
            return false;
        }

        // UnitPrice uses the batch's custom price when positive, otherwise the item's sale price,
        // with a floor of 1. MarketPrice comes from the store, also with a floor of 1. The
        // one-unit batch clone is kept so TryConsumeReadyDish can still build a display item when
        // the served snapshot fails to recreate.
        customer.RestaurantOrder.Dishes = [.. selected.Select(entry =>
            new Models.RestaurantOrderDishState
            {
                ItemId = entry.Batch.ItemId,
                QualifiedItemId = entry.DisplayItem.QualifiedItemId,
                DisplayName = entry.DisplayItem.DisplayName,
                ItemIdentity = GetDishIdentity(entry.DisplayItem),
                MenuShelfInstanceId = entry.Shelf.InstanceId,
                MenuBatchId = entry.Batch.BatchId,
                UnitPrice = Math.Max(
                    1,
                    entry.Batch.Price.CustomPrice > 0
                        ? entry.Batch.Price.CustomPrice
                        : entry.DisplayItem.salePrice()),
                MarketPrice = Math.Max(
                    1,
                    services.Store.GetCurrentShelfMarketPrice(entry.Batch)),
                MenuBatchSnapshot = CartInventoryRecoveryAlgorithms.CloneBatch(
                    entry.Batch,
                    quantity: 1)
            })];
        customer.RestaurantOrder.MenuRevealed = true;
        // The first order line takes the chosen item ids as accepted items, with the target set to
        // the dish count and progress reset to zero.
        customer.Order.Lines[0].AcceptedItemIds =
            customer.RestaurantOrder.Dishes
                .Select(dish => dish.ItemId)
                .ToArray();
        customer.Order.Lines[0].TargetQuantity =
            customer.RestaurantOrder.Dishes.Count;
        customer.Order.Lines[0].CompletedQuantity = 0;
        // The customer moves on to the pickup stage, and route reservations are invalidated only
        // after the order data is complete.
        services.Customers.BeginRestaurantPickupAfterOrder(customer);
        services.RuntimeRoutes.InvalidateReservations();
        return true;
    }

    /// <summary>
    /// This uses the same Manhattan distance of 2 as TryRevealOrder. A queue tile of Point.Zero
    /// counts as unset and always yields false.
    /// </summary>
    public bool IsPlayerNearOrderCounter(
        Models.MirrorCustomerState customer)
    {
        Farmer who = Game1.player;
        return who?.currentLocation is not null
            && who.currentLocation.NameOrUniqueName.Equals(
                customer.LocationName,
                StringComparison.OrdinalIgnoreCase)
            && customer.RestaurantOrder.OrderQueueTile != Point.Zero
            && Distance(who.TilePoint, customer.RestaurantOrder.OrderQueueTile) <= 2;
    }

    /// <summary>
    /// A pickup action is possible only on a counter's interaction area with no tool selected.
    /// </summary>
    public bool CanHandlePickupAction(
        GameLocation location,
        Point interactionTile,
        Farmer who)
    {
        return TryGetPickupCounterInteractionTarget(
                location,
                interactionTile,
                out _,
                out _)
            && who.CurrentTool is null;
    }

    public bool TryGetPickupCounterInteractionTarget(
        GameLocation location,
        Point interactionTile,
        out Models.ShelfState? counter,
        out StardewValley.Object? obj)
    {
        return TryFindPickupCounter(
            location,
            interactionTile,
            out counter,
            out obj);
    }

    /// <summary>
    /// Branches run in a fixed order. Holding a plate places it on an empty-plate slot. Holding any
    /// other item tries to serve it. With empty hands, a dish on the slot is taken back first, and
    /// only then the plate. It returns false only when no counter covers the tile or a tool is
    /// held; every other outcome returns true with messageKey naming the result.
    /// </summary>
    public bool TryHandlePickupCounterAction(
        GameLocation location,
        Point interactionTile,
        Farmer who,
        out string messageKey)
    {
        messageKey = string.Empty;
        if (!TryFindPickupCounter(
                location,
                interactionTile,
                out Models.ShelfState? counter,
                out StardewValley.Object? obj)
            || counter is null
            || obj is null)
        {
            return false;
        }

        if (who.CurrentTool is not null)
        {
            return false;
        }

        // The slot comes from the tile column alone, so every row of the counter's area maps to
        // the same three slots.
        int slotIndex = ResolvePickupSlotIndex(counter, interactionTile);
        Models.RestaurantPickupCounterState state = ReadPickupCounterState(obj);
        Models.RestaurantPickupSlotState slot = state.Slots[slotIndex];
        if (who.ActiveItem?.QualifiedItemId.Equals(
            "(O)bratelio.COS.Plate",
            StringComparison.OrdinalIgnoreCase) == true)
        {
            if (slot.HasPlate)
            {
                messageKey = "restaurant.pickup.plate_occupied";
                return true;
            }

            // The plate leaves the player's stack only after the occupancy check passes, so a
            // refused placement costs nothing.
            who.reduceActiveItemByOne();
            slot.HasPlate = true;
            WritePickupCounterState(obj, state);
            location.playSound("dwop");
            messageKey = "restaurant.pickup.plate_added";
            return true;
        }

        if (who.ActiveItem is not null)
        {
            if (!IsServableDish(who.ActiveItem))
            {
                messageKey = "restaurant.pickup.invalid_item";
                return true;
            }

            // A single copy is offered to the counter. TryServeDishAt also returns true for
            // need_plate and dish_occupied, so the held stack is reduced only when the key is
            // kG"kitchen.serve.success".
            Item output = who.ActiveItem.getOne();
            output.Stack = 1;
            if (!TryServeDishAt(
                    location,
                    interactionTile,
                    output,
                    out messageKey))
            {
                messageKey = "restaurant.pickup.invalid_item";
                return true;
            }

            if (messageKey.Equals(
                "kitchen.serve.success",
                StringComparison.OrdinalIgnoreCase))
            {
                who.reduceActiveItemByOne();
            }

            return true;
        }

        if (slot.Dish is not null)
        {
            // The dish is rebuilt from its exact snapshot. The slot is cleared only after the
            // inventory accepted it, so a full inventory leaves the dish on the counter.
            Item? dish = services.Store.CreateExactItemSnapshotItem(slot.Dish.Snapshot);
            if (dish is null)
            {
                messageKey = "restaurant.pickup.invalid_dish";
                return true;
            }

            dish.Stack = 1;
            if (who.addItemToInventory(dish) is not null)
            {
                messageKey = "kitchen.inventory_full";
                return true;
            }

            slot.Dish = null;
            WritePickupCounterState(obj, state);
            location.playSound("dwop");
            messageKey = "restaurant.pickup.dish_removed";
            return true;
        }

        // This branch is reached only when the slot holds no dish, so a plate is never taken out
        // from under a served dish.
        if (!slot.HasPlate)
        {
            messageKey = "restaurant.pickup.slot_empty";
            return true;
        }

        Item returnedPlate = ItemRegistry.Create(
            "(O)bratelio.COS.Plate");
        if (who.addItemToInventory(returnedPlate) is not null)
        {
            messageKey = "kitchen.inventory_full";
            return true;
        }

        slot.HasPlate = false;
        WritePickupCounterState(obj, state);
        location.playSound("dwop");
        messageKey = "restaurant.pickup.plate_removed";
        return true;
    }

    public bool CanServeDishAt(
        GameLocation location,
        Point interactionTile)
    {
        return TryFindPickupCounter(
            location,
            interactionTile,
            out _,
            out _);
    }

    /// <summary>
    /// Requires a plate on the resolved slot and no dish already on it. The stored dish keeps its
    /// identity, an exact snapshot and the preparation facts read from the item's modData. The
    /// caller decides whether to remove the item from inventory. The passed item's Stack is set to
    /// 1.
    /// </summary>
    public bool TryServeDishAt(
        GameLocation location,
        Point interactionTile,
        Item output,
        out string messageKey)
    {
        messageKey = string.Empty;
        if (!TryFindPickupCounter(
                location,
                interactionTile,
                out Models.ShelfState? counter,
                out StardewValley.Object? obj)
            || counter is null
            || obj is null)
        {
            return false;
        }

        int slotIndex = ResolvePickupSlotIndex(counter, interactionTile);
        Models.RestaurantPickupCounterState state = ReadPickupCounterState(obj);
        Models.RestaurantPickupSlotState slot = state.Slots[slotIndex];
        if (!slot.HasPlate)
        {
            messageKey = "restaurant.pickup.need_plate";
            return true;
        }

        if (slot.Dish is not null)
        {
            messageKey = "restaurant.pickup.dish_occupied";
            return true;
        }

        output.Stack = 1;
        slot.Dish = new Models.RestaurantServedDishState
        {
            QualifiedItemId = output.QualifiedItemId,
            DisplayName = output.DisplayName,
            ItemIdentity = GetDishIdentity(output),
            Snapshot = services.Store.CaptureExactItemSnapshot(output),
            PreparationFacts = ReadPreparationFacts(output)
        };
        WritePickupCounterState(obj, state);
        location.playSound("dwop");
        messageKey = "kitchen.serve.success";
        return true;
    }

    /// <summary>
    /// The facts are cloned before being changed, so the slot's stored copy is not altered. The
    /// plate leaves with the dish: both slot fields are cleared and persisted before the cart item
    /// is built.
    /// </summary>
    public bool TryConsumeReadyDish(
        Models.MirrorCustomerState customer,
        out Models.RestaurantOrderDishState? completedDish)
    {
        completedDish = null;
        if (!TryResolveReadyDish(
                customer,
                out Models.ShelfState? counter,
                out StardewValley.Object? obj,
                out Models.RestaurantPickupCounterState? state,
                out Models.RestaurantPickupSlotState? slot,
                out Models.RestaurantOrderDishState? requested)
            || counter is null
            || obj is null
            || state is null
            || slot is null
            || requested is null)
        {
            return false;
        }

        Models.RestaurantServedDishState dish = slot.Dish!;
        Models.RestaurantPreparationFacts facts =
            dish.PreparationFacts.Clone();
        facts.UsedCleanPlate = true;
        facts.CorrectDish = true;
        facts.WaitingTicks = Math.Max(
            0,
            PatienceTicks - customer.RestaurantOrder.PatienceRemainingTicks);
        requested.PreparationFacts = facts;
        requested.Served = true;
        slot.HasPlate = false;
        slot.Dish = null;
        WritePickupCounterState(obj, state);
        // The display item comes from the exact served snapshot, or failing that from the menu
        // batch snapshot. When both are null, tags stay empty and quality comes from the menu
        // snapshot.
        Item? displayItem =
            services.Store.CreateExactItemSnapshotItem(dish.Snapshot)
            ?? services.Store.CreateTakeoutOrderDisplayItem(
                requested.MenuBatchSnapshot);
        IReadOnlyList<string> valueTagIds = displayItem is null
            ? Array.Empty<string>()
            : services.Store.GetItemValueTagIds(displayItem);
        IReadOnlyDictionary<string, string> valueTagData = displayItem is null
            ? new Dictionary<string, string>()
            : services.Store.GetItemValueTagData(displayItem);
        // BaseUnitPrice holds the market price and UnitPrice the menu price fixed when the order
        // was revealed, so later price changes do not affect this sale.
        Models.CustomerCartItem cartItem = new()
        {
            OwnerPlayerId =
                services.ProgressScopes.GetBranchOwnerPlayerId(
                    customer.LocationName),
            SourceStoreLocationName = customer.LocationName,
            ItemId = requested.ItemId,
            Quantity = 1,
            BaseUnitPrice = requested.MarketPrice,
            UnitPrice = requested.UnitPrice,
            IsTargetItem = true,
            Quality = displayItem?.Quality
                ?? requested.MenuBatchSnapshot.Quality,
            PreserveType = requested.MenuBatchSnapshot.PreserveType,
            PreservedItemId =
                requested.MenuBatchSnapshot.PreservedItemId,
            ValueTagIds = [.. valueTagIds],
            ValueTagData = new Dictionary<string, string>(
                valueTagData,
                StringComparer.OrdinalIgnoreCase),
            IsRestaurantOrderItem = true,
            RestaurantPreparationFacts = facts.Clone()
        };
        services.Customers.AddCustomerCartItem(
            customer,
            counter,
            cartItem,
            demandSatisfied: true);
        // One purchase is recorded per consumed dish, and a dirty plate drops below the slot the
        // customer was assigned.
        services.ShopProfiles.RecordPurchase(customer.Order, 1);
        DropDirtyPlate(counter, obj, customer.RestaurantOrder.PickupSlotIndex);
        completedDish = requested;
        return true;
    }

    /// <summary>
    /// Read-only check: it resolves the same dish TryConsumeReadyDish would take, without changing
    /// any state.
    /// </summary>
    public bool TryGetReadyDish(
        Models.MirrorCustomerState customer,
        out Models.RestaurantOrderDishState? readyDish)
    {
        return TryResolveReadyDish(
            customer,
            out _,
            out _,
            out _,
            out _,
            out readyDish);
    }

    /// <summary>
    /// All outputs stay null unless every step passes. The slot index must be 0 to 2. The counter
    /// is looked up by instance id among placed pickup counters and must have a placed object. The
    /// slot must hold both a plate and a dish, and that dish must match an unserved requested dish.
    /// </summary>
    private bool TryResolveReadyDish(
        Models.MirrorCustomerState customer,
        out Models.ShelfState? counter,
        out StardewValley.Object? obj,
        out Models.RestaurantPickupCounterState? counterState,
        out Models.RestaurantPickupSlotState? slot,
        out Models.RestaurantOrderDishState? requested)
    {
        counter = null;
        obj = null;
        counterState = null;
        slot = null;
        requested = null;
        Models.RestaurantOrderState order = customer.RestaurantOrder;
        if (order.PickupSlotIndex is < 0 or >= PickupSlotCount)
        {
            return false;
        }

        Models.ShelfState? foundCounter =
            GetPickupCounters(customer.LocationName).FirstOrDefault(
                candidate => candidate.InstanceId.Equals(
                    order.PickupCounterInstanceId,
                    StringComparison.OrdinalIgnoreCase));
        if (foundCounter is null
            || !services.Store.TryGetPlacedShelfObject(
                foundCounter,
                out StardewValley.Object? foundObject)
            || foundObject is null)
        {
            return false;
        }

        Models.RestaurantPickupCounterState foundState =
            ReadPickupCounterState(foundObject);
        Models.RestaurantPickupSlotState foundSlot =
            foundState.Slots[order.PickupSlotIndex];
        if (!foundSlot.HasPlate
            || foundSlot.Dish is null)
        {
            return false;
        }

        // When two requested dishes are identical, the first unserved one is matched, so
        // duplicates are satisfied one at a time.
        Models.RestaurantOrderDishState? foundRequested =
            order.Dishes.FirstOrDefault(dish =>
                !dish.Served && DishMatches(dish, foundSlot.Dish));
        if (foundRequested is null)
        {
            return false;
        }

        counter = foundCounter;
        obj = foundObject;
        counterState = foundState;
        slot = foundSlot;
        requested = foundRequested;
        return true;
    }

    /// <summary>
    /// The counts are list entries, not stack sizes: an ingredient counts as washed or chopped when
    /// its value tags include that tag, ignoring case. The JSON is stored on the output item so
    /// TryServeDishAt can read it back when the dish is plated.
    /// </summary>
    public void CaptureCookingFacts(
        Item output,
        IReadOnlyList<Item> ingredients,
        bool perfect)
    {
        Models.RestaurantPreparationFacts facts = new()
        {
            IngredientCount = ingredients.Count,
            WashedIngredientCount = ingredients.Count(item =>
                services.Store.GetItemValueTagIds(item).Contains(
                    "washed",
                    StringComparer.OrdinalIgnoreCase)),
            ChoppedIngredientCount = ingredients.Count(item =>
                services.Store.GetItemValueTagIds(item).Contains(
                    "chopped",
                    StringComparer.OrdinalIgnoreCase)),
            CookingOutcome = perfect ? "Perfect" : "Completed"
        };
        output.modData[PreparationFactsModDataKey] =
            JsonSerializer.Serialize(facts, JsonOptions);
    }

    /// <summary>
    /// A missing key, malformed JSON or a null result all yield fresh default facts; a
    /// JsonException is swallowed, not thrown.
    /// </summary>
    public Models.RestaurantPreparationFacts ReadPreparationFacts(
        Item item)
    {
        if (item.modData.TryGetValue(
                PreparationFactsModDataKey,
                out string? json))
        {
            try
            {
                return JsonSerializer.Deserialize<
                    Models.RestaurantPreparationFacts>(
                    json,
                    JsonOptions) ?? new();
            }
            catch (JsonException)
            {
            }
        }

        return new();
    }

    /// <summary>
    /// The state is normalized on every read: the version is set to 1, and a null slot list is
    /// replaced, padded to three slots or trimmed to three. Every slot also gets
    /// PreparationFactsFallback called on it. Callers can therefore index Slots[0] to Slots[2]
    /// without a range check, even after invalid JSON.
    /// </summary>
    public Models.RestaurantPickupCounterState ReadPickupCounterState(
        StardewValley.Object obj)
    {
        Models.RestaurantPickupCounterState state = new();
        if (obj.modData.TryGetValue(
                PickupCounterStateModDataKey,
                out string? json))
        {
            try
            {
                state = JsonSerializer.Deserialize<
                    Models.RestaurantPickupCounterState>(
                    json,
                    JsonOptions) ?? new();
            }
            catch (JsonException)
            {
            }
        }

        state.Version = 1;
        state.Slots ??= [];
        while (state.Slots.Count < PickupSlotCount)
        {
            state.Slots.Add(new Models.RestaurantPickupSlotState());
        }

        if (state.Slots.Count > PickupSlotCount)
        {
            state.Slots = [.. state.Slots.Take(PickupSlotCount)];
        }

        foreach (Models.RestaurantPickupSlotState slot in state.Slots)
        {
            slot.PreparationFactsFallback();
        }

        return state;
    }

    /// <summary>
    /// The version is stamped before serializing, and the key is overwritten as a whole; no merge
    /// with earlier data takes place.
    /// </summary>
    public void WritePickupCounterState(
        StardewValley.Object obj,
        Models.RestaurantPickupCounterState state)
    {
        state.Version = 1;
        obj.modData[PickupCounterStateModDataKey] =
            JsonSerializer.Serialize(state, JsonOptions);
    }

    /// <summary>
    /// The object is recognized by its qualified id or by its shelf definition id. Any other object
    /// returns false without drawing anything.
    /// </summary>
    public bool TryDrawPickupCounter(
        StardewValley.Object obj,
        SpriteBatch b,
        int x,
        int y,
        float alpha)
    {
        if (!obj.QualifiedItemId.Equals(
                PickupCounterQualifiedItemId,
                StringComparison.OrdinalIgnoreCase)
            && (!services.Store.TryGetShelfDef(obj, out Models.ShelfDef? def)
                || def is null
                || !IsPickupCounter(def.Id)))
        {
            return false;
        }

        pickupTexture ??= services.Helper.ModContent.Load<Texture2D>(
            PickupTextureAsset);
        Models.RestaurantPickupCounterState state = ReadPickupCounterState(obj);
        // Each slot holding a plate sets one bit: slot 0 adds 1, slot 1 adds 2, slot 2 adds 4.
        // Plates in slots 0 and 2 give mask 5. The frame chosen from the mask selects a 64x48 cell
        // in a horizontal strip.
        int mask = (state.Slots[0].HasPlate ? 1 : 0)
            | (state.Slots[1].HasPlate ? 2 : 0)
            | (state.Slots[2].HasPlate ? 4 : 0);
        int frame = RestaurantAlgorithms.GetPickupPlateFrame(mask);
        Rectangle source = new(frame * 64, 0, 64, 48);
        // The target is the source cell scaled four times, 256 by 192 pixels. It is centered
        // horizontally on the object's tile center, and its bottom edge sits at the bottom of the
        // object's tile, since local.Y + 128 maps to pixel row (y + 1) * 64.
        Vector2 local = Game1.GlobalToLocal(
            Game1.viewport,
            new Vector2(x * 64, y * 64 - 64));
        int centerX = (int)MathF.Round(local.X + 32f);
        int baseY = (int)MathF.Round(local.Y + 128f);
        Rectangle target = new(
            centerX - 128,
            baseY - 192,
            256,
            192);
        // Depth follows the bottom pixel row less 24, divided by 10000, plus a small x term that
        // orders counters on the same row. Dishes are drawn at depth + 0.001, capped at 1, so they
        // sit above the counter sprite.
        float depth = Math.Max(0f, (((y + 1) * 64) - 24) / 10000f)
            + x * 0.00001f;
        b.Draw(
            pickupTexture,
            target,
            source,
            Color.White * Math.Clamp(alpha, 0f, 1f),
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            depth);
        // Offsets are in source pixels and are multiplied by the 4x scale. For example, slot 1
        // draws at target.X + 96, with every dish 68 pixels below the target's top.
        int[] dishLogicalX = [4, 24, 44];
        for (int slotIndex = 0; slotIndex < PickupSlotCount; slotIndex++)
        {
            Models.RestaurantServedDishState? servedDish =
                state.Slots[slotIndex].Dish;
            Item? displayDish = servedDish is null
                ? null
                : services.Store.CreateExactItemSnapshotItem(
                    servedDish.Snapshot);
            if (displayDish is null)
            {
                continue;
            }

            displayDish.Stack = 1;
            Vector2 dishDrawPosition = new(
                target.X + dishLogicalX[slotIndex] * 4,
                target.Y + 68);
            // When an item's own draw throws, the error is logged at trace level and the cooked
            // original object is drawn in its place, if one can be resolved. Otherwise that slot
            // shows no dish.
            try
            {
                displayDish.drawInMenu(
                    b,
                    dishDrawPosition,
                    1f,
                    Math.Clamp(alpha, 0f, 1f),
                    Math.Min(1f, depth + 0.001f),
                    StackDrawType.Hide,
                    Color.White,
                    drawShadow: false);
            }
            catch (Exception exception)
            {
                services.Monitor.Log(
                    "COS pickup-counter dish render fallback: item="
                    + displayDish.QualifiedItemId
                    + ", reason="
                    + exception.Message,
                    LogLevel.Trace);
                if (displayDish is StardewValley.Object objectDish
                    && services.Store.TryGetCookedOriginalObject(
                        objectDish,
                        out StardewValley.Object? originalDish)
                    && originalDish is not null)
                {
                    originalDish.Stack = 1;
                    originalDish.drawInMenu(
                        b,
                        dishDrawPosition,
                        1f,
                        Math.Clamp(alpha, 0f, 1f),
                        Math.Min(1f, depth + 0.001f),
                        StackDrawType.Hide,
                        Color.White,
                        drawShadow: false);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only pickup counters carrying stored state are handled. Each dish and plate goes to the
    /// local player's inventory or drops at the counter's tile. The key is removed afterwards, so a
    /// repeated call finds no state and returns early.
    /// </summary>
    public void HandleObjectRemoved(StardewValley.Object obj)
    {
        if (!obj.QualifiedItemId.Equals(
                PickupCounterQualifiedItemId,
                StringComparison.OrdinalIgnoreCase)
            || !obj.modData.ContainsKey(PickupCounterStateModDataKey))
        {
            return;
        }

        GameLocation? location = obj.Location ?? Game1.currentLocation;
        Farmer who = Game1.player;
        Models.RestaurantPickupCounterState state = ReadPickupCounterState(obj);
        foreach (Models.RestaurantPickupSlotState slot in state.Slots)
        {
            if (slot.Dish is not null)
            {
                Item? dish = services.Store.CreateExactItemSnapshotItem(
                    slot.Dish.Snapshot);
                if (dish is not null)
                {
                    ReturnOrDrop(dish, who, location, obj.TileLocation);
                }
            }

            if (slot.HasPlate)
            {
                ReturnOrDrop(
                    ItemRegistry.Create(
                        "(O)bratelio.COS.Plate"),
                    who,
                    location,
                    obj.TileLocation);
            }
        }

        obj.modData.Remove(PickupCounterStateModDataKey);
    }

    /// <summary>
    /// Only the pickup texture is cached here; clearing it forces a reload on the next draw.
    /// </summary>
    public void InvalidateContentCaches()
    {
        pickupTexture = null;
    }

    /// <summary>
    /// Unlocks both licenses, gives the kitchen furniture set, then one each of the three
    /// restaurant furniture items and three object items. Anything the inventory cannot hold drops
    /// as debris at the player, but only when the player has a current location.
    /// </summary>
    public void GiveDebugSet(Farmer who)
    {
        services.Store.UnlockBusinessLicense(
            "store_opening");
        services.Store.UnlockBusinessLicense(
            "food_sales");
        services.KitchenFurniture.GiveDebugSet(who);
        (string ItemId, int Quantity)[] debugItems =
        [
            (MenuShelfQualifiedItemId, 1),
            (OrderCounterQualifiedItemId, 1),
            (PickupCounterQualifiedItemId, 1),
            ("(O)194", 1),
            ("(O)195", 1),
            ("(O)216", 1)
        ];
        foreach ((string itemId, int quantity) in debugItems)
        {
            Item item = ItemRegistry.Create(
                itemId,
                quantity);
            Item? leftover = who.addItemToInventory(item);
            if (leftover is not null && who.currentLocation is not null)
            {
                Game1.createItemDebris(
                    leftover,
                    who.Position,
                    who.FacingDirection,
                    who.currentLocation);
            }
        }
    }

    /// <summary>
    /// The counter's logical area starts two tiles left of its TileX and spans five columns, left
    /// to left + 4, as checked in TryFindPickupCounter.
    /// </summary>
    public int GetPickupLogicalLeftTile(
        Models.ShelfState counter)
    {
        return counter.TileX - 2;
    }

    /// <summary>
    /// Slot columns are uneven: slot 0 uses left, slot 1 uses left + 2, and slot 2 and any higher
    /// index use left + 3. For example, TileX 10 gives left 8, and slot 2 centers at 11 * 64 + 32 =
    /// 736 pixels.
    /// </summary>
    public int GetPickupExactCenterX(
        Models.ShelfState counter,
        int slotIndex)
    {
        int left = GetPickupLogicalLeftTile(counter);
        int tileColumn = slotIndex switch
        {
            0 => left,
            1 => left + 2,
            _ => left + 3
        };
        return tileColumn * 64 + 32;
    }

    /// <summary>
    /// Standing rows lie below the counter, at TileY + 1 or TileY + 2, with rowIndex clamped to 0
    /// or 1. The outer slots yield two columns in preference order and the middle slot yields one.
    /// The sequence is produced lazily.
    /// </summary>
    public IEnumerable<Point> GetPickupStandCandidates(
        Models.ShelfState counter,
        int slotIndex,
        int rowIndex)
    {
        int left = GetPickupLogicalLeftTile(counter);
        int y = counter.TileY + 1 + Math.Clamp(rowIndex, 0, 1);
        if (slotIndex == 0)
        {
            yield return new Point(left + 1, y);
            yield return new Point(left, y);
        }
        else if (slotIndex == 1)
        {
            yield return new Point(left + 2, y);
        }
        else
        {
            yield return new Point(left + 3, y);
            yield return new Point(left + 4, y);
        }
    }

    /// <summary>
    /// A shelf is returned only when its location and definition id match, ignoring case, and it is
    /// still bound to a placed object.
    /// </summary>
    private IReadOnlyList<Models.ShelfState> GetPlacedSpecialShelves(
        string locationName,
        string shelfDefId)
    {
        return services.Save.Current.Shelves
            .Where(shelf => shelf.LocationName.Equals(
                locationName,
                StringComparison.OrdinalIgnoreCase)
                && shelf.ShelfDefId.Equals(
                    shelfDefId,
                    StringComparison.OrdinalIgnoreCase)
                && services.Store.IsShelfBoundToPlacedObject(shelf))
            .OrderBy(shelf => shelf.TileY)
            .ThenBy(shelf => shelf.TileX)
            .ThenBy(shelf => shelf.InstanceId,
                StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Menu shelves are scanned in row-then-column order. Batches count only with positive
    /// quantity, Food category and a non-null display item. Entries are de-duplicated by dish
    /// identity across every shelf, so the first shelf and batch in scan order represent that dish.
    /// </summary>
    private IReadOnlyList<MenuEntry> GetMenuEntries(
        string locationName)
    {
        List<MenuEntry> entries = [];
        HashSet<string> modifierSets = new(StringComparer.OrdinalIgnoreCase);
        foreach (Models.ShelfState shelf in GetPlacedSpecialShelves(
            locationName,
            MenuShelfId))
        {
            foreach ((
                         Models.ShelfStockBatchState batch,
                         Models.CosItemDef def) in
                     services.Store.EnumerateShelfBatches(shelf))
            {
                if (batch.Quantity <= 0
                    || def.Category != Models.CosItemCategory.Food)
                {
                    continue;
                }

                Item? displayItem =
                    services.Store.CreateTakeoutOrderDisplayItem(batch);
                if (displayItem is null)
                {
                    continue;
                }

                string modifierSet = GetDishIdentity(displayItem);
                if (!modifierSets.Add(modifierSet))
                {
                    continue;
                }

                entries.Add(new MenuEntry(shelf, batch, displayItem));
            }
        }

        return entries;
    }

    /// <summary>
    /// A counter's interaction area is its five logical columns across three rows, TileY - 1 to
    /// TileY + 1. The first counter in sort order whose area contains the tile and that has a
    /// placed object wins, so overlapping areas resolve to the upper-left counter.
    /// </summary>
    private bool TryFindPickupCounter(
        GameLocation location,
        Point interactionTile,
        out Models.ShelfState? counter,
        out StardewValley.Object? obj)
    {
        counter = null;
        obj = null;
        foreach (Models.ShelfState candidate in GetPickupCounters(location.NameOrUniqueName))
        {
            int left = GetPickupLogicalLeftTile(candidate);
            if (interactionTile.X < left
                || interactionTile.X > left + 4
                || interactionTile.Y < candidate.TileY - 1
                || interactionTile.Y > candidate.TileY + 1)
            {
                continue;
            }

            if (!services.Store.TryGetPlacedShelfObject(
                    candidate,
                    out StardewValley.Object? candidateObject)
                || candidateObject is null)
            {
                continue;
            }

            counter = candidate;
            obj = candidateObject;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Column offsets 0 and 1 map to slot 0, offset 2 to slot 1, and offset 3 or more to slot 2.
    /// For example, TileX 10 and a tile at X 11 give offset 3, which is slot 2.
    /// </summary>
    private int ResolvePickupSlotIndex(
        Models.ShelfState counter,
        Point interactionTile)
    {
        int offset = interactionTile.X - GetPickupLogicalLeftTile(counter);
        return offset <= 1 ? 0 : offset == 2 ? 1 : 2;
    }

    /// <summary>
    /// The location falls back to a lookup by the counter's stored name, and nothing drops if
    /// neither resolves. The plate lands at the slot's center column, on the pixel row where the
    /// tile below the counter begins.
    /// </summary>
    private void DropDirtyPlate(
        Models.ShelfState counter,
        StardewValley.Object obj,
        int slotIndex)
    {
        GameLocation? location =
            obj.Location ?? Game1.getLocationFromName(counter.LocationName);
        if (location is null)
        {
            return;
        }

        Item dirtyPlate = ItemRegistry.Create(
            "(O)bratelio.COS.DirtyPlate");
        Vector2 dropPosition = new(
            GetPickupExactCenterX(counter, Math.Clamp(slotIndex, 0, 2)),
            (counter.TileY + 1) * 64);
        Game1.createItemDebris(
            dirtyPlate,
            dropPosition,
            -1,
            location);
    }

    /// <summary>
    /// Whatever the inventory cannot take drops at the given tile's pixel position, not at the
    /// player.
    /// </summary>
    private void ReturnOrDrop(
        Item item,
        Farmer who,
        GameLocation? location,
        Vector2 tile)
    {
        Item? leftover = who.addItemToInventory(item);
        if (leftover is not null)
        {
            Game1.createItemDebris(
                leftover,
                tile * 64f,
                -1,
                location);
        }
    }

    /// <summary>
    /// Identity comparison is used when both sides carry one; otherwise either a qualified id match
    /// or the requested ItemId matching the snapshot's qualified id is enough.
    /// </summary>
    private static bool DishMatches(
        Models.RestaurantOrderDishState requested,
        Models.RestaurantServedDishState served)
    {
        if (!string.IsNullOrWhiteSpace(requested.ItemIdentity)
            && !string.IsNullOrWhiteSpace(served.ItemIdentity))
        {
            return requested.ItemIdentity.Equals(
                served.ItemIdentity,
                StringComparison.OrdinalIgnoreCase);
        }

        return requested.QualifiedItemId.Equals(
                served.QualifiedItemId,
                StringComparison.OrdinalIgnoreCase)
            || requested.ItemId.Equals(
                served.Snapshot.QualifiedItemId,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the cooked source or preserved parent to the qualified id. Two dishes with the same
    /// qualified id but different sources then count as different menu entries and do not match
    /// each other.
    /// </summary>
    private string GetDishIdentity(Item item)
    {
        if (services.Store.TryGetCookedOriginalItemId(
                item,
                out string originalItemId))
        {
            return item.QualifiedItemId + "|cooked:" + originalItemId;
        }

        if (item is StardewValley.Object obj
            && !string.IsNullOrWhiteSpace(
                obj.preservedParentSheetIndex.Value))
        {
            return item.QualifiedItemId
                + "|preserved:" + obj.preservedParentSheetIndex.Value;
        }

        return item.QualifiedItemId;
    }

    /// <summary>
    /// A held item is servable only when it is a game Object whose item definition here has the
    /// Food category.
    /// </summary>
    private bool IsServableDish(Item item)
    {
        return item is StardewValley.Object
            && services.Store.TryGetItemDefFromItem(
                item,
                out Models.CosItemDef? def)
            && def?.Category == Models.CosItemCategory.Food;
    }

    /// <summary>
    /// In-place Fisher-Yates shuffle. With the same Random state it always produces the same order,
    /// which keeps the menu picks reproducible.
    /// </summary>
    private static void Shuffle<T>(
        IList<T> values,
        Random random)
    {
        for (int index = values.Count - 1; index > 0; index--)
        {
            int swapIndex = random.Next(index + 1);
            (values[index], values[swapIndex]) =
                (values[swapIndex], values[index]);
        }
    }

    /// <summary>
    /// Manhattan distance. For example, points (3,4) and (5,5) give 2 + 1 = 3.
    /// </summary>
    private static int Distance(Point left, Point right)
    {
        return Math.Abs(left.X - right.X)
            + Math.Abs(left.Y - right.Y);
    }

    /// <summary>
    /// Ties a menu shelf and one of its batches to the display item built from that batch, so a
    /// chosen dish can record its shelf, batch and prices together.
    /// </summary>
    private sealed record MenuEntry(
        Models.ShelfState Shelf,
        Models.ShelfStockBatchState Batch,
        Item DisplayItem);
}
