/*
 * Drives the game through the host's commands (warp, add, hold, place, action, press, tick, day)
 * and checks what the player would see afterwards: a shelf registered in the save, a menu opened,
 * a register's facing, or value tags carried by items from harvests, machines, ponds, fishing,
 * mining, the forge, cooking, chest sorting, shipping and a poster. Each test runs its body inside
 * GameThread.Run with the host as its only argument. The game, save and inventory carry over
 * between tests, so several tests clear the active menu or undo a turn in a finally block. Order
 * matters in the command sequences: an item is added before it is held, and several tests tick
 * after a warp before pressing the mouse.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of the game, each through the host's lines that reach it as the game would:
/// what the player sees of the patch, not that it ran.
/// </summary>
public class PatchTests
{
    [Fact]
    public void APlacedShelfIsRegisteredAndASecondActionOnItOpensItsStockingScreen()
    {
        GameThread.Run(host =>
        {
            List<ShelfState> shelves = ServiceHub.Active!.Save.Current.Shelves;
            // The save's shelf list is live, so the count is taken before placing, and the
            // assertion below requires placement to add exactly one entry.
            int count = shelves.Count;
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            Assert.Equal(count + 1, shelves.Count);

            // With nothing the shelf takes in hand, the first action selects the shelf, the second opens it.
            host.Execute("add (O)388");
            Hold(host, "(O)388");
            try
            {
                host.Execute($"action {shelf.TileX} {shelf.TileY}");
                // The first action must open no menu; only the second opens the stocking screen.
                Assert.Null(Game1.activeClickableMenu);
                host.Execute($"action {shelf.TileX} {shelf.TileY}");
                Assert.IsType<ShelfStockingMenu>(Game1.activeClickableMenu);
            }
            finally
            {
                // Cleared even when an assertion fails, so later tests do not start with the
                // stocking screen open.
                Game1.activeClickableMenu = null;
            }
        });
    }

    [Fact]
    public void AShelfIsNotPlacedWhereTheGameLetsNothingBePlaced()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            host.Execute("warp Farm 64 16");
            host.Execute("add (BC)bratelio.COS.WoodenShelf");
            Hold(host, "(BC)bratelio.COS.WoodenShelf");
            // The player's own tile, the shed, the junimo hut, the shipping bin.
            foreach (var (x, y) in new[] { (64, 16), (50, 20), (20, 40), (71, 14) })
            {
                host.Execute($"place {x} {y}");
                // A successful placement would add a key for that tile to the location's objects,
                // so the key's absence proves nothing was placed there.
                Assert.False(Game1.currentLocation.objects.ContainsKey(new(x, y)));
            }

            // A villager.
            NPC villager = Game1.getLocationFromName("Town")!.characters.First();
            var tile = villager.TilePoint;
            // The player stands two tiles below the villager, so the target tile is the villager's
            // own and not the player's, which the loop above already covers.
            host.Execute($"warp Town {tile.X} {tile.Y + 2}");
            host.Execute($"place {tile.X} {tile.Y}");
            Assert.False(Game1.currentLocation.objects.ContainsKey(new(tile.X, tile.Y)));
        }));
    }

    [Fact]
    public void ARegisterTurnedInHandIsPlacedFacingThatWay()
    {
        GameThread.Run(host =>
        {
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
            host.Execute("add (BC)bratelio.COS.CashRegister 2");
            Hold(host, "(BC)bratelio.COS.CashRegister");
            // A right click with the register in hand turns it from facing down (2) to facing left (3).
            host.Execute("press MouseRight 100 100");
            try
            {
                // The placed register keeps the facing chosen in hand, 3, rather than the default
                // 2.
                Assert.Equal(3, TestStore.Place(host, "CashRegister").FacingDirection);
            }
            finally
            {
                // Turned back to facing down for the registers other tests place.
                Hold(host, "(BC)bratelio.COS.CashRegister");
                // One turn plus three more completes a cycle of four facings, bringing the
                // register back to 2.
                for (int i = 0; i < 3; i++)
                    host.Execute("press MouseRight 100 100");
            }
        });
    }

    [Fact]
    public void AStockedShelfKnockedOffItsTileAndPlacedAgainKeepsItsStock()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            TestStore.License("vegetable_sales", held: true);
            // Five parsnips are stocked here; the final assertion expects the same five after the
            // shelf is knocked off and placed again.
            Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, services.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 5)!));
            var (x, y) = (shelf.TileX, shelf.TileY);
            Drop("(BC)bratelio.COS.WoodenShelf");
            host.Execute("add (W)0");
            Hold(host, "(W)0");
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {x} {y + 2}");
            host.Execute("tick 1");
            // The tile is converted to screen pixels as tile times 64 minus the viewport, plus 10
            // to land inside the tile; for example, tile x 6 with viewport X 0 gives 394.
            host.Execute($"press MouseLeft {x * 64 - Game1.viewport.X + 10} {y * 64 - Game1.viewport.Y + 10}");
            // Knocking the shelf off its tile must remove its state from the save.
            Assert.DoesNotContain(services.Save.Current.Shelves, state => state.InstanceId == shelf.InstanceId);
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {x} {y}");
            // Standing on the tile for two ticks lets the player pick the knocked-off shelf up
            // before placing it again.
            host.Execute("tick 2");

            // Picked up, it is placed from beside the tile: nothing is placed on the player's own tile.
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {x} {y + 2}");
            Hold(host, "(BC)bratelio.COS.WoodenShelf");
            host.Execute($"place {x} {y}");
            // Last selects the newest state at that tile, the one the re-placement created.
            ShelfState placed = services.Save.Current.Shelves.Last(state => state.LocationName == TestStore.Shed.NameOrUniqueName && state.TileX == x && state.TileY == y);
            // The stock is summed across all slots, so the five parsnips count however they are
            // spread.
            Assert.Equal(5, placed.Slots.Sum(slot => slot.Quantity));
        });
    }

    [Fact]
    public void AHarvestedCropJoinsAPlainStackKeepingItsValueTags()
    {
        GameThread.Run(host =>
        {
            Drop("(O)24");
            host.Execute("add (O)24");
            host.Execute("warp Farm 60 24");
            host.Execute("action 60 25");

            Item parsnips = Assert.Single(Game1.player.Items, item => item?.QualifiedItemId == "(O)24")!;
            // One parsnip was added and the harvest yields one more; Single plus a stack of 2
            // shows the harvested crop merged into the plain stack rather than forming its own.
            Assert.Equal(2, parsnips.Stack);
            Assert.True(Carries(parsnips, "hand_harvested"));
            Assert.True(Carries(parsnips, "Source.OutdoorFarm"));
        });
    }

    [Fact]
    public void AJunimosHarvestGoesIntoItsHutWithItsValueTags()
    {
        GameThread.Run(host =>
        {
            // Advancing a day lets the farm's junimo hut collect its harvest into its output
            // chest.
            host.Execute("day");
            var hut = (JunimoHut)Game1.getFarm().buildings.First(building => building is JunimoHut);
            Assert.Contains(hut.output.Items, item => item?.QualifiedItemId == "(O)24" && Carries(item, "Source.OutdoorFarm"));
        });
    }

    [Fact]
    public void AMachineOutputFinishedWithFairyDustIsTaggedWithBoth()
    {
        GameThread.Run(host =>
        {
            var jar = PlaceOnFarm(host, "(BC)15", (58, 20), (58, 18), (56, 18));
            Drop("(O)342");
            host.Execute("add (O)24");
            Hold(host, "(O)24");
            host.Execute($"action {jar.TileLocation.X} {jar.TileLocation.Y}");
            host.Execute("add (O)872");
            Hold(host, "(O)872");
            host.Execute($"action {jar.TileLocation.X} {jar.TileLocation.Y}");
            Hold(host, "(O)24");
            // The last action, with parsnips held again, takes the finished output, which must
            // carry the machine tag and the second item's tag together.
            host.Execute($"action {jar.TileLocation.X} {jar.TileLocation.Y}");

            Item pickles = Find("(O)342")!;
            Assert.True(Carries(pickles, "Method.Machine"));
            Assert.True(Carries(pickles, "Method.FairyDust"));
        });
    }

    [Fact]
    public void AFishPondsOutputIsTaggedAsFromTheFishPond()
    {
        GameThread.Run(host =>
        {
            // Parsnip-free and fish-free starts matter because Find takes the first match;
            // dropping first makes the item found the one the pond just gave.
            Drop("(O)145");
            host.Execute("day");
            host.Execute("warp Farm 42 35");
            host.Execute("action 42 34");
            Assert.True(Carries(Find("(O)145"), "Source.FishPond"));
        });
    }

    [Fact]
    public void AFishCaughtWithTheRodIsTaggedAsFished()
    {
        GameThread.Run(host =>
        {
            Drop("(O)145");
            host.Execute("add (T)FishingRod");
            Hold(host, "(T)FishingRod");
            host.Execute("warp Farm 72 39");
            host.Execute("tick 1");
            host.Execute("press MouseLeft 618 466");
            // Two presses at the same point are needed, and only the fish that lands in the
            // inventory is checked for the tag.
            host.Execute("press MouseLeft 618 466");
            Assert.True(Carries(Find("(O)145"), "Source.Fishing"));
        });
    }

    [Fact]
    public void AMinedStoneIsTaggedAsFromTheMineAndTheWeaponCountsItsKill()
    {
        GameThread.Run(host =>
        {
            Drop("(O)390");
            Drop("(W)0");
            host.Execute("add (W)0");
            Hold(host, "(W)0");
            host.Execute("warp UndergroundMine1 10 10");
            host.Execute("tick 1");
            host.Execute("press MouseLeft 746 338");
            for (int i = 0; i < 3; i++)
                host.Execute("press MouseLeft 618 594");
            host.Execute("warp UndergroundMine1 12 10");
            host.Execute("tick 2");

            Assert.True(Carries(Find("(O)390"), "Source.Mine"));
            // The tag records a count, so exactly one kill must have been counted for the weapon.
            Assert.True(Carries(Find("(W)0"), "weapon_kills=1"));
        });
    }

    [Fact]
    public void AWeaponEnchantedAtTheForgeIsTaggedEnchanted()
    {
        GameThread.Run(host =>
        {
            var forge = PlaceOnFarm(host, "(BC)MiniForge", (57, 20), (57, 18), (55, 18));
            Drop("(W)0");
            host.Execute("add (W)0");
            host.Execute("add (O)74");
            host.Execute($"action {forge.TileLocation.X} {forge.TileLocation.Y}");
            try
            {
                // The player's slot i is at (266 + 64 (i % 12), 390 + 68 (i / 12)) in the forge menu.
                foreach (string itemId in new[] { "(W)0", "(O)74" })
                {
                    int slot = Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == itemId);
                    // Worked example: slot 13 is column 1, row 1, so the press lands at 330, 458.
                    host.Execute($"press MouseLeft {266 + 64 * (slot % 12)} {390 + 68 * (slot / 12)}");
                }
                host.Execute("press MouseLeft 570 134");
                // The weapon found in the inventory after the forge's button press must carry the
                // enchanted tag.
                Assert.True(Carries(Find("(W)0"), "Condition.Enchanted"));
            }
            finally
            {
                // The forge menu stays open after the test, so it is closed here even on failure.
                Game1.activeClickableMenu = null;
            }
        });
    }

    [Fact]
    public void ADishCookedInTheKitchenIsTaggedHandcrafted()
    {
        GameThread.Run(host =>
        {
            host.Execute("add (O)176");
            host.Execute("warp FarmHouse 8 3");
            host.Execute("action 8 2");
            try
            {
                host.Execute("press MouseLeft 282 102");
                var kitchen = Assert.IsType<StardewValley.Menus.CraftingPage>(Game1.activeClickableMenu);
                // The kitchen's held item is the cooked dish picked up by the press, and it must
                // carry the handcrafted tag.
                Assert.True(Carries(kitchen.heldItem, "Method.Handcrafted"));
            }
            finally
            {
                Game1.activeClickableMenu = null;
            }
        });
    }

    [Fact]
    public void SortingAChestJoinsAnItemsTaggedAndPlainStacksIntoOneBagKeepingTheTags()
    {
        GameThread.Run(host =>
        {
            var chest = (Chest)PlaceOnFarm(host, "(BC)130", (60, 20), (62, 20), (64, 20));
            Item organic = ItemRegistry.Create("(O)24", 3)!;
            ServiceHub.Active!.Store.ApplyProcessValueTagToItem(organic, "organic");
            // The chest is emptied first, so only the three stacks added below take part in the
            // sort.
            chest.Items.Clear();
            chest.Items.Add(organic);
            chest.Items.Add(ItemRegistry.Create("(O)388", 2)!);
            chest.Items.Add(ItemRegistry.Create("(O)24", 6)!);
            host.Execute($"action {chest.TileLocation.X} {chest.TileLocation.Y}");
            try
            {
                host.Execute("press MouseLeft 1080 90");
                Item parsnips = Assert.Single(chest.Items, item => item?.QualifiedItemId == "(O)24")!;
                // Three tagged plus six plain parsnips make 9; Single shows the sort joined them
                // into one stack, and the tag shows the merged stack kept the organic tag.
                Assert.Equal(9, parsnips.Stack);
                Assert.True(Carries(parsnips, "organic"));
            }
            finally
            {
                // Closes the chest menu so it does not carry into later tests.
                Game1.activeClickableMenu = null;
            }
        });
    }

    [Fact]
    public void ShippedGoodsPastTheirShelfLifeSellForLess()
    {
        GameThread.Run(host =>
        {
            Drop("(O)24");
            // Parsnips with a shelf life of one day, stocked today and shipped two days later.
            Item stale = ItemRegistry.Create("(O)24", 5)!;
            stale.modData["bratelio.COS.ShelfLifeDays"] = "1";
            // A shelf life of one day with stocking today means the two day commands below leave
            // the stack past its shelf life.
            stale.modData["bratelio.COS.StockedDay"] = Game1.Date.TotalDays.ToString();
            // The expected full price is five times the store price of one fresh parsnip, computed
            // before the stale stack is shipped.
            int fresh = 5 * ((StardewValley.Object)ItemRegistry.Create("(O)24")!).sellToStorePrice();
            Game1.player.addItemToInventory(stale);
            host.Execute("day");
            host.Execute("day");
            Hold(host, "(O)24");
            host.Execute("warp Farm 71 15");
            // The file's placement test names 71, 14 as the shipping bin; the action ships the
            // held stale parsnips from beside it.
            host.Execute("action 71 14");
            int money = Game1.player.Money;
            host.Execute("day");
            // Shipping pays out overnight; the gain must be at least 1 and strictly below the
            // fresh price, so a reduced price passes and a full or zero price fails.
            Assert.InRange(Game1.player.Money - money, 1, fresh - 1);
        });
    }

    [Fact]
    public void AVillagerShownTheOpeningPosterIsInvited()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            List<string> invited = services.ProgressScopes.GetForViewer().InvitedCustomerNpcNames;
            // The name is removed first, so finding it afterwards proves this poster action
            // invited the villager.
            invited.RemoveAll(name => name == "Alex");
            host.Execute("cos_poster give grand-opening");
            Hold(host, "(O)bratelio.COS.Poster.grand-opening");
            host.Execute("warp Town 20 33");
            host.Execute("tick 1");
            try
            {
                host.Execute("action 20 30");
                Assert.Contains("Alex", invited);
            }
            finally
            {
                Game1.activeClickableMenu = null;
                // Both the menu and the dialogue flag are reset, since showing the poster can
                // leave either set for later tests.
                Game1.dialogueUp = false;
            }
        });
    }
}
