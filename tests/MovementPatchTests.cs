using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of movement and placement, each through the flow that reaches it: the player walking
/// (Character.MovePosition, isCollidingPosition), a fixture placed from the hand (playerCanPlaceItemHere,
/// CanItemBePlacedHere), the placement outline drawn under the cursor, a customer's path over a warp
/// (PathFindController.handleWarps).
/// </summary>
public class MovementPatchTests
{
    private const string MixedShelf = "(BC)bratelio.COS.MixedGeneralShelf";
    private const string WoodenShelf = "(BC)bratelio.COS.WoodenShelf";

    /// <summary>Runs the body with a mixed shelf (two tiles wide) placed by the player at tile (30, 10) of the farm, and takes away what it placed.</summary>
    private static void WithMixedShelfOnTheFarm(Host host, Action body)
    {
        List<Item> inventory = Game1.player.Items.ToList();
        GameLocation farm = Game1.getLocationFromName("Farm")!;
        var placedBefore = farm.objects.Keys.ToHashSet();
        try
        {
            host.Execute("warp Farm 30 12");
            host.Execute($"add {MixedShelf} 2");
            host.Execute($"add {WoodenShelf}");
            Hold(host, MixedShelf);
            host.Execute("place 30 10");
            Assert.True(farm.objects.ContainsKey(new Vector2(30, 10)));
            Assert.False(farm.objects.ContainsKey(new Vector2(31, 10)));
            body();
        }
        finally
        {
            Game1.player.Halt();
            foreach (Vector2 tile in farm.objects.Keys.Where(tile => !placedBefore.Contains(tile)).ToList())
                farm.objects.Remove(tile);
            for (int i = 0; i < inventory.Count; i++)
                Game1.player.Items[i] = inventory[i];
        }
    }

    /// <summary>
    /// The player walking up into the second tile of a two-tile shelf is stopped below it, though no object
    /// stands on that tile (isCollidingPosition patch: placed shelves collide over their whole width).
    /// </summary>
    [Fact]
    public void ThePlayerCannotWalkIntoTheSecondTileOfAPlacedShelf()
    {
        GameThread.Run(host => WithMixedShelfOnTheFarm(host, () =>
        {
            host.Execute("warp Farm 31 11");
            Game1.player.SetMovingUp(true);
            host.Execute("tick 60");
            Assert.Equal(new Point(31, 11), Game1.player.TilePoint);
        }));
    }

    /// <summary>
    /// No fixture goes on the second tile of a placed two-tile shelf, nor a two-tile shelf whose second tile
    /// is on a placed object (CanItemBePlacedHere patch), though the game sees free tiles there.
    /// </summary>
    [Fact]
    public void AShelfCannotBePlacedOverAnotherShelfsFootprint()
    {
        GameThread.Run(host => WithMixedShelfOnTheFarm(host, () =>
        {
            GameLocation farm = Game1.currentLocation;
            Hold(host, WoodenShelf);
            host.Execute("place 31 10");
            Assert.False(farm.objects.ContainsKey(new Vector2(31, 10)));

            Hold(host, MixedShelf);
            host.Execute("place 29 10");
            Assert.False(farm.objects.ContainsKey(new Vector2(29, 10)));
        }));
    }

    /// <summary>
    /// With an empty takeout bag in hand, the outline under the cursor is drawn red: the bag can't be placed
    /// (playerCanPlaceItemHere prefix).
    /// </summary>
    [Fact]
    public void AnEmptyTakeoutBagShowsItCannotBePlaced()
    {
        GameThread.Run(host =>
        {
            List<Item> inventory = Game1.player.Items.ToList();
            try
            {
                host.Execute("warp Farm 30 20");
                host.Execute("add (O)bratelio.COS.TakeoutBag");
                Hold(host, "(O)bratelio.COS.TakeoutBag");
                host.Execute("tick 1");
                Point cursor = new(33 * 64 - Game1.viewport.X + 32, 20 * 64 - Game1.viewport.Y + 32);
                Game1.setMousePositionRaw(cursor.X, cursor.Y);
                string file = Path.Combine(Directory.CreateTempSubdirectory("placement-").FullName, "frame.png");
                host.Execute($"screenshot {file}");

                using FileStream png = File.OpenRead(file);
                using Texture2D image = Texture2D.FromStream(Game1.graphics.GraphicsDevice, png);
                var pixel = new Color[1];
                image.GetData(0, new Rectangle(cursor.X, cursor.Y, 1, 1), pixel, 0, 1);
                Assert.True(pixel[0].R > pixel[0].G, $"outline colour {pixel[0]}");
            }
            finally
            {
                for (int i = 0; i < inventory.Count; i++)
                    Game1.player.Items[i] = inventory[i];
            }
        });
    }

    /// <summary>
    /// Objects the player placed around the store's entrance leave customers one way in: down over the exit
    /// tile and round. A customer walks over it to the shelf and takes an item; the mod alone warps its
    /// customers, so the path's step onto the exit does not put them out of the store (handleWarps prefix).
    /// </summary>
    [Fact]
    public void ACustomerWhoseWayInRunsOverTheExitTileReachesTheShelf()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            List<Item> inventory = Game1.player.Items.ToList();
            var funnel = new[] { new Vector2(5, 10), new Vector2(7, 10), new Vector2(6, 9), new Vector2(5, 11), new Vector2(7, 11) };
            var placedBefore = TestStore.Shed.objects.Keys.ToHashSet();
            try
            {
                TestStore.OpenStockedStore(host);
                // Customers come in at (6, 10), one tile above the exit (6, 12).
                host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 11 11");
                host.Execute("add (O)390 5");
                Hold(host, "(O)390");
                foreach (Vector2 tile in funnel)
                {
                    host.Execute($"place {tile.X} {tile.Y}");
                    Assert.True(TestStore.Shed.objects.ContainsKey(tile));
                }

                for (int i = 0; i < 20 && !services.Save.Current.MirrorCustomers.Any(customer => customer.Cart.Count > 0); i++)
                    host.Execute("tick 300");
                Assert.Contains(services.Save.Current.MirrorCustomers, customer => customer.Cart.Count > 0);
            }
            finally
            {
                // The register, shelf and stones placed here are taken away, so later tests find free tiles in the shed.
                foreach (Vector2 tile in TestStore.Shed.objects.Keys.Where(tile => !placedBefore.Contains(tile)).ToList())
                    TestStore.Shed.objects.Remove(tile);
                host.Execute("cos_customer_reset");
                for (int i = 0; i < inventory.Count; i++)
                    Game1.player.Items[i] = inventory[i];
            }
        });
    }
}
