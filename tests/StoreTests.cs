/*
 * Drives the store service on the game thread. Shelves are placed in a test shed and licenses are
 * toggled. Stock is taken from created item stacks, and the results are read back from shelf
 * state, the store index, the simulation clock and the area editor. Every test shares the live
 * ServiceHub and save, so several tests undo the fixtures, menus, pause flag or areas they leave
 * behind, either in finally blocks or at their end.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

public class StoreTests
{
    /// <summary>
    /// Read on every use, so each test sees whichever ServiceHub is active when it runs.
    /// </summary>
    private static StoreService Store => ServiceHub.Active!.Store;

    [Fact]
    public void AShelfTakesLicensedFittingItemsOfOneKindUntilFull()
    {
        GameThread.Run(host =>
        {
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            CosItemDef parsnip = ServiceHub.Active!.Data.Items["parsnip"];
            // Without the vegetable license the parsnip is refused, even by an empty shelf.
            TestStore.License("vegetable_sales", held: false);
            Assert.False(Store.TryCanShelfAcceptItem(shelf, parsnip));

            TestStore.License("vegetable_sales", held: true);
            TestStore.License("food_sales", held: true);
            // With both licenses held the fried egg is still refused, so this refusal comes from
            // what the shelf fits rather than from licensing.
            Assert.False(Store.TryCanShelfAcceptItem(shelf, ServiceHub.Active.Data.Items["fried_egg"]));
            Item held = ItemRegistry.Create("(O)24", 30)!;
            // Stocking draws from the held stack: of the 30 parsnips created, 24 go onto the shelf
            // and 6 stay in hand, and that fills the shelf.
            Assert.True(Store.TryStockShelfFromHeldItem(shelf, parsnip, held));

            Assert.Equal(6, held.Stack);
            Assert.True(Store.IsShelfFull(shelf));
            // Once the shelf is full, both the acceptance check and a further stocking attempt
            // fail.
            Assert.False(Store.TryCanShelfAcceptItem(shelf, parsnip));
            Assert.False(Store.TryStockShelfFromHeldItem(shelf, parsnip, held));
        });
    }

    [Fact]
    public void ASingleItemShelfRefusesASecondKind()
    {
        GameThread.Run(host =>
        {
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            TestStore.License("vegetable_sales", held: true);
            Assert.True(Store.TryStockShelfFromHeldItem(shelf, ServiceHub.Active!.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 2)!));
            // The shelf already holds parsnips, so a second kind of item is refused even though
            // the shelf is not full.
            Assert.False(Store.TryCanShelfAcceptItem(shelf, ServiceHub.Active.Data.Items["potato"]));
        });
    }

    [Fact]
    public void StockedUnitsJoinOnlyABatchOfTheSamePrice()
    {
        GameThread.Run(host =>
        {
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            try
            {
                CosItemDef parsnip = ServiceHub.Active!.Data.Items["parsnip"];
                TestStore.License("vegetable_sales", held: true);
                Assert.True(Store.TryStockShelfFromHeldItem(shelf, parsnip, ItemRegistry.Create("(O)24", 2)!));
                // The price 99 applies to the 2 units already stocked, as the final batch list
                // shows with (2, 99).
                Assert.True(Store.TrySetShelfPrice(shelf, "", 99));

                // The 3 units and then the 1 unit come in at the market price, not 99, so they
                // open a second batch and then merge into it, giving the expected batches (2, 99)
                // and (4, market).
                Assert.True(Store.TryStockShelfFromHeldItem(shelf, parsnip, ItemRegistry.Create("(O)24", 3)!));
                Assert.True(Store.TryStockShelfFromHeldItem(shelf, parsnip, ItemRegistry.Create("(O)24", 1)!));

                // The market price must differ from 99, otherwise the two batches could not be
                // told apart by price.
                int market = Store.GetCurrentShelfMarketPrice(Store.GetShelfSlot(shelf));
                Assert.NotEqual(99, market);
                Assert.Equal(new[] { (2, 99), (4, market) }, Store.GetShelfSlot(shelf).Batches.Select(batch => (batch.Quantity, batch.Price.CustomPrice)));
            }
            finally
            {
                // The shed has room for only so many fixtures; later tests place their own there.
                TestStore.Shed.objects.Remove(new Microsoft.Xna.Framework.Vector2(shelf.TileX, shelf.TileY));
                // The shelf state is removed from the save as well as the object from the shed, so
                // later tests do not find it in Shelves.
                ServiceHub.Active!.Save.Current.Shelves.Remove(shelf);
            }
        });
    }

    [Fact]
    public void TheStockingScreensRemoveButtonTakesOneBackThoughASlotOfAnUnshownRowLiesUnderIt()
    {
        // KeepingInventory restores the slots and the held index afterwards, because this test
        // adds an item and changes the selection.
        GameThread.Run(host => TestInventory.KeepingInventory(() =>
        {
            // On the farm: the tests' fixtures fill the shed.
            var tile = TestInventory.PlaceOnFarm(host, "(BC)bratelio.COS.WoodenShelf", (56, 26), (58, 26), (56, 28)).TileLocation;
            // Last picks the newest shelf state recorded for that farm tile, which is the one just
            // placed.
            ShelfState shelf = ServiceHub.Active!.Save.Current.Shelves.Last(state => state.LocationName == "Farm" && state.TileX == (int)tile.X && state.TileY == (int)tile.Y);
            TestStore.License("vegetable_sales", held: true);
            Assert.True(Store.TryStockShelfFromHeldItem(shelf, ServiceHub.Active.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 2)!));
            // With nothing the shelf takes in hand, a second action opens its stocking screen.
            host.Execute("add (O)388");
            TestInventory.Hold(host, "(O)388");
            host.Execute($"action {shelf.TileX} {shelf.TileY}");
            host.Execute($"action {shelf.TileX} {shelf.TileY}");
            try
            {
                // On the 1280x720 screen: the stocked first slot, then the middle of the Remove button.
                host.Execute("press MouseLeft 855 324");
                // The first click selects the stocked slot. The middle of the Remove button lies
                // over a slot of a row that is not drawn, and the click must reach the button, so
                // one of the 2 units comes back and 1 stays.
                host.Execute("press MouseLeft 1165 629");
                Assert.Equal(1, shelf.Quantity);
            }
            finally
            {
                // Closing the stocking screen here keeps the next test from starting inside it.
                Game1.activeClickableMenu = null;
            }
        }));
    }

    [Fact]
    public void StoreIndexMovesItsStructureVersionOnlyWhenShelvesChange()
    {
        GameThread.Run(host =>
        {
            StoreIndexService index = ServiceHub.Active!.ShopSimulation.StoreIndex;
            // Both counters are captured first, because only their growth is asserted, not their
            // values.
            long structure = index.StructureVersion;
            long version = index.Version;

            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            // Placing a shelf changes the structure, so StructureVersion grows and the shed's
            // indexed shelves include the new InstanceId.
            Assert.True(index.StructureVersion > structure);
            Assert.Contains(index.GetShelves(TestStore.Shed.NameOrUniqueName), indexed => indexed.InstanceId == shelf.InstanceId);

            structure = index.StructureVersion;
            version = index.Version;
            TestStore.License("vegetable_sales", held: true);
            Store.TryStockShelfFromHeldItem(shelf, ServiceHub.Active.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 3)!);
            // Stocking changes only contents: Version grows, StructureVersion stays equal, and a
            // summary now exists for the shelf.
            Assert.True(index.Version > version);
            Assert.Equal(structure, index.StructureVersion);
            Assert.True(index.TryGetSummary(shelf.InstanceId, out _));
        });
    }

    [Fact]
    public void ValueTagsMultiplyPricesOncePerExclusiveGroupUnlessAnInheritedFactorReplacesThem()
    {
        GameThread.Run(_ =>
        {
            var none = new Dictionary<string, string>();
            // Organic and chopped fall in different exclusive groups, so both factors multiply to
            // 1.32. Handpicked and organic share a group, so only one factor counts and the result
            // is 1.2.
            Assert.Equal(1.32m, Store.GetCombinedValueTagPriceMultiplier(new[] { "organic", "chopped" }, none));
            Assert.Equal(1.2m, Store.GetCombinedValueTagPriceMultiplier(new[] { "handpicked", "organic" }, none));
            // The inherited_multiplier tag takes its factor, 1.5, from the data dictionary, and
            // that factor replaces organic's instead of multiplying with it.
            Assert.Equal(1.5m, Store.GetCombinedValueTagPriceMultiplier(new[] { "organic", "inherited_multiplier" }, new Dictionary<string, string> { ["inherited_multiplier"] = "1.5" }));
        });
    }

    [Fact]
    public void TheSimulationClockStandsStillWhileTheGameIsPaused()
    {
        GameThread.Run(host =>
        {
            WorldSimulationClock clock = ServiceHub.Active!.WorldSimulationClock;
            int tick = clock.Tick;
            // The pause is lifted again in finally, because a paused game would stop the clock for
            // every later test.
            Game1.paused = true;
            try
            {
                host.Execute("tick 30");
                Assert.Equal(tick, clock.Tick);
                Assert.False(clock.IsAdvancing);
            }
            finally
            {
                Game1.paused = false;
            }
            host.Execute("tick 30");
            // Once unpaused, 30 ticks advance the clock by exactly 30.
            Assert.Equal(tick + 30, clock.Tick);
            Assert.True(clock.IsAdvancing);
        });
    }

    /// <summary>An area drawn with the mouse on the shed's map in the store area editor (F2) is kept with the store.</summary>
    [Fact]
    public void AnAreaDrawnInTheAreaEditorIsSaved()
    {
        GameThread.Run(host =>
        {
            string shed = TestStore.Shed.NameOrUniqueName;
            int areas = Store.GetStoreAreasForLocation(shed).Count;
            host.Execute($"warp {shed} 6 11");
            host.Execute("press F2");
            Assert.IsType<CommercializationOfStardewValley.UI.StoreAreaEditorMenu>(Game1.activeClickableMenu);
            // The editor shows the shed's map with tile (x, y) at screen pixel (224 + 64x, 64y - 112).
            host.Execute("drag 450 200 800 500");
            // Closing the editor with Escape keeps the drawn area, and the count rises by one.
            host.Execute("press Escape");
            Assert.Null(Game1.activeClickableMenu);

            StoreAreaState area = Store.GetStoreAreasForLocation(shed).Last();
            Assert.Equal(areas + 1, Store.GetStoreAreasForLocation(shed).Count);
            Assert.Equal((3, 4, 7, 6), (area.X, area.Y, area.Width, area.Height));
            // The area is removed again so other tests find the shed's areas as they were.
            ServiceHub.Active!.Save.Current.StoreAreas.Remove(area);
        });
    }
}
