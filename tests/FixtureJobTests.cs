/*
 * Drives the mod's fixtures through host commands, as a player would. Tests hold an item, act on a
 * fixture's tile, tick time forward and then check the inventory, the menus, the log or the saved
 * state. Each test runs on the game thread inside KeepingInventory, and some also run inside
 * TestStore.KeepingShed. Placed objects and saved fixture state are removed in finally blocks.
 * CookAnEgg is shared by the two restaurant tests that need a cooked dish in the pot.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using StardewValley;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The player's action on the mod's fixtures reaches their handlers: the gift box counter packs, a poster rack
/// shows its poster; and the restaurant: a customer orders at the counter, is served at the pickup counter and pays.
/// </summary>
public class FixtureJobTests
{
    /// <summary>
    /// Qualified item ids of the takeout bag and the packed gift box, used as held items and lookup
    /// keys.
    /// </summary>
    private const string Bag = "(O)bratelio.COS.TakeoutBag";
    private const string GiftBox = "(O)bratelio.COS.GiftBox";

    /// <summary>
    /// Traced: five of (O)613 are added and three are put in, leaving 2; the bag closes the box.
    /// After the wait, the next action yields one gift box. The refused mix then uses up the last
    /// two (O)613, and knocking the counter returns them.
    /// </summary>
    [Fact]
    public void AGiftBoxIsPackedAtTheCounterFromThreeItemsAndAMixTheRulesRefuseIsRefused()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            // Place returns the saved shelf state, whose tile is the target of every action below.
            ShelfState counter = TestStore.Place(host, "QueueCounter1");
            // The player packs standing by the counter: its packing screen closes when drawn with the player out of reach.
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {counter.TileX} {counter.TileY + 2}");
            // Each run of this command acts on the counter with whatever is held at that moment.
            string action = $"action {counter.TileX} {counter.TileY}";
            // Any of these items left from earlier tests are dropped, so the stacks asserted below
            // count only what this test adds.
            foreach (string itemId in new[] { "(O)613", "(O)388", Bag, GiftBox })
                Drop(itemId);
            host.Execute("add (O)613 5");
            Hold(host, "(O)613");
            // Three actions with the stack held put three in: 5 becomes 2.
            for (int i = 0; i < 3; i++)
                host.Execute(action);
            host.Execute($"add {Bag} 2");
            Hold(host, Bag);
            // The bag goes in last; the wait of 1500 ticks comes before the action that takes the
            // packed box.
            host.Execute(action);
            host.Execute("tick 1500");
            host.Execute(action);
            // Find gives null when the item is absent, so a missing box fails the assertion with a
            // null rather than a count.
            Assert.Equal(1, Find(GiftBox)?.Stack);

            // Wood and two apples make no box: the bag is refused and kept; taking the counter away gives them back.
            host.Execute("add (O)388");
            Hold(host, "(O)388");
            // The counter now holds (O)388 and then the two remaining (O)613, which leaves no
            // (O)613 in the inventory.
            host.Execute(action);
            Hold(host, "(O)613");
            host.Execute(action);
            host.Execute(action);
            Hold(host, Bag);
            host.Execute(action);
            // Two bags were added and one was used for the first box; the refused bag stays in
            // hand, so one remains, and the box count is still one.
            Assert.Equal(1, Find(Bag)?.Stack);
            Assert.Equal(1, Find(GiftBox)?.Stack);
            Assert.Null(Find("(O)613"));
            host.Execute("press Escape");
            host.Execute("add (W)0");
            Hold(host, "(W)0");
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {counter.TileX} {counter.TileY + 2}");
            host.Execute("tick 1");
            // Tile times 64, minus the viewport offset, plus 54 gives a screen point inside the
            // counter's tile: for example, tile X 5 with viewport X 0 gives 374.
            host.Execute($"press MouseLeft {counter.TileX * 64 - Game1.viewport.X + 54} {counter.TileY * 64 - Game1.viewport.Y + 54}");
            // The knock gives back what the refused mix left in the counter: two (O)613 and one
            // (O)388.
            Assert.Equal(2, Find("(O)613")?.Stack);
            Assert.Equal(1, Find("(O)388")?.Stack);
        }));
    }

    /// <summary>
    /// Seven (O)613, two (O)24 and three bags cover exactly three boxes: 3 + 3 + 1 of (O)613 and
    /// both (O)24. The two same boxes stack to 2, and the mixed one stands alone at 1.
    /// </summary>
    [Fact]
    public void TwoGiftBoxesOfTheSameContentsStackAndOneOfOtherContentsDoesNot()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ShelfState counter = TestStore.Place(host, "QueueCounter1");
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {counter.TileX} {counter.TileY + 2}");
            foreach (string itemId in new[] { "(O)613", "(O)24", Bag, GiftBox })
                Drop(itemId);
            host.Execute("add (O)613 7");
            host.Execute("add (O)24 2");
            host.Execute($"add {Bag} 3");
            // Holds each item and then the bag, acting on the counter once per item. It then waits
            // 1500 ticks and acts once more to collect the packed box.
            void Pack(params string[] items)
            {
                foreach (string itemId in items.Append(Bag))
                {
                    Hold(host, itemId);
                    host.Execute($"action {counter.TileX} {counter.TileY}");
                }
                host.Execute("tick 1500");
                host.Execute($"action {counter.TileX} {counter.TileY}");
            }

            Pack("(O)613", "(O)613", "(O)613");
            Pack("(O)613", "(O)613", "(O)613");
            Assert.Equal(2, Find(GiftBox)?.Stack);
            Pack("(O)24", "(O)24", "(O)613");
            // The stacks are sorted, so the assertion does not depend on which slot each box
            // landed in.
            Assert.Equal(new[] { 1, 2 }, Game1.player.Items.Where(item => item?.QualifiedItemId == GiftBox).Select(item => item.Stack).Order());
        })));
    }

    /// <summary>
    /// The first action puts the held poster on the rack. An action with an empty hand then opens
    /// the poster's detail menu, and knocking the rack off returns the poster.
    /// </summary>
    [Fact]
    public void APosterRackActedOnWithAnEmptyHandShowsItsPosterAndKnockedOffGivesItBack()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            TestStore.PlaceInFarmHouse(host, "PosterRackVariant1");
            var rack = Game1.currentLocation.objects.Pairs.First(pair => pair.Value.QualifiedItemId == "(BC)bratelio.COS.PosterRackVariant1");
            try
            {
                host.Execute("cos_poster give grand-opening");
                Hold(host, "(O)bratelio.COS.Poster.grand-opening");
                host.Execute($"action {rack.Key.X} {rack.Key.Y}");
                // Selecting an empty slot leaves the hand empty for the second action.
                host.Execute($"select {Slot(null)}");
                host.Execute($"action {rack.Key.X} {rack.Key.Y}");
                Assert.IsType<PosterDetailMenu>(Game1.activeClickableMenu);

                // Knocked off its tile, the rack gives its poster back.
                Game1.activeClickableMenu = null;
                host.Execute("add (W)0");
                Hold(host, "(W)0");
                host.Execute($"warp FarmHouse {rack.Key.X} {rack.Key.Y + 2}");
                host.Execute("tick 1");
                // Adding 32 to the tile's screen position aims at the middle of the 64-pixel tile.
                host.Execute($"press MouseLeft {rack.Key.X * 64 - Game1.viewport.X + 32} {rack.Key.Y * 64 - Game1.viewport.Y + 32}");
                Assert.NotNull(Find("(O)bratelio.COS.Poster.grand-opening"));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.objects.Remove(rack.Key);
                // The saved rack records for this location are removed together with the object,
                // so no state outlives the rack.
                ServiceHub.Active!.Save.Current.PosterRacks.RemoveAll(state => state.LocationName == Game1.currentLocation.NameOrUniqueName);
            }
        }));
    }

    [Fact]
    public void AnEmptyPosterRackActedOnSaysSoOnTheHud()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            TestStore.PlaceInFarmHouse(host, "PosterRackVariant1");
            var rack = Game1.currentLocation.objects.Pairs.First(pair => pair.Value.QualifiedItemId == "(BC)bratelio.COS.PosterRackVariant1").Key;
            try
            {
                host.Execute($"select {Slot(null)}");
                // The current log length marks where this action's output starts; the slice below
                // searches only that part.
                int logged = GameThread.Log.ToString().Length;
                host.Execute($"action {rack.X} {rack.Y}");
                Assert.Contains("[hud] Empty poster rack", GameThread.Log.ToString()[logged..]);
            }
            finally
            {
                Game1.currentLocation.objects.Remove(rack);
                ServiceHub.Active!.Save.Current.PosterRacks.RemoveAll(state => state.LocationName == Game1.currentLocation.NameOrUniqueName);
            }
        }));
    }

    /// <summary>Cooks an egg in the pot on the farm house's gas stove and takes the pot, with the fried egg, in hand.</summary>
    private static void CookAnEgg(Host host)
    {
        // The stove goes in the farm house, and the player stands one tile below it so that each
        // action reaches it.
        TestStore.PlaceInFarmHouse(host, "GasStove");
        var stove = Game1.currentLocation.objects.Pairs.First(pair => pair.Value.QualifiedItemId == "(BC)bratelio.COS.GasStove").Key;
        host.Execute($"warp FarmHouse {stove.X} {stove.Y + 1}");
        Hold(host, "(T)bratelio.COS.Pot");
        host.Execute($"action {stove.X} {stove.Y}");
        host.Execute("add (O)176");
        Hold(host, "(O)176");
        host.Execute($"action {stove.X} {stove.Y}");
        // Ignition takes a second, then the egg is done between 66 and 74 fifths of a second whatever the stove rolled.
        host.Execute("tick 900");
        Hold(host, "(T)bratelio.COS.Spatula");
        host.Execute($"action {stove.X} {stove.Y}");
        // The stove is removed once the dish is done, so it does not stay in the farm house after
        // the helper returns.
        Game1.currentLocation.objects.Remove(stove);
        // The pot's state in its mod data reads food while it holds the cooked dish.
        Assert.Equal("food", Find("(T)bratelio.COS.Pot")?.modData[KitchenFurnitureService.PotStateModDataKey]);
    }

    [Fact]
    public void ARestaurantCustomerOrdersAtTheCounterIsServedTheCookedDishAndPays()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            string shed = TestStore.Shed.NameOrUniqueName;
            CustomerArchetypeDef diner = services.Data.CustomerArchetypes["restaurant_customer"];
            // The archetype's weight is changed below and restored in the finally block, since the
            // data object is shared by later tests.
            float weight = diner.Weight;
            try
            {
                // Every slot is emptied, so Slot(null) below has a free slot to select.
                for (int i = 0; i < Game1.player.Items.Count; i++)
                    Game1.player.Items[i] = null!;
                host.Execute("cos_customer_reset");
                host.Execute("cos_restaurant_set");
                TestStore.Place(host, "CashRegister");
                ShelfState menu = TestStore.Place(host, "FoodShelf");
                TestStore.Place(host, "QueueCounter2");
                ShelfState pickup = TestStore.Place(host, "FoodShelfVariant1");
                // The menu shelf is stocked with three of (O)194 as the fried_egg item; the
                // assertion fails if stocking is refused.
                Assert.True(services.Store.TryStockShelfFromHeldItem(menu, services.Data.Items["fried_egg"], ItemRegistry.Create("(O)194", 3)!));
                // Diners come before every other customer.
                diner.Weight = 1000;
                host.Execute("cos_customer_invite_all");
                services.Save.Current.CustomerAutoSpawnPaused = false;
                host.Execute("time 900");
                // The check comes first because toggling an already open store would close it.
                if (!services.Store.IsStoreOpenInLocation(shed))
                    services.Store.ToggleOpenForCurrentLocation();

                MirrorCustomerState? customer = null;
                // Up to 40 waits of 300 ticks, looking for a customer who is waiting to order and
                // first in the order queue.
                for (int i = 0; i < 40 && customer is null; i++)
                {
                    host.Execute("tick 300");
                    customer = services.Save.Current.MirrorCustomers.FirstOrDefault(c => c.Phase == MirrorCustomerPhase.WaitingToOrder && c.RestaurantOrder.OrderQueueIndex == 0);
                }
                // On failure, the message lists each customer's name, template, phase and reasons.
                Assert.True(customer is not null, string.Join(", ", services.Save.Current.MirrorCustomers.Select(c => $"{c.RealNpcName} {c.Order.TemplateId} {c.Phase} {c.LastDecisionReason} {c.RestaurantOrder.FailureReason}")));
                host.Execute($"warp {shed} {customer!.RestaurantOrder.OrderQueueTile.X} {customer.RestaurantOrder.OrderQueueTile.Y + 1}");
                host.Execute($"select {Slot(null)}");
                // The order's panel is at the bottom right, after the other customers' panels: a click takes the order.
                for (int x = 1100; x > 0 && !customer.RestaurantOrder.MenuRevealed; x -= 228)
                {
                    host.Execute("screenshot " + Path.Combine(Path.GetTempPath(), "restaurant.png"));
                    host.Execute($"press MouseLeft {x} 660");
                }
                // Single fails unless the order holds exactly one dish.
                Assert.Equal("(O)194", Assert.Single(customer.RestaurantOrder.Dishes).QualifiedItemId);
                for (int i = 0; i < 20 && customer.Phase != MirrorCustomerPhase.WaitingForMeal; i++)
                    host.Execute("tick 60");
                Assert.Equal(MirrorCustomerPhase.WaitingForMeal, customer.Phase);

                CookAnEgg(host);
                // The pickup slot index picks the column: 0 gives TileX − 2, 1 gives TileX and any
                // other gives TileX + 1. With pickup TileX 10, these are 8, 10 and 11.
                int slotX = pickup.TileX - 2 + customer.RestaurantOrder.PickupSlotIndex switch { 0 => 0, 1 => 2, _ => 3 };
                host.Execute($"warp {shed} {slotX} {pickup.TileY + 1}");
                // A plate is set on the slot first; the pot acted on afterwards serves the dish
                // onto it.
                Hold(host, "(O)bratelio.COS.Plate");
                host.Execute($"action {slotX} {pickup.TileY}");
                Hold(host, "(T)bratelio.COS.Pot");
                host.Execute($"action {slotX} {pickup.TileY}");
                // The receipt count is taken before waiting, so Skip leaves only the receipts from
                // this order, and Single requires exactly one.
                int checkouts = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Count;
                for (int i = 0; i < 20 && !customer.RestaurantOrder.SettlementCommitted; i++)
                    host.Execute("tick 60");
                Assert.True(customer.RestaurantOrder.SettlementCommitted, $"{customer.Phase} {customer.LastDecisionReason}");
                CheckoutSnapshotState receipt = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Skip(checkouts).Single();
                Assert.Contains(receipt.Items, item => item.ItemId == "fried_egg");
                Assert.True(receipt.Total > 0);
            }
            finally
            {
                diner.Weight = weight;
            }
        })));
    }

    /// <summary>
    /// A pot holding a finished dish, acted on at a pickup counter with no plate on it, still holds
    /// the dish afterwards.
    /// </summary>
    [Fact]
    public void AFinishedPotServedWhereNoPlateIsKeepsItsDish()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            // Each tool is dropped and one fresh copy is added, so CookAnEgg works with a single
            // pot and spatula.
            foreach (string tool in new[] { "(T)bratelio.COS.Pot", "(T)bratelio.COS.Spatula" })
            {
                Drop(tool);
                host.Execute($"add {tool}");
            }
            CookAnEgg(host);
            TestStore.PlaceInFarmHouse(host, "FoodShelfVariant1");
            var counter = Game1.currentLocation.objects.Pairs.First(pair => pair.Value.QualifiedItemId == "(BC)bratelio.COS.FoodShelfVariant1").Key;
            try
            {
                Hold(host, "(T)bratelio.COS.Pot");
                host.Execute($"action {counter.X} {counter.Y}");
                Assert.Equal("food", Find("(T)bratelio.COS.Pot")?.modData[KitchenFurnitureService.PotStateModDataKey]);
            }
            finally
            {
                Game1.getLocationFromName("FarmHouse").objects.Remove(counter);
            }
        }));
    }
    /// <summary>A tool that knocks objects off their tile, as the game's pickaxe does.</summary>
    private sealed class HeavyTool : StardewValley.Tools.Tool
    {
        /// <summary>
        /// Returning true is the one change from the base tool; beginUsing at a tile's pixel
        /// position knocks what stands there.
        /// </summary>
        public override bool isHeavyHitter() => true;
    }

    /// <summary>
    /// Two plates go onto the dish rack. Knocking the rack returns them as one stack of two in the
    /// inventory, and none are dropped as debris.
    /// </summary>
    [Fact]
    public void ADishRackKnockedOffGivesItsPlatesBackOnce()
    {
        const string Plate = KitchenFurnitureService.PlateQualifiedItemId;
        GameThread.Run(host => KeepingInventory(() =>
        {
            Drop(Plate);
            TestStore.PlaceInFarmHouse(host, "DishRack");
            GameLocation house = Game1.currentLocation;
            var rack = house.objects.Pairs.First(pair => pair.Value.QualifiedItemId == KitchenFurnitureService.DishRackQualifiedItemId).Key;
            try
            {
                host.Execute($"add {Plate} 2");
                Hold(host, Plate);
                host.Execute($"action {rack.X} {rack.Y}");
                // Each action puts one held plate on the rack: 2, then 1, then 0, so Find returns
                // null.
                host.Execute($"action {rack.X} {rack.Y}");
                Assert.Null(Find(Plate));

                // Tile coordinates times 64 give the pixel position the tool is used at.
                new HeavyTool().beginUsing(house, (int)rack.X * 64, (int)rack.Y * 64, Game1.player);
                Assert.Equal(2, Find(Plate)?.Stack);
                // No plate lies on the ground, so the two are not given back a second time as
                // debris.
                Assert.DoesNotContain(house.debris, debris => debris.item?.QualifiedItemId == Plate);
            }
            finally
            {
                house.objects.Remove(rack);
                // Debris is cleared so nothing from the knock is left in the house for later
                // tests.
                house.debris.Clear();
            }
        }));
    }
}
