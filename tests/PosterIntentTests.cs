using CommercializationOfStardewValley.Models;
using System.Reflection;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>A poster's forced intents queued after a purchase: the customer buys the add-ons before checking out.</summary>
public class PosterIntentTests
{
    /// <summary>Puts the poster up on a rack in the shed, as the player installs it.</summary>
    private static void PutUp(Host host, string posterId)
    {
        host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
        host.Execute("add (BC)bratelio.COS.PosterRackVariant1");
        Hold(host, "(BC)bratelio.COS.PosterRackVariant1");
        host.Execute("place 10 9");
        host.Execute($"cos_poster give {posterId}");
        Hold(host, $"(O)bratelio.COS.Poster.{posterId}");
        host.Execute("action 10 9");
    }

    [Fact]
    public void WithTheAppleADayPosterUpACustomerLeavingOneAppleOnTheShelfBuysItToo()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            bool fruitLicensed = services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains("fruit_sales");
            try
            {
                PutUp(host, "an-apple-a-day");
                Assert.Contains("an-apple-a-day", services.Posters.GetActivePosterIds());
                TestStore.License("fruit_sales", true);
                ShelfState shelf = TestStore.OpenStockedStore(host, "MixedGeneralShelf", "apricot", 4);
                // An accepted contract asks for the poster's effect once.
                var objective = new ContractObjectiveState { Type = "poster_trigger", PosterId = "an-apple-a-day", Required = 1 };
                services.ProgressScopes.GetForViewer().ContractStates.Add(new ContractState { ContractId = "poster-test", Status = "Active", AcceptedDay = Game1.Date.TotalDays, DeadlineDay = Game1.Date.TotalDays + 3, PosterId = "an-apple-a-day", Objectives = { objective } });

                // One apple goes on the shelf while a fruit buyer, the only one about, looks at an apricot (stocked
                // earlier, the buyer might have taken the apple itself; another fruit buyer might take it first).
                MirrorCustomerState? customer = null;
                for (int i = 0; i < 3000 && customer is null; i++)
                {
                    host.Execute("tick 10");
                    if (services.Save.Current.MirrorCustomers.Any(c => c.Phase == MirrorCustomerPhase.WaitingForCheckout && c.RegisterQueueIndex == 0))
                        host.Execute("press F6");
                    customer = services.Save.Current.MirrorCustomers.FirstOrDefault(c => c.Phase == MirrorCustomerPhase.InspectingShelf
                        && c.TargetShelfInstanceId == shelf.InstanceId && c.TargetItemId == "apricot"
                        && services.Save.Current.MirrorCustomers.All(other => other == c || other.Need.TargetCategory != CosItemCategory.Fruit));
                }
                Assert.NotNull(customer);
                // No more customers come, so none arriving takes the apple first.
                services.Save.Current.CustomerAutoSpawnPaused = true;
                Assert.True(services.Store.TryStockShelfFromHeldItem(shelf, services.Data.Items["apple"], ItemRegistry.Create("(O)613")!));

                // It buys its apricot, then the one apple left beside it (the others in front of it are rung up; F6 rings
                // the first at any register, so not once it waits first itself).
                bool First() => customer!.Phase == MirrorCustomerPhase.WaitingForCheckout && customer.RegisterQueueIndex == 0;
                for (int i = 0; i < 40 && !First(); i++)
                {
                    host.Execute("tick 300");
                    if (!First() && services.Save.Current.MirrorCustomers.Any(c => c != customer && c.Phase == MirrorCustomerPhase.WaitingForCheckout && c.RegisterQueueIndex == 0))
                        host.Execute("press F6");
                }
                Assert.Contains(customer!.Cart, item => item.ItemId == "apricot");
                Assert.Contains(customer.Cart, item => item.ItemId == "apple");
                Assert.Equal(0, shelf.Slots.Sum(slot => slot.Batches.Where(batch => batch.ItemId == "apple").Sum(batch => batch.Quantity)));
                Assert.Equal(1, services.Contracts.GetProgress(objective));

                // Rung up, the apple is on the receipt, and the day's takings the settlement pays out rise by both items.
                ProgressionState progress = services.ProgressScopes.GetForViewer();
                long takings = progress.DailyRevenue;
                int checkouts = progress.CheckoutSnapshots.Count;
                // F6 may ring one waiting first at another register, and the queues then move: it walks up again.
                bool Rung() => progress.CheckoutSnapshots.Skip(checkouts).Any(snapshot => snapshot.Items.Any(item => item.ItemId == "apple"));
                for (int i = 0; i < 20 && !Rung(); i++)
                    host.Execute(First() ? "press F6" : "tick 60");
                CheckoutSnapshotState receipt = progress.CheckoutSnapshots.Skip(checkouts).Last(snapshot => snapshot.Items.Any(item => item.ItemId == "apple"));
                Assert.True(receipt.Items.Single(item => item.ItemId == "apple").UnitPrice > 0);
                Assert.True(progress.DailyRevenue - takings >= receipt.Items.Sum(item => item.UnitPrice * item.Quantity));
            }
            finally
            {
                TestStore.License("fruit_sales", fruitLicensed);
                services.Save.Current.PosterRacks.RemoveAll(rack => rack.LocationName == TestStore.Shed.NameOrUniqueName);
                services.ProgressScopes.GetForViewer().ContractStates.RemoveAll(contract => contract.ContractId == "poster-test");
            }
        })));
    }

    [Fact]
    public void APosterPutUpOverAnotherGivesTheFirstBack()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            try
            {
                PutUp(host, "an-apple-a-day");
                host.Execute("cos_poster give fruit-basket-bundle");
                Hold(host, "(O)bratelio.COS.Poster.fruit-basket-bundle");
                host.Execute("action 10 9");
                Assert.Equal(["fruit-basket-bundle"], services.Posters.GetActivePosterIds());
                Assert.NotNull(Find("(O)bratelio.COS.Poster.an-apple-a-day"));
            }
            finally
            {
                services.Save.Current.PosterRacks.RemoveAll(rack => rack.LocationName == TestStore.Shed.NameOrUniqueName);
            }
        })));
    }

    /// <summary>
    /// The fruit basket poster takes a photo of the player holding a fruit (not a parsnip); put up, a customer buying
    /// that fruit buys two more fruit with it.
    /// </summary>
    [Fact]
    public void WithAnApricotPhotoOnTheFruitBasketPosterACustomerBuyingAnApricotBuysMoreFruit()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            bool fruitLicensed = services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains("fruit_sales");
            string[] Snap(string held)
            {
                host.Execute("warp Farm 60 20");
                host.Execute($"add {held}");
                Hold(host, held);
                host.Execute("cos_camera");
                var ok = (Rectangle)typeof(CameraCaptureMenu).GetField("okBounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Game1.activeClickableMenu)!;
                host.Execute($"press MouseLeft {ok.Center.X} {ok.Center.Y}");
                host.Execute("press Escape");
                host.Execute("tick 5");
                return services.Save.Current.Photos.Last().MatchedPosterIds.ToArray();
            }
            try
            {
                Assert.DoesNotContain("fruit-basket-bundle", Snap("(O)24"));
                Assert.Contains("fruit-basket-bundle", Snap("(O)634"));

                PutUp(host, "fruit-basket-bundle");
                TestStore.License("fruit_sales", true);
                TestStore.OpenStockedStore(host, "WoodenShelf", "apricot", 24);

                // A fruit buyer's apricot brings two more fruit: its cart (or its receipt, once rung up) holds three or more.
                ProgressionState progress = services.ProgressScopes.GetForViewer();
                int checkouts = progress.CheckoutSnapshots.Count;
                int Fruit(IEnumerable<(string ItemId, int Quantity)> items) => items.Where(item => services.Data.Items.TryGetValue(item.ItemId, out CosItemDef? def) && def.Category == CosItemCategory.Fruit).Sum(item => item.Quantity);
                int most = 0;
                for (int i = 0; i < 100 && most < 3; i++)
                {
                    host.Execute("tick 300");
                    host.Execute("press F6");
                    most = services.Save.Current.MirrorCustomers.Select(c => Fruit(c.Cart.Select(item => (item.ItemId, item.Quantity))))
                        .Concat(progress.CheckoutSnapshots.Skip(checkouts).Select(r => Fruit(r.Items.Select(item => (item.ItemId, item.Quantity)))))
                        .DefaultIfEmpty().Max();
                }
                Assert.True(most >= 3);
            }
            finally
            {
                TestStore.License("fruit_sales", fruitLicensed);
                services.Save.Current.PosterRacks.RemoveAll(rack => rack.LocationName == TestStore.Shed.NameOrUniqueName);
                services.Save.Current.UploadedPosterPhotos.RemoveAll(binding => binding.PosterId == "fruit-basket-bundle");
            }
        })));
    }
}
