using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// More of the mod's patches of the game: the category a poster's tooltip shows, and one unit taken from a
/// stack that holds batches with different value tags (placed, attached to a rod), and such a stack put in a chest.
/// </summary>
public class PatchTests2
{
    /// <summary>Places a chest on a free tile of the farm and opens it as the player does; returns it.</summary>
    private static Chest OpenChest(Host host)
    {
        host.Execute("warp Farm 60 24");
        host.Execute("add (BC)130");
        host.Execute($"select {Slot("(BC)130")}");
        Vector2 tile = new[] { (58, 22), (60, 22), (62, 22), (58, 20), (58, 18), (56, 18) }
            .Select(t => new Vector2(t.Item1, t.Item2)).First(t => !Game1.currentLocation.objects.ContainsKey(t));
        host.Execute($"place {tile.X} {tile.Y}");
        host.Execute($"action {tile.X} {tile.Y}");
        return (Chest)Game1.currentLocation.objects[tile];
    }

    /// <summary>Closes the chest menu and takes the chest away.</summary>
    private static void CloseChest(Chest chest)
    {
        Game1.activeClickableMenu = null;
        Game1.currentLocation.objects.Remove(chest.TileLocation);
    }

    /// <summary>The tooltip's category line and its colour are the poster's rarity (getCategoryName/Color patches).</summary>
    [Fact]
    public void APostersTooltipShowsItsRarityAsItsCategory()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            host.Execute("cos_poster give grand-opening");
            var poster = (StardewValley.Object)Game1.player.Items.First(item => item?.QualifiedItemId == "(O)bratelio.COS.Poster.grand-opening")!;
            Assert.True(ServiceHub.Active!.Posters.TryGetPosterCategoryLabel(poster, out string label, out var color));
            Assert.Equal(label, poster.getCategoryName());
            Assert.Equal(color, poster.getCategoryColor());
        }));
    }

    /// <summary>
    /// Placing takes one of the held stack (getOne): the placed jar is one of the front batch, with its tags and
    /// none of the stack's batch record, and the stack keeps the rest.
    /// </summary>
    [Fact]
    public void AJarPlacedFromAStackOfTaggedAndPlainJarsIsOneOfTheFrontBatch()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            ServiceHub services = ServiceHub.Active!;
            Drop("(BC)15");
            Item organic = ItemRegistry.Create("(BC)15", 2)!;
            services.Store.ApplyProcessValueTagToItem(organic, "organic");
            Game1.player.addItemToInventory(organic);
            Game1.player.addItemToInventory(ItemRegistry.Create("(BC)15", 1)!);
            Item bag = Assert.Single(Game1.player.Items, item => item?.QualifiedItemId == "(BC)15")!;
            Assert.True(StoreService.IsStorageBag(bag));

            host.Execute("warp Farm 60 24");
            host.Execute($"select {Slot("(BC)15")}");
            var tile = new[] { (58, 22), (60, 22), (62, 22), (58, 20), (58, 18), (56, 18) }
                .Select(t => new Vector2(t.Item1, t.Item2)).First(t => !Game1.currentLocation.objects.ContainsKey(t));
            host.Execute($"place {tile.X} {tile.Y}");
            var placed = Game1.currentLocation.objects[tile];
            Assert.Equal(2, bag.Stack);
            Assert.True(Carries(placed, "organic"));
            Assert.False(StoreService.IsStorageBag(placed));
            Game1.currentLocation.objects.Remove(tile);
        }));
    }

    /// <summary>
    /// A held stack right-clicked onto the rod in a chest menu (Tool.attach patch): the rod takes one unit, of the
    /// front batch, and the rest of the stack stays in hand.
    /// </summary>
    [Fact]
    public void ARodGivenAStackOfTaggedAndPlainParsnipsTakesOneOfTheFrontBatch()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Item bag = TaggedAndPlainParsnips();
            Game1.player.Items[Slot("(O)24")] = null!;
            Drop("(T)FishingRod");
            host.Execute("add (T)FishingRod");
            var rod = (FishingRod)Game1.player.Items[Slot("(T)FishingRod")];
            Chest chest = OpenChest(host);
            try
            {
                var menu = Assert.IsType<ItemGrabMenu>(Game1.activeClickableMenu);
                menu.heldItem = bag;
                int slot = Slot("(T)FishingRod");
                host.Execute($"press MouseRight {266 + 64 * (slot % 12)} {390 + 68 * (slot / 12)}");
                StardewValley.Object attached = Assert.Single(rod.attachments, item => item is not null)!;
                Assert.Equal(1, attached.Stack);
                Assert.True(Carries(attached, "organic"));
                Assert.False(StoreService.IsStorageBag(attached));
                Assert.Same(bag, menu.heldItem);
                Assert.Equal(4, bag.Stack);
            }
            finally
            {
                CloseChest(chest);
            }
        }));
    }

    /// <summary>A tagged stack clicked into a chest that holds plain parsnips joins their stack, keeping its tags (Chest.addItem patch).</summary>
    [Fact]
    public void ParsnipsMovedIntoAChestJoinItsParsnipsKeepingTheirTags()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            TaggedAndPlainParsnips();
            Chest chest = OpenChest(host);
            try
            {
                chest.Items.Clear();
                chest.Items.Add(ItemRegistry.Create("(O)24", 4)!);
                int slot = Slot("(O)24");
                host.Execute($"press MouseLeft {266 + 64 * (slot % 12)} {390 + 68 * (slot / 12)}");
                Item parsnips = Assert.Single(chest.Items, item => item is not null)!;
                Assert.Equal(9, parsnips.Stack);
                Assert.True(Carries(parsnips, "organic"));
            }
            finally
            {
                CloseChest(chest);
            }
        }));
    }
}
