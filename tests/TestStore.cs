using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>Set-up through the host's lines: the player in the shed, a fixture placed on a free tile.</summary>
internal static class TestStore
{
    public static GameLocation Shed => StandInWorld.StoreBuilding.indoors.Value!;

    /// <summary>Puts the fixture (a big craftable of the mod) in the shed as the player places it, and returns its shelf.</summary>
    public static ShelfState Place(Host host, string bigCraftable)
    {
        host.Execute($"warp {Shed.NameOrUniqueName} 6 11");
        host.Execute($"add (BC)bratelio.COS.{bigCraftable}");
        host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == $"(BC)bratelio.COS.{bigCraftable}")}");
        int count = Shed.objects.Count();
        for (int y = 1; y < 10; y += 2)
        {
            for (int x = 1; x < 12; x += 3)
            {
                host.Execute($"place {x} {y}");
                if (Shed.objects.Count() > count)
                    return ServiceHub.Active!.Save.Current.Shelves.Last(shelf => shelf.LocationName == Shed.NameOrUniqueName && shelf.TileX == x && shelf.TileY == y);
            }
        }
        throw new InvalidOperationException($"no free tile in the shed for {bigCraftable}");
    }

    /// <summary>Runs the body, then takes away what it placed in the shed (with its shelves' stock) and the customers it brought, so later tests find free tiles.</summary>
    public static void KeepingShed(Host host, Action body)
    {
        var placedBefore = Shed.objects.Keys.ToHashSet();
        try
        {
            body();
        }
        finally
        {
            foreach (var tile in Shed.objects.Keys.Where(tile => !placedBefore.Contains(tile)).ToList())
            {
                Shed.objects.Remove(tile);
                ServiceHub.Active!.Save.Current.Shelves.RemoveAll(shelf => shelf.LocationName == Shed.NameOrUniqueName && shelf.TileX == (int)tile.X && shelf.TileY == (int)tile.Y);
            }
            host.Execute("cos_customer_reset");
        }
    }

    /// <summary>Places a fixture of the mod on the first free tile of the farm house, as the player does.</summary>
    public static void PlaceInFarmHouse(Host host, string bigCraftable)
    {
        host.Execute("warp FarmHouse 6 10");
        host.Execute($"add (BC)bratelio.COS.{bigCraftable}");
        host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == $"(BC)bratelio.COS.{bigCraftable}")}");
        int count = Game1.currentLocation.objects.Count();
        for (int y = 2; y < 9 && Game1.currentLocation.objects.Count() == count; y += 2)
            for (int x = 1; x < 11 && Game1.currentLocation.objects.Count() == count; x += 3)
                host.Execute($"place {x} {y}");
        Assert.True(Game1.currentLocation.objects.Count() > count, $"{bigCraftable} not placed in the farm house");
    }

    /// <summary>Grants or takes away a business license of the player.</summary>
    public static void License(string licenseId, bool held)
    {
        var unlocked = ServiceHub.Active!.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds;
        unlocked.RemoveAll(id => id.Equals(licenseId, StringComparison.OrdinalIgnoreCase));
        if (held)
            unlocked.Add(licenseId);
    }

    /// <summary>
    /// Opens the shed's store with a register and a shelf of parsnips (or other stock), the villagers invited, at 9:00;
    /// returns the shelf.
    /// </summary>
    public static ShelfState OpenStockedStore(Host host, string shelfFixture = "WoodenShelf", string itemId = "parsnip", int count = 10)
    {
        ServiceHub services = ServiceHub.Active!;
        // Customers and open takeout orders other tests left behind would hold the villagers.
        host.Execute("cos_customer_reset");
        foreach (TakeoutOrderState left in services.Save.Current.TakeoutOrders.Where(o => o.Status is TakeoutOrderStatus.Active or TakeoutOrderStatus.Offered))
            left.Status = TakeoutOrderStatus.Failed;
        Place(host, "CashRegister");
        ShelfState shelf = Place(host, shelfFixture);
        services.Store.UnlockBusinessLicense("vegetable_sales");
        CosItemDef item = services.Data.Items[itemId];
        Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, item, ItemRegistry.Create(item.QualifiedItemId, count)!));
        host.Execute("cos_customer_invite_all");
        // Customers arrive on their own (the customer debug commands pause that).
        services.Save.Current.CustomerAutoSpawnPaused = false;
        host.Execute("time 900");
        if (!services.Store.IsStoreOpenInLocation(Shed.NameOrUniqueName))
            services.Store.ToggleOpenForCurrentLocation();
        Assert.True(services.Store.IsStoreOpenInLocation(Shed.NameOrUniqueName));
        return shelf;
    }
}
