using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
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
            int checkouts = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Count;

            // The requested goods go into the bag the order handed over, as the bag's screen packs a held stack.
            Item bag = Game1.player.Items.First(item => item is not null && StoreService.IsTakeoutBag(item))!;
            foreach (TakeoutOrderLineState line in order.RequestedItems)
            {
                Item goods = ItemRegistry.Create(line.QualifiedItemId, line.Quantity)!;
                Game1.player.Items[Game1.player.Items.IndexOf(null)] = goods;
                Assert.True(services.Takeout.TryAddItemToBag(Game1.player, bag, goods));
            }

            // Carried to the villager and handed over.
            NPC requester = Game1.getLocationFromName(order.TargetLocationName)!.characters.First(npc => npc.Name == order.RequesterNpcName);
            host.Execute($"warp {order.TargetLocationName} {requester.TilePoint.X} {requester.TilePoint.Y + 1}");
            host.Execute($"select {Game1.player.Items.IndexOf(bag)}");
            host.Execute($"action {requester.TilePoint.X} {requester.TilePoint.Y}");

            Assert.Equal(TakeoutOrderStatus.Completed, order.Status);
            Assert.Equal("exact", order.MatchKind);
            Assert.DoesNotContain(bag, Game1.player.Items);
            CheckoutSnapshotState receipt = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Skip(checkouts).Single();
            Assert.Equal("takeout", receipt.CheckoutType);
            Assert.Equal(order.FinalTotal, receipt.Total);
            Assert.True(order.FinalTotal >= order.RequestedTotal);
        });
    }
}
