/*
 * Tests StoreService's market rules in the running game: how a new day resets batch prices by
 * their band, how a supplier package is paid and delivered as a chest or into a warehouse chest,
 * how a sold cart updates sales stats and the day's demand, how a vegetable's demand share follows
 * its rank, and that the starter command gives one of each item. Most tests build their state with
 * TestStore helpers and read it back from SaveData and the progression scopes.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Objects;
using Xunit;

namespace Tests;

/// <summary>Rules of StoreService.Market: the day's prices, supplier packages, sold carts and the starter kit.</summary>
public class StoreMarketRuleTests
{
    private static StoreService Store => ServiceHub.Active!.Store;

    /// <summary>
    /// Each call places a new wooden shelf with 3 parsnips and sets its single batch's market and
    /// custom price to known values, so the next day's change is visible.
    /// </summary>
    private static ShelfStockBatchState StockedBatch(Host host, PriceBand band, int customPrice)
    {
        ShelfState shelf = TestStore.Place(host, "WoodenShelf");
        TestStore.License("vegetable_sales", held: true);
        Assert.True(Store.TryStockShelfFromHeldItem(shelf, ServiceHub.Active!.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 3)!));
        ShelfStockBatchState batch = Store.GetShelfSlot(shelf).Batches.Single();
        batch.Price.Band = band;
        batch.Price.MarketPrice = 1;
        batch.Price.CustomPrice = customPrice;
        return batch;
    }

    /// <summary>
    /// Sums the stacks of every inventory slot holding that item; empty slots are skipped.
    /// </summary>
    private static int Carried(string qualifiedItemId) =>
        Game1.player.Items.Where(item => item?.QualifiedItemId == qualifiedItemId).Sum(item => item!.Stack);

    [Fact]
    public void ANewDayGivesShelvesItsMarketPriceAndKeepsACustomPrice()
    {
        GameThread.Run(host =>
        {
            ShelfStockBatchState market = StockedBatch(host, PriceBand.Market, 1);
            ShelfStockBatchState custom = StockedBatch(host, PriceBand.Premium, 999);

            // The day's end sets today's price. A Market batch takes it as both its market and
            // custom price. A Premium batch takes only the market price and keeps its custom 999.
            // Today's price must also be above the 1 set earlier, so a price left unchanged cannot
            // pass.
            host.Execute("day");

            int today = Store.GetCurrentShelfMarketPrice(market);
            Assert.True(today > 1);
            Assert.Equal((today, today), (market.Price.MarketPrice, market.Price.CustomPrice));
            Assert.Equal((today, 999), (custom.Price.MarketPrice, custom.Price.CustomPrice));
        });
    }

    [Fact]
    public void ASupplierPackageIsBookedOnceArrivesTheNextDayAndOpensIntoTheInventory()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            // The package is charged to the progression of the player that the current player
            // resolves to as owner.
            ProgressionState progress = services.ProgressScopes.GetForPlayerId(services.Economy.ResolveOwnerPlayerId(Game1.player.UniqueMultiplayerID));
            progress.DailyRevenue = 0;
            services.Store.SetSupplierPerk("farm_supplier", "bogo", 0);
            int money = Game1.player.Money;

            // Booking does not touch the wallet: the 100 goes against the day's revenue, and the
            // booking returns 1.
            Assert.Equal(1, Store.PurchaseStockPackage(services.Data.Items["parsnip"], 5, 20, 35, "farm_supplier", Array.Empty<string>()));
            Assert.Equal((money, -100), (Game1.player.Money, progress.DailyRevenue));
            PendingDeliveryPackageState pending = services.Save.Current.PendingDeliveryPackages.Last();
            // Delivering on the booking day leaves the package pending; it arrives with the day's
            // change.
            Store.DeliverPendingDeliveryPackages();
            Assert.Contains(pending, services.Save.Current.PendingDeliveryPackages);

            // After the day, the 100 has come out of the wallet and the day's revenue is back to
            // 0; the package has become a chest at its recorded tile.
            host.Execute("day");
            Assert.Equal((money - 100, 0), (Game1.player.Money, progress.DailyRevenue));
            Assert.DoesNotContain(pending, services.Save.Current.PendingDeliveryPackages);
            DeliveryPackageState package = services.Save.Current.DeliveryPackages.Single(candidate => candidate.Id == pending.Id);
            GameLocation location = Game1.getLocationFromName(package.LocationName)!;
            var chest = (Chest)location.objects[new(package.TileX, package.TileY)];

            int parsnips = Carried("(O)24");
            // Opening the chest adds the 5 parsnips to the inventory, removes the package record
            // and the chest, and changes no money.
            Assert.True(Store.TryOpenCosDeliveryPackage(chest, Game1.player));
            Assert.Equal(parsnips + 5, Carried("(O)24"));
            Assert.DoesNotContain(package, services.Save.Current.DeliveryPackages);
            Assert.False(location.objects.ContainsKey(new(package.TileX, package.TileY)));
            Assert.Equal((money - 100, 0), (Game1.player.Money, progress.DailyRevenue));
        });
    }

    /// <summary>
    /// While a shop pet at welfare level 2 (a staff rest area) works, purchased stock is put into the warehouse chest
    /// of the store it is delivered to; without it, the stock arrives as a package.
    /// </summary>
    [Fact]
    public void PurchasedStockGoesIntoTheWarehouseWhileALevelTwoShopPetWorks()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            SaveData save = services.Save.Current;
            GameLocation store = TestStore.Shed;
            // A branch for the shed, inserted first in the list, with the first free branch
            // number, so deliveries there go to this store.
            var branch = new StoreBranchState { LocationName = store.NameOrUniqueName, BranchNumber = Store.GetFirstAvailableBranchNumber() };
            // The first tile with no object, scanning y from 1 to 8 and x from 1 to 8 along each
            // row; First throws if all 64 tiles are taken.
            var tile = Enumerable.Range(1, 8).SelectMany(y => Enumerable.Range(1, 8).Select(x => new Microsoft.Xna.Framework.Vector2(x, y)))
                .First(candidate => !store.objects.ContainsKey(candidate));
            var warehouse = new Chest(true, tile);
            // Hired the day before with a five-day contract, so the pet is working today.
            var pet = new EmployeeState { Id = "warehouse-test-pet", Kind = "Pet", Role = "pet_manager", HiredDay = Game1.Date.TotalDays - 1, ContractDays = 5 };
            var staff = services.ProgressScopes.GetForViewer().Employees;
            var areas = new List<StoreAreaState>();
            int packages = save.DeliveryPackages.Count;
            services.Store.SetSupplierPerk("farm_supplier", "bogo", 0);
            // Books a package and sets it due today, so the next DeliverPendingDeliveryPackages
            // delivers it without a day passing.
            PendingDeliveryPackageState Bought(int quantity)
            {
                Assert.Equal(1, Store.PurchaseStockPackage(services.Data.Items["parsnip"], quantity, 20, 35, "farm_supplier", Array.Empty<string>()));
                PendingDeliveryPackageState pending = save.PendingDeliveryPackages.Last();
                Assert.Equal(store.NameOrUniqueName, pending.LocationName);
                pending.DueDay = Game1.Date.TotalDays;
                return pending;
            }

            try
            {
                save.StoreBranches.Insert(0, branch);
                store.objects[tile] = warehouse;
                // The staff rest area and the warehouse area both cover the chest's one tile.
                areas.AddRange(new[] { EmployeeService.StaffRestAreaGroupId, EmployeeService.WarehouseAreaGroupId }
                    .Select(group => Store.AddStoreArea(store.NameOrUniqueName, new((int)tile.X, (int)tile.Y, 1, 1), group)));
                staff.Add(pet);
                // While the pet works, the 5 parsnips go into the warehouse chest and no package
                // is added.
                Bought(5);
                Store.DeliverPendingDeliveryPackages();
                Assert.Equal(5, warehouse.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item!.Stack));
                Assert.Equal(packages, save.DeliveryPackages.Count);

                staff.Remove(pet);
                // Without the pet, the chest stays at 5 and the 2 parsnips arrive as a package of
                // their own.
                PendingDeliveryPackageState second = Bought(2);
                Store.DeliverPendingDeliveryPackages();
                Assert.Equal(5, warehouse.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item!.Stack));
                Assert.Equal(2, Assert.Single(save.DeliveryPackages, package => package.Id == second.Id).Quantity);
            }
            finally
            {
                staff.Remove(pet);
                save.StoreAreas.RemoveAll(areas.Contains);
                save.StoreBranches.Remove(branch);
                store.objects.Remove(tile);
                // Packages this test added are those past the starting count; ToList copies them
                // first, because removing from a list while enumerating it throws.
                foreach (DeliveryPackageState left in save.DeliveryPackages.Skip(packages).ToList())
                {
                    Game1.getLocationFromName(left.LocationName)?.objects.Remove(new(left.TileX, left.TileY));
                    save.DeliveryPackages.Remove(left);
                }
            }
        });
    }

    [Fact]
    public void ASoldCartCountsItsGoodsUsesUpDemandAndCountsTheRestAsOverDemand()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            long owner = services.Economy.ResolveOwnerPlayerId(Game1.player.UniqueMultiplayerID);
            var stats = services.ProgressScopes.GetForPlayerId(owner).ProductSalesStats;
            // A first sale of one parsnip makes sure the parsnip's sales stat and today's market
            // state exist, so Single below finds them.
            Store.RecordSoldCartItems(new[] { new CustomerCartItem { ItemId = "parsnip", Quantity = 1 } }, owner);
            int sold = stats.Single(stat => stat.ItemId == "parsnip").QuantitySold;
            DailyMarketState market = services.Save.Current.DailyMarketStates.Single(state => state.Day == Game1.Date.TotalDays && state.ItemId == "parsnip");
            market.MarketDemand = 3;
            int overDemand = market.OverDemandSales;

            // With demand at 3, a cart of 5 parsnips plus a service-fee line of 7 counts only the
            // 5 as sold. It uses the 3 of demand up to 0 and adds the remaining 2 to over-demand.
            Store.RecordSoldCartItems(new[]
            {
                new CustomerCartItem { ItemId = "parsnip", Quantity = 5 },
                new CustomerCartItem { ItemId = "parsnip", Quantity = 7, IsServiceFee = true },
            }, owner);

            Assert.Equal(sold + 5, stats.Single(stat => stat.ItemId == "parsnip").QuantitySold);
            Assert.Equal((0, overDemand + 2), (market.MarketDemand, market.OverDemandSales));
        });
    }

    [Fact]
    public void AVegetableHasItsOwnShareOfTheFamilysDemandWeightedByItsRank()
    {
        GameThread.Run(host =>
        {
            var items = ServiceHub.Active!.Data.Items;
            DailyMarketFamilyState family = Store.GetOrCreateDailyMarketFamilyState(items["parsnip"]);
            DailyMarketItemDemandState? parsnip = Store.GetOrCreateDailyMarketItemDemandState(items["parsnip"]);
            DailyMarketItemDemandState? dandelion = Store.GetOrCreateDailyMarketItemDemandState(items["dandelion"]);

            Assert.Equal(("vegetable", "vegetable", "vegetable"), (family.FamilyId, parsnip?.FamilyId, dandelion?.FamilyId));
            // Same price weight; the dandelion ranks first by id, the parsnip second: 1 / 2^concentration.
            Assert.Equal(MathF.Pow(2, -Store.GetMarketConfig().Distribution.DetailDemandConcentration), parsnip!.DemandWeight / dandelion!.DemandWeight, 3);
        });
    }

    [Fact]
    public void TheStarterKitGivesOneRegisterAndOneShelfHoweverOftenItIsAskedFor()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            // Placed shelves are set aside while the command runs and put back at the front of the
            // list in the finally block.
            var placed = services.Save.Current.Shelves.ToList();
            services.Save.Current.Shelves.Clear();
            try
            {
                // Registers and wooden shelves already carried are removed, so the count of 1 each
                // comes from the command alone.
                for (int i = 0; i < Game1.player.Items.Count; i++)
                    if (Game1.player.Items[i]?.QualifiedItemId is "(BC)bratelio.COS.CashRegister" or "(BC)bratelio.COS.WoodenShelf")
                        Game1.player.Items[i] = null!;

                // Run twice; the second run must add nothing.
                host.Execute("cos_starter");
                host.Execute("cos_starter");

                Assert.Equal((1, 1), (Carried("(BC)bratelio.COS.CashRegister"), Carried("(BC)bratelio.COS.WoodenShelf")));
            }
            finally
            {
                services.Save.Current.Shelves.InsertRange(0, placed);
            }
        });
    }
}
