/*
 * Checks three shelf rules in the running game. A wooden shelf that IsShelfFull reports full still
 * lets PurchaseService take a unit. A stack put on a mixed shelf takes only as many units as
 * single-unit stocking fits. A two-tile shelf is refused where its second tile would be the
 * player's.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>Shelves as the player places and stocks them: a full shelf still sells, a stack fills a mixed shelf only as far as its layout, a wide shelf's every tile must be free.</summary>
public class ShelfJobTests
{
    [Fact]
    public void AFullShelfStillSellsToACustomer()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.License("vegetable_sales", held: true);
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            // A stack of 24 parsnips fills the wooden shelf, so the sale below starts from a full
            // shelf.
            Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, services.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 24)!));
            Assert.True(services.Store.IsShelfFull(shelf));

            // As a customer takes a unit off the shelf into the cart.
            PurchaseResult sale = services.Purchases.TryExecute(new PurchaseRequest { Shelf = shelf, BatchId = services.Store.GetShelfSlot(shelf).Batches[0].BatchId });
            Assert.True(sale.Succeeded, sale.FailureReason);
            // The shelf held 24, so one unit taken leaves 23.
            Assert.Equal(23, shelf.Quantity);
        }));
    }

    [Fact]
    public void AStackOnAMixedShelfGoesOnOnlyAsFarAsUnitsOneAtATime()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            StoreService store = ServiceHub.Active!.Store;
            CosItemDef parsnip = ServiceHub.Active.Data.Items["parsnip"];
            TestStore.License("vegetable_sales", held: true);
            ShelfState shelf = TestStore.Place(host, "MixedGeneralShelf");
            // Stocks one parsnip at a time until refused; the count reached is what the mixed
            // shelf's layout allows.
            while (store.TryStockShelfFromHeldItem(shelf, parsnip, ItemRegistry.Create("(O)24")!)) { }
            int oneAtATime = shelf.Quantity;
            // Emptying the slot's batches lets the stack below start on an empty shelf.
            store.GetShelfSlot(shelf).Batches.Clear();

            Item stack = ItemRegistry.Create("(O)24", 15)!;
            Assert.True(store.TryStockShelfFromHeldItem(shelf, parsnip, stack));
            Assert.Equal(oneAtATime, store.GetShelfSlot(shelf).Quantity);
            // The rest stays in hand: if the layout fitted 8, the stack of 15 would keep 7.
            Assert.Equal(15 - oneAtATime, stack.Stack);
        }));
    }

    [Fact]
    public void AWideShelfIsNotPlacedWithItsSecondTileOnThePlayer()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () => TestInventory.KeepingInventory(() =>
        {
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
            host.Execute("add (BC)bratelio.COS.MixedGeneralShelf");
            TestInventory.Hold(host, "(BC)bratelio.COS.MixedGeneralShelf");
            // The player stands at 6, 11, so placing at 5, 11 would put the second tile on the
            // player and is refused; 4, 11 keeps both tiles free.
            host.Execute("place 5 11");
            Assert.False(TestStore.Shed.objects.ContainsKey(new Vector2(5, 11)));
            host.Execute("place 4 11");
            Assert.True(TestStore.Shed.objects.ContainsKey(new Vector2(4, 11)));
        })));
    }
}
