using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Tools;
using Xunit;

namespace Tests;

/// <summary>
/// The watering can on a waterable shelf (WateringCan.DoFunction patch): the water goes into the
/// chilled bucket instead of onto the floor, and only a watered bucket takes stock.
/// </summary>
public class WateringPatchTests
{
    /// <summary>
    /// Milk held on a dry bucket stays in hand; watering the bucket marks it watered for today and takes one unit
    /// of the can's water (again the same day, none), and then the milk goes in.
    /// </summary>
    [Fact]
    public void TheWateringCanWatersAChilledBucketOncePerDay()
    {
        GameThread.Run(host =>
        {
            StoreService store = ServiceHub.Active!.Store;
            List<Item> inventory = Game1.player.Items.ToList();
            // The classes before leave the shed's free tiles taken; the farm house takes the bucket.
            TestStore.PlaceInFarmHouse(host, "ChilledBucket");
            GameLocation house = Game1.currentLocation;
            ShelfState bucket = ServiceHub.Active.Save.Current.Shelves.Last(shelf => shelf.ShelfDefId == "chilled-bucket");
            bool licensed = ServiceHub.Active.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains("store_opening");
            TestStore.License("store_opening", held: true);
            try
            {
                Assert.False(store.IsShelfWatered(bucket));
                host.Execute($"warp FarmHouse {bucket.TileX} {bucket.TileY + 1}");
                host.Execute("add (O)184");
                string stockMilk = $"action {bucket.TileX} {bucket.TileY}";
                host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == "(O)184")}");
                host.Execute(stockMilk);
                Assert.Equal(0, bucket.Quantity);
                Game1.activeClickableMenu = null;

                host.Execute("add (T)WateringCan");
                int slot = Game1.player.Items.ToList().FindIndex(item => item is WateringCan);
                host.Execute($"select {slot}");
                var can = (WateringCan)Game1.player.Items[slot];
                int water = can.WaterLeft;
                host.Execute("tick 1");
                string click = $"press MouseLeft {bucket.TileX * 64 - Game1.viewport.X + 10} {bucket.TileY * 64 - Game1.viewport.Y + 10}";

                host.Execute(click);
                Assert.True(store.IsShelfWatered(bucket));
                Assert.Equal(water - 1, can.WaterLeft);

                host.Execute(click);
                Assert.Equal(water - 1, can.WaterLeft);

                host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == "(O)184")}");
                host.Execute(stockMilk);
                Assert.Equal(1, bucket.Quantity);
            }
            finally
            {
                Game1.activeClickableMenu = null;
                TestStore.License("store_opening", licensed);
                for (int i = 0; i < inventory.Count; i++)
                    Game1.player.Items[i] = inventory[i];
                var tile = new Microsoft.Xna.Framework.Vector2(bucket.TileX, bucket.TileY);
                house.objects[tile].performRemoveAction();
                house.objects.Remove(tile);
            }
        });
    }
}
