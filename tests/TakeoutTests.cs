/*
 * Runs takeout bags through the game. An order taken by console command is packed, handed to the
 * requester and paid. A packed bag is set down and picked up again, and another is left on the
 * cursor when the game menu closes. PackedBag gives the bag tests a bag holding one parsnip, and
 * KeepingInventory restores the inventory after them.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace Tests;

public class TakeoutTests
{
    [Fact]
    public void ATakeoutOrderPackedAndHandedToTheVillagerIsPaid()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.OpenStockedStore(host);
            host.Execute("cos_takeout_order");
            TakeoutOrderState order = services.Takeout.GetVisibleOrder()!;
            Assert.Equal(TakeoutOrderStatus.Active, order.Status);
            // The receipt count before the handover lets Skip and Single pick out the one receipt
            // it writes.
            int checkouts = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Count;

            // The requested goods go into the bag the order handed over, as the bag's screen packs a held stack.
            Item bag = Game1.player.Items.First(item => item is not null && StoreService.IsTakeoutBag(item))!;
            foreach (TakeoutOrderLineState line in order.RequestedItems)
            {
                Item goods = ItemRegistry.Create(line.QualifiedItemId, line.Quantity)!;
                // Each line's goods go into the first empty slot, so the inventory needs a free
                // slot for every requested line.
                Game1.player.Items[Game1.player.Items.IndexOf(null)] = goods;
                Assert.True(services.Takeout.TryAddItemToBag(Game1.player, bag, goods));
            }

            // Carried to the villager and handed over.
            NPC requester = Game1.getLocationFromName(order.TargetLocationName)!.characters.First(npc => npc.Name == order.RequesterNpcName);
            // The player stands one tile below the requester, selects the bag and acts on the
            // requester's tile.
            host.Execute($"warp {order.TargetLocationName} {requester.TilePoint.X} {requester.TilePoint.Y + 1}");
            host.Execute($"select {Game1.player.Items.IndexOf(bag)}");
            host.Execute($"action {requester.TilePoint.X} {requester.TilePoint.Y}");

            Assert.Equal(TakeoutOrderStatus.Completed, order.Status);
            // Packed exactly as requested, the order matches exactly. The bag is taken, and a
            // takeout receipt records the final total, which is at least the requested total.
            Assert.Equal("exact", order.MatchKind);
            Assert.DoesNotContain(bag, Game1.player.Items);
            CheckoutSnapshotState receipt = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Skip(checkouts).Single();
            Assert.Equal("takeout", receipt.CheckoutType);
            Assert.Equal(order.FinalTotal, receipt.Total);
            Assert.True(order.FinalTotal >= order.RequestedTotal);
        });
    }

    /// <summary>A takeout bag in the player's inventory, packed with one parsnip.</summary>
    private static Item PackedBag(Host host)
    {
        // Bags and parsnips already carried are dropped first, so Find returns the ones just
        // added.
        TestInventory.Drop("(O)bratelio.COS.TakeoutBag");
        host.Execute("add (O)bratelio.COS.TakeoutBag");
        Item bag = TestInventory.Find("(O)bratelio.COS.TakeoutBag")!;
        TestInventory.Drop("(O)24");
        host.Execute("add (O)24");
        Assert.True(ServiceHub.Active!.Takeout.TryAddItemToBag(Game1.player, bag, TestInventory.Find("(O)24")!));
        return bag;
    }

    [Fact]
    public void APackedBagSetDownAndPickedUpAgainIsOneBagWithItsContents()
    {
        GameThread.Run(host => TestInventory.KeepingInventory(() =>
        {
            ServiceHub services = ServiceHub.Active!;
            host.Execute("warp Farm 64 16");
            Item bag = PackedBag(host);

            // A right click on the free tile beside the player sets it down, an action there picks it up.
            TestInventory.Hold(host, "(O)bratelio.COS.TakeoutBag");
            host.Execute("tick 1");
            // A screen position is the world pixel minus the viewport: tile 65's center is 65 * 64
            // + 32 = 4192 minus Game1.viewport.X, and likewise 16 * 64 + 32 = 1056 minus
            // Game1.viewport.Y for row 16.
            host.Execute($"press MouseRight {65 * 64 + 32 - Game1.viewport.X} {16 * 64 + 32 - Game1.viewport.Y}");
            Assert.Null(TestInventory.Find("(O)bratelio.COS.TakeoutBag"));
            host.Execute("action 65 16");

            Item back = TestInventory.Find("(O)bratelio.COS.TakeoutBag")!;
            // A single bag comes back rather than a stack, still holding one slot with one
            // parsnip.
            Assert.Equal(1, back.Stack);
            Assert.Equal(1, services.Takeout.ReadBag(back).Slots.Single().Count);
            // The mod's own package is no forage: picking it up tags nothing.
            Assert.False(TestInventory.Carries(back, "hand_harvested"));
        }));
    }

    [Fact]
    public void APackedBagLeftOnTheCursorWhenTheGameMenuClosesIsBackInTheInventoryWithItsContents()
    {
        GameThread.Run(host => TestInventory.KeepingInventory(() =>
        {
            ServiceHub services = ServiceHub.Active!;
            Item bag = PackedBag(host);
            try
            {
                // Picked up on the game menu's inventory page, and the menu closed with it still on the cursor.
                host.Execute("press E");
                // The page's slots follow the order of Items, so the bag's index gives its slot on
                // screen.
                var page = (InventoryPage)((GameMenu)Game1.activeClickableMenu!).GetCurrentPage();
                Point slot = page.inventory.inventory[Game1.player.Items.IndexOf(bag)].bounds.Center;
                host.Execute($"press MouseLeft {slot.X} {slot.Y}");
                Assert.DoesNotContain(bag, Game1.player.Items);
                // Closing the menu with the bag still on the cursor must put it back into Items
                // with its parsnip.
                host.Execute("press E");

                Assert.Null(Game1.activeClickableMenu);
                Assert.Contains(bag, Game1.player.Items);
                Assert.Equal(1, services.Takeout.ReadBag(bag).Slots.Single().Count);
            }
            finally
            {
                Game1.activeClickableMenu = null;
                // Both the menu and the cursor slot are cleared, so a failure leaves nothing open
                // or held on the cursor.
                Game1.player.CursorSlotItem = null;
            }
        }));
    }
}
