using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of the game's inventory flows, for stacks that hold batches with different value tags
/// (units used up from the front, a stack shipped or put down onto another, a delivery package opened), an
/// item whose one-day tag ran out coming into the backpack, and what the player is told of a received item.
/// </summary>
public class InventoryPatchTests
{
    /// <summary>Free farm tiles for what a test places.</summary>
    private static readonly (int X, int Y)[] FarmTiles = [(58, 22), (60, 22), (62, 22), (58, 20), (58, 18), (56, 18)];

    /// <summary>
    /// A unit put into a machine (ConsumeStack) and one given to a villager (reduceActiveItemByOne) are taken
    /// from the front of the stack: after two, the tagged batch is gone and what is left is plain.
    /// </summary>
    [Fact]
    public void UnitsUsedFromAStackOfTaggedThenPlainParsnipsAreTheTaggedOnes()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Vector2 tile = PlaceOnFarm(host, "(BC)15", FarmTiles).TileLocation;
            try
            {
                Item bag = TaggedAndPlainParsnips();
                host.Execute($"select {Slot("(O)24")}");
                host.Execute($"action {tile.X} {tile.Y}");
                Assert.Equal(4, bag.Stack);
                Assert.True(Carries(bag, "organic"));

                host.Execute("warp Town 28 33");
                host.Execute("tick 1");
                host.Execute("action 28 30");
                Assert.Equal(3, bag.Stack);
                Assert.False(Carries(bag, "organic"));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.dialogueUp = false;
                Game1.getFarm().objects.Remove(tile);
            }
        }));
    }

    /// <summary>
    /// What the player is told of items arriving in the backpack (OnItemReceived, DisplayName): a takeout bag
    /// arrives without a message, a cooked parsnip's message names it cooked.
    /// </summary>
    [Fact]
    public void ReceivedItemsAreAnnouncedByTheirNamesAndATakeoutBagSilently()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Game1.hudMessages.Clear();
            host.Execute("add (O)bratelio.COS.TakeoutBag");
            Assert.Empty(Game1.hudMessages);

            Assert.True(ServiceHub.Active!.Store.TryCreateCookedItem(ItemRegistry.Create("(O)24"), out var cooked));
            Game1.player.addItemToInventory(cooked!);
            Assert.Equal("Cooked Parsnip x1", Assert.Single(Game1.hudMessages).message);
            Game1.hudMessages.Clear();
        }));
    }

    /// <summary>
    /// A stack of tagged and plain parsnips shipped after plain ones joins them in the bin
    /// (addItemToThisInventoryList), keeping its tags.
    /// </summary>
    [Fact]
    public void ParsnipsShippedAfterPlainOnesJoinThemInTheBinKeepingTheirTags()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            IList<Item> bin = Game1.getFarm().getShippingBin(Game1.player);
            bin.Clear();
            try
            {
                Drop("(O)24");
                host.Execute("add (O)24 4");
                host.Execute($"select {Slot("(O)24")}");
                host.Execute("warp Farm 71 15");
                host.Execute("action 71 14");
                TaggedAndPlainParsnips();
                host.Execute($"select {Slot("(O)24")}");
                host.Execute("action 71 14");

                Item parsnips = Assert.Single(bin);
                Assert.Equal(9, parsnips.Stack);
                Assert.True(Carries(parsnips, "organic"));
            }
            finally
            {
                bin.Clear();
            }
        }));
    }

    /// <summary>
    /// A held stack of tagged and plain parsnips put down on a chest's slot of plain parsnips joins them
    /// (Utility.addItemToInventory), keeping its tags, instead of swapping with them.
    /// </summary>
    [Fact]
    public void ParsnipsPutDownOnAChestsParsnipsJoinThemKeepingTheirTags()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Item bag = TaggedAndPlainParsnips();
            Game1.player.Items[Slot("(O)24")] = null!;
            Vector2 tile = PlaceOnFarm(host, "(BC)130", FarmTiles).TileLocation;
            var chest = (Chest)Game1.currentLocation.objects[tile];
            chest.Items.Add(ItemRegistry.Create("(O)24", 4)!);
            host.Execute($"action {tile.X} {tile.Y}");
            try
            {
                var menu = Assert.IsType<ItemGrabMenu>(Game1.activeClickableMenu);
                menu.heldItem = bag;
                // The chest's slot 0 is at (266, 86) in the chest menu.
                host.Execute("press MouseLeft 266 86");
                Assert.Null(menu.heldItem);
                Item parsnips = Assert.Single(chest.Items, item => item is not null)!;
                Assert.Equal(9, parsnips.Stack);
                Assert.True(Carries(parsnips, "organic"));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.objects.Remove(tile);
            }
        }));
    }

    /// <summary>
    /// Parsnips made fresh and left in a chest overnight lose the one-day tag when they come into the backpack
    /// (Farmer.addItemToInventory); the backpack is empty, so no stack they could join does it for them.
    /// </summary>
    [Fact]
    public void FreshParsnipsTakenFromAChestTheNextDayArriveWithoutTheExpiredTag()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Vector2 tile = PlaceOnFarm(host, "(BC)130", FarmTiles).TileLocation;
            var chest = (Chest)Game1.currentLocation.objects[tile];
            Item fresh = ItemRegistry.Create("(O)24", 3)!;
            ServiceHub.Active!.Store.ApplyProcessValueTagToItem(fresh, "freshly_made");
            chest.Items.Add(fresh);
            host.Execute("day");
            for (int i = 0; i < Game1.player.Items.Count; i++)
                Game1.player.Items[i] = null!;
            host.Execute("warp Farm 60 24");
            host.Execute($"action {tile.X} {tile.Y}");
            try
            {
                host.Execute("press MouseLeft 266 86");
                Item parsnips = Assert.Single(Game1.player.Items, item => item is not null)!;
                Assert.Equal(3, parsnips.Stack);
                Assert.False(Carries(parsnips, "freshly_made"));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.objects.Remove(tile);
            }
        }));
    }

    /// <summary>An action on a delivered package opens it into the backpack (Chest.checkForAction), not as a chest.</summary>
    [Fact]
    public void ADeliveredPackageOpensIntoTheBackpack()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            ServiceHub services = ServiceHub.Active!;
            Drop("(O)bratelio.COS.Poster.grand-opening");
            services.Store.QueueContractPosterDelivery("grand-opening", "inventory-test");
            host.Execute("day");
            var package = services.Save.Current.DeliveryPackages.Last();
            host.Execute($"warp {package.LocationName} {package.TileX} {package.TileY + 1}");
            try
            {
                host.Execute($"action {package.TileX} {package.TileY}");
                Assert.Null(Game1.activeClickableMenu);
                Assert.True(Slot("(O)bratelio.COS.Poster.grand-opening") >= 0);
                Assert.DoesNotContain(package, services.Save.Current.DeliveryPackages);
            }
            finally
            {
                Game1.activeClickableMenu = null;
            }
        }));
    }
}
