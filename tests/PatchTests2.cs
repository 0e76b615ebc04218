using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>
/// More of the mod's patches of the game: the category a poster's tooltip shows, and one item taken from a
/// stack that holds batches with different value tags.
/// </summary>
public class PatchTests2
{
    private static bool Carries(Item? item, string tag) => item is not null && item.modData.Values.Any(value => value.Contains(tag));

    private static int Slot(string itemId) => Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == itemId);

    /// <summary>Runs the body and gives the player back the inventory they had, so later tests find their free slots.</summary>
    private static void KeepingInventory(Action body)
    {
        List<Item> before = Game1.player.Items.ToList();
        try
        {
            body();
        }
        finally
        {
            for (int i = 0; i < before.Count; i++)
                Game1.player.Items[i] = before[i];
        }
    }

    private static void Drop(string itemId)
    {
        for (int i = 0; i < Game1.player.Items.Count; i++)
        {
            if (Game1.player.Items[i]?.QualifiedItemId == itemId)
                Game1.player.Items[i] = null!;
        }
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
                .Select(t => new Microsoft.Xna.Framework.Vector2(t.Item1, t.Item2)).First(t => !Game1.currentLocation.objects.ContainsKey(t));
            host.Execute($"place {tile.X} {tile.Y}");
            var placed = Game1.currentLocation.objects[tile];
            Assert.Equal(2, bag.Stack);
            Assert.True(Carries(placed, "organic"));
            Assert.False(StoreService.IsStorageBag(placed));
            Game1.currentLocation.objects.Remove(tile);
        }));
    }
}
