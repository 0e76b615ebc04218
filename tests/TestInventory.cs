using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>
/// The player's inventory in the tests: items found, held, taken away and given back, placed on the farm, and a
/// stack of parsnips whose batches carry different value tags.
/// </summary>
internal static class TestInventory
{
    /// <summary>An item carries a tag of the mod: in its own data, or in a batch of its stack.</summary>
    public static bool Carries(Item? item, string tag) => item is not null && item.modData.Values.Any(value => value.Contains(tag));

    public static int Slot(string? itemId) => Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == itemId);

    public static Item? Find(string itemId) => Game1.player.Items.FirstOrDefault(item => item?.QualifiedItemId == itemId);

    public static void Hold(Host host, string? itemId) => host.Execute($"select {Slot(itemId)}");

    /// <summary>Takes every stack of the item out of the player's inventory, so what the test gains is the only one.</summary>
    public static void Drop(string itemId)
    {
        for (int i = 0; i < Game1.player.Items.Count; i++)
        {
            if (Game1.player.Items[i]?.QualifiedItemId == itemId)
                Game1.player.Items[i] = null!;
        }
    }

    /// <summary>Runs the body and gives the player back the inventory and held slot they had, so later tests find their free slots.</summary>
    public static void KeepingInventory(Action body)
    {
        List<Item> before = Game1.player.Items.ToList();
        int held = Game1.player.CurrentToolIndex;
        try
        {
            body();
        }
        finally
        {
            for (int i = 0; i < before.Count; i++)
                Game1.player.Items[i] = before[i];
            Game1.player.CurrentToolIndex = held;
        }
    }

    /// <summary>Places an item the player is given on the farm, on the first free tile of those given, and returns it.</summary>
    public static StardewValley.Object PlaceOnFarm(Host host, string itemId, params (int X, int Y)[] tiles)
    {
        host.Execute("warp Farm 60 24");
        host.Execute($"add {itemId}");
        Hold(host, itemId);
        foreach (var (x, y) in tiles)
        {
            if (!Game1.currentLocation.objects.ContainsKey(new(x, y)))
                host.Execute($"place {x} {y}");
            if (Game1.currentLocation.objects.TryGetValue(new(x, y), out var placed) && placed.QualifiedItemId == itemId)
                return placed;
        }
        throw new InvalidOperationException($"no free tile for {itemId}");
    }

    /// <summary>Gives the player one bag of parsnips: 2 tagged organic in front of 3 plain ones.</summary>
    public static Item TaggedAndPlainParsnips()
    {
        Drop("(O)24");
        Item organic = ItemRegistry.Create("(O)24", 2)!;
        ServiceHub.Active!.Store.ApplyProcessValueTagToItem(organic, "organic");
        Game1.player.addItemToInventory(organic);
        Game1.player.addItemToInventory(ItemRegistry.Create("(O)24", 3)!);
        Item bag = Assert.Single(Game1.player.Items, item => item?.QualifiedItemId == "(O)24")!;
        Assert.True(StoreService.IsStorageBag(bag));
        return bag;
    }
}
