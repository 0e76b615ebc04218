/*
 * Runs the live mod through the game thread to check how promotion slots, contract objectives and
 * exhibition fees feed into customer traffic, prices, progress and the ledger. Each test copies
 * the progress lists or values it changes and restores them in finally, so later tests start from
 * the same state.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>The promotion window, contract objectives and exhibit fees, as the running mod joins them.</summary>
public class PromotionContractExhibitTests
{
    [Fact]
    public void ADiscountedItemInThePromotionWindowRaisesTrafficAndSellsAtTheSlotsPrice()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            // The parsnip goes into the discount slot outside the shed guard, so it is taken back
            // out explicitly in the finally block below.
            Assert.True(services.Promotions.TryPlacePickedItem("slot_discount", ItemRegistry.Create("(O)24")));
            PromotionWindowSlotState slot = services.Promotions.GetSlots().Single(candidate => candidate.SlotId == "slot_discount");
            TestInventory.KeepingInventory(() => TestStore.KeepingShed(host, () =>
            {
                try
                {
                    // The placed parsnip takes effect the next day, while parsnips are on a shelf.
                    host.Execute("day");
                    TestStore.OpenStockedStore(host);
                    // Traffic is read twice, once with the promoted item and once with it briefly
                    // removed, so the only difference between the two scores is the promotion.
                    int promoted = services.Customers.GetCustomerTrafficUiSnapshot().Traffic.FinalScore;
                    PromotionalItemSnapshot active = slot.ActiveItem!;
                    slot.ActiveItem = null;
                    int plain = services.Customers.GetCustomerTrafficUiSnapshot().Traffic.FinalScore;
                    slot.ActiveItem = active;
                    Assert.True(promoted > plain, $"traffic {promoted} with the discount, {plain} without");

                    CustomerCartItem? line = null;
                    // This polls up to 40 times, 300 ticks each, until any customer's cart holds a
                    // parsnip.
                    for (int i = 0; i < 40 && line is null; i++)
                    {
                        host.Execute("tick 300");
                        line = services.Save.Current.MirrorCustomers.SelectMany(customer => customer.Cart).FirstOrDefault(item => item.ItemId == "parsnip");
                    }

                    Assert.NotNull(line);
                    // "Sold at 80%" of the shelf's price.
                    Assert.Equal((int)MathF.Round(line!.BaseUnitPrice * 0.8f), line.UnitPrice);
                }
                finally
                {
                    services.Promotions.TryTakeItem("slot_discount");
                    // The slot's active item is also cleared directly, because the placed parsnip
                    // only became active after the day passed.
                    slot.ActiveItem = null;
                }
            }));
        });
    }

    [Fact]
    public void StockingAShelfMovesAnAcceptedStockingObjectiveByTheUnitsStocked()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            ProgressionState progress = services.ProgressScopes.GetForViewer();
            // Copies are kept so the finally block can restore both lists by reassigning them,
            // whatever the test added.
            List<ContractState> contracts = progress.ContractStates.ToList();
            List<string> suppliers = progress.UnlockedSupplierShopIds.ToList();
            TestStore.KeepingShed(host, () =>
            {
                try
                {
                    progress.UnlockedSupplierShopIds.Add("farm_supplier");
                    // First throws if no offered contract has a product_stock objective, so the
                    // test depends on the unlocked supplier producing one.
                    ContractState contract = services.Contracts.GetContracts().First(candidate => candidate.Objectives.Any(objective => objective.Type == "product_stock"));
                    Assert.True(services.Contracts.SelectContract(contract.ContractId));
                    ContractObjectiveState stocking = contract.Objectives.Single(objective => objective.Type == "product_stock");

                    ShelfState shelf = TestStore.Place(host, "WoodenShelf");
                    Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, services.Data.Items["parsnip"], ItemRegistry.Create("(O)24", 5)!));

                    // Five parsnips stocked move the objective by five, one per unit.
                    Assert.Equal(5, stocking.Progress);
                }
                finally
                {
                    progress.ContractStates = contracts;
                    progress.UnlockedSupplierShopIds = suppliers;
                }
            });
        });
    }

    [Fact]
    public void APosterObjectiveOfferedToTheFruitOrFishGroupNeverNamesTheGrandOpeningPosterWhichNoRuleTriggers()
    {
        GameThread.Run(_ =>
        {
            ServiceHub services = ServiceHub.Active!;
            ProgressionState progress = services.ProgressScopes.GetForViewer();
            List<ContractState> contracts = progress.ContractStates.ToList();
            List<string> suppliers = progress.UnlockedSupplierShopIds.ToList();
            List<string> licenses = progress.UnlockedBusinessLicenseIds.ToList();
            try
            {
                // Starting from no contracts, with only the orchard and harbor suppliers and the
                // fruit and seafood licenses, keeps the offers within the fruit and fish group.
                progress.ContractStates = new List<ContractState>();
                progress.UnlockedSupplierShopIds = new List<string> { "orchard_supplier", "harbor_supplier" };
                progress.UnlockedBusinessLicenseIds.AddRange(new[] { "fruit_sales", "seafood_sales" });
                var posters = new List<string>();
                // Each pass records the poster objectives on offer and then rerolls one slot,
                // cycling through the slots in turn, for 60 rerolls in all.
                for (int refresh = 0; refresh < 60; refresh++)
                {
                    posters.AddRange(services.Contracts.GetContracts().SelectMany(contract => contract.Objectives)
                        .Where(objective => objective.Type == "poster_trigger").Select(objective => objective.PosterId));
                    services.Contracts.RefreshSlot(refresh % ContractService.ContractSlots);
                }

                // A non-empty list shows that poster objectives were offered at all, so the
                // exclusion check below means something.
                Assert.NotEmpty(posters);
                Assert.DoesNotContain("grand-opening", posters);
            }
            finally
            {
                progress.ContractStates = contracts;
                progress.UnlockedSupplierShopIds = suppliers;
                progress.UnlockedBusinessLicenseIds = licenses;
            }
        });
    }

    [Fact]
    public void AnExhibitVisitPaysAQuarterOfThePriceAndAnOldArtifactATipForEachDecadeOfItsAge()
    {
        GameThread.Run(_ =>
        {
            ServiceHub services = ServiceHub.Active!;
            CosItemDef doll = services.Data.Items["ancient_doll"];
            // Each exhibit is a single doll priced at 100, with its age given through the
            // item_age_years value tag.
            ShelfStockBatchState Exhibit(int ageYears) => new()
            {
                ItemId = doll.Id,
                Quantity = 1,
                Price = new PriceState { CustomPrice = 100 },
                ValueTagData = new Dictionary<string, string> { ["item_age_years"] = ageYears.ToString() }
            };

            string shed = TestStore.Shed.NameOrUniqueName;
            // At 9 years the fee is a quarter of 100, which is 25, with no tip because there is no
            // whole decade; at 59 years the doll has five decades, adding 5 × 100 = 500.
            Assert.Equal((25, 0), services.Store.GetExhibitionVisitFeeBreakdown(Exhibit(9), doll, shed));
            Assert.Equal((25, 500), services.Store.GetExhibitionVisitFeeBreakdown(Exhibit(59), doll, shed));
        });
    }

    [Fact]
    public void AVisitorOfTheAntiqueShopsExhibitionPaysTheExhibitsFee()
    {
        (ShelfStockBatchState doll, int fee) = Visit("antique_exhibit_customer", "antique_sales", "ancient_doll", doll => doll.ValueTagData["item_age_years"] = "59");
        // A quarter of the shelf's price rounded up, and 100 for each of the doll's five whole decades.
        Assert.Equal((doll.Price.CustomPrice + 3) / 4 + 500, fee);
    }

    [Fact]
    public void AMineralShopsVisitorComesToSeeAMineralAloneAndPaysAQuarterOfItsPrice()
    {
        (ShelfStockBatchState amethyst, int fee) = Visit("mineral_exhibit_customer", "mineral_sales", "amethyst", _ => { });
        // With no age tip, the fee is just the quarter rounded up; for example, a price of 101
        // gives (101 + 3) / 4 = 26.
        Assert.Equal((amethyst.Price.CustomPrice + 3) / 4, fee);
    }

    /// <summary>
    /// The shed's store open with a register and an exhibition shelf showing one of the item, under the license; the
    /// archetype's visitors come first. Returns the exhibit and what the first visitor who saw it paid.
    /// </summary>
    private static (ShelfStockBatchState Exhibit, int Fee) Visit(string archetypeId, string licenseId, string itemId, Action<ShelfStockBatchState> prepare)
    {
        (ShelfStockBatchState, int) result = default;
        // The lambda returns nothing, so the exhibit and fee are stored in an outer variable and
        // returned after the run.
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            CustomerArchetypeDef visitor = services.Data.CustomerArchetypes[archetypeId];
            ProgressionState progress = services.ProgressScopes.GetForViewer();
            List<string> licenses = progress.UnlockedBusinessLicenseIds.ToList();
            // The archetype's weight is saved here and restored in finally, because it is raised
            // to 1000 below so that its visitors come first.
            float weight = visitor.Weight;
            try
            {
                // Customers are reset first so that no earlier visitor can be the one found below.
                host.Execute("cos_customer_reset");
                TestStore.License(licenseId, held: true);
                TestStore.Place(host, "CashRegister");
                ShelfState shelf = TestStore.Place(host, "ExhibitionShelf");
                CosItemDef item = services.Data.Items[itemId];
                Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, item, ItemRegistry.Create(item.QualifiedItemId)!));
                ShelfStockBatchState exhibit = services.Store.GetShelfSlot(shelf).Batches.Single();
                prepare(exhibit);
                visitor.Weight = 1000;
                host.Execute("cos_customer_invite_all");
                services.Save.Current.CustomerAutoSpawnPaused = false;
                host.Execute("time 900");
                // The open state is a toggle, so it is switched only when the store is still
                // closed.
                if (!services.Store.IsStoreOpenInLocation(shelf.LocationName))
                    services.Store.ToggleOpenForCurrentLocation();

                // Counting the ledger entries first means only entries made during this visit are
                // searched.
                int entries = progress.Ledger.Count;
                MirrorCustomerState? paid = null;
                for (int i = 0; i < 40 && paid is null; i++)
                {
                    host.Execute("tick 300");
                    // The completed-visit flag marks the visitor who finished seeing the exhibit,
                    // and both exhibit tests rely on it.
                    paid = services.Save.Current.MirrorCustomers.FirstOrDefault(c => c.Memory?.Flags.Contains("antique-visit-completed") == true);
                }
                // On failure, the message lists each customer's name, order template, phase and
                // last decision reason.
                Assert.True(paid is not null, string.Join(", ", services.Save.Current.MirrorCustomers.Select(c => $"{c.RealNpcName} {c.Order?.TemplateId} {c.Phase} {c.LastDecisionReason}")));
                // Single throws unless exactly one new ledger entry names this visitor, so a
                // double charge would also fail the test.
                result = (exhibit, progress.Ledger.Skip(entries).Single(entry => entry.DetailValue == paid!.DisplayName).Amount);
            }
            finally
            {
                visitor.Weight = weight;
                progress.UnlockedBusinessLicenseIds = licenses;
            }
        }));
        return result;
    }
}
