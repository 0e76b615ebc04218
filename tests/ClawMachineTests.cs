using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>The claw machine: customers of an open store play a stocked one for its play price, once a visit.</summary>
public class ClawMachineTests
{
    /// <summary>
    /// Opens the stocked store and puts beside it a claw machine holding Fairy Dust (general goods: the
    /// store-opening license, held for the stocking only, so the customers still come for parsnips).
    /// </summary>
    private static ShelfState OpenStoreWithClawMachine(Host host, int prizes)
    {
        ServiceHub services = ServiceHub.Active!;
        TestStore.OpenStockedStore(host);
        ShelfState machine = TestStore.Place(host, "ClawMachine");
        Item dust = ItemRegistry.Create("(O)872", prizes)!;
        bool held = services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains("store_opening");
        TestStore.License("store_opening", true);
        Assert.True(services.Store.TryGetItemDefFromItem(dust, out CosItemDef? def));
        Assert.True(services.Store.TryStockShelfFromHeldItem(machine, def!, dust));
        TestStore.License("store_opening", held);
        return machine;
    }

    [Fact]
    public void ACustomerPlaysTheStockedClawMachineAndEachTryAddsThePlayPriceToTheDaysTakings()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            ShelfState machine = OpenStoreWithClawMachine(host, 10);
            int price = services.Store.GetClawMachinePlayPrice(machine);
            int takings = services.ProgressScopes.GetForViewer().DailyRevenue;

            for (int i = 0; i < 40 && !services.Save.Current.MirrorCustomers.Any(customer => customer.ClawPlayCount > 0); i++)
                host.Execute("tick 300");

            // No checkout is rung up, so the day's takings hold the plays alone.
            int plays = services.Save.Current.MirrorCustomers.Sum(customer => customer.ClawPlayCount);
            Assert.True(plays > 0, "no customer played the claw machine");
            Assert.Equal(takings + plays * price, services.ProgressScopes.GetForViewer().DailyRevenue);
        }));
    }

    [Fact]
    public void AfterItsClawMachineTurnTheCustomerShopsAndComesToTheRegisterWithoutPlayingAgain()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            // Parsnip buyers come (the prizes on the machine would also bring grocery buyers, who find nothing to buy).
            CustomerArchetypeDef buyer = services.Data.CustomerArchetypes["vegetable_customer"];
            float weight = buyer.Weight;
            buyer.Weight = 1000;
            MirrorCustomerState? done = null;
            try
            {
                OpenStoreWithClawMachine(host, 30);
                for (int i = 0; i < 80 && done is null; i++)
                {
                    host.Execute("tick 300");
                    done = services.Save.Current.MirrorCustomers.FirstOrDefault(customer =>
                        customer.Phase == MirrorCustomerPhase.WaitingForCheckout && customer.ClawPlayCount > 0 && customer.Cart.Any(item => item.ItemId == "parsnip"));
                }
            }
            finally
            {
                buyer.Weight = weight;
            }

            // One turn: it ends at a win or at the fifth miss.
            Assert.True(done is not null, string.Join(", ", services.Save.Current.MirrorCustomers.Select(c => $"{c.RealNpcName} {c.Phase} {c.LastDecisionReason} plays={c.ClawPlayCount} fails={c.ClawFailureCount} cart={c.Cart.Count} tried={c.TriedClawMachineAfterDemand} order={c.Order?.TemplateId}")));
            Assert.InRange(done.ClawPlayCount, 1, 5);
        }));
    }
}
