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
    [Fact]
    public void WithTheAppleADayPosterUpACustomerLeavingOneAppleOnTheShelfBuysItToo()
    {
        GameThread.Run(host => KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            bool fruitLicensed = services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains("fruit_sales");
            try
            {
                // The poster goes up on a rack in the shed, as the player installs it.
                host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
                host.Execute("add (BC)bratelio.COS.PosterRackVariant1");
                Hold(host, "(BC)bratelio.COS.PosterRackVariant1");
                host.Execute("place 10 9");
                host.Execute("cos_poster give an-apple-a-day");
                Hold(host, "(O)bratelio.COS.Poster.an-apple-a-day");
                host.Execute("action 10 9");
                Assert.Contains("an-apple-a-day", services.Posters.GetActivePosterIds());
                TestStore.License("fruit_sales", true);
                ShelfState shelf = TestStore.OpenStockedStore(host, "MixedGeneralShelf", "apricot", 4);
                // An accepted contract asks for the poster's effect once.
                var objective = new ContractObjectiveState { Type = "poster_trigger", PosterId = "an-apple-a-day", Required = 1 };
                services.ProgressScopes.GetForViewer().ContractStates.Add(new ContractState { ContractId = "poster-test", Status = "Active", AcceptedDay = Game1.Date.TotalDays, DeadlineDay = Game1.Date.TotalDays + 3, PosterId = "an-apple-a-day", Objectives = { objective } });

                // One apple goes on the shelf while a fruit buyer looks at an apricot (stocked earlier, the
                // buyer might have taken the apple itself).
                MirrorCustomerState? customer = null;
                for (int i = 0; i < 3000 && customer is null; i++)
                {
                    host.Execute("tick 10");
                    if (services.Save.Current.MirrorCustomers.Any(c => c.Phase == MirrorCustomerPhase.WaitingForCheckout && c.RegisterQueueIndex == 0))
                        host.Execute("press F6");
                    customer = services.Save.Current.MirrorCustomers.FirstOrDefault(c => c.Phase == MirrorCustomerPhase.InspectingShelf
                        && c.TargetShelfInstanceId == shelf.InstanceId && c.TargetItemId == "apricot");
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
                for (int i = 0; i < 10 && First(); i++)
                    host.Execute("press F6");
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

                host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
                host.Execute("add (BC)bratelio.COS.PosterRackVariant1");
                Hold(host, "(BC)bratelio.COS.PosterRackVariant1");
                host.Execute("place 10 9");
                host.Execute("cos_poster give fruit-basket-bundle");
                Hold(host, "(O)bratelio.COS.Poster.fruit-basket-bundle");
                host.Execute("action 10 9");
                TestStore.License("fruit_sales", true);
                TestStore.OpenStockedStore(host, "WoodenShelf", "apricot", 24);

                // The first receipt with an apricot (earlier tests leave other stock in the shed) holds two more fruit.
                ProgressionState progress = services.ProgressScopes.GetForViewer();
                int checkouts = progress.CheckoutSnapshots.Count;
                CheckoutSnapshotState? receipt = null;
                for (int i = 0; i < 60 && receipt is null; i++)
                {
                    host.Execute("tick 300");
                    host.Execute("press F6");
                    receipt = progress.CheckoutSnapshots.Skip(checkouts).FirstOrDefault(snapshot => snapshot.Items.Any(item => item.ItemId == "apricot"));
                }
                Assert.NotNull(receipt);
                Assert.True(receipt.Items.Where(item => services.Data.Items.TryGetValue(item.ItemId, out CosItemDef? def) && def.Category == CosItemCategory.Fruit).Sum(item => item.Quantity) >= 3);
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
