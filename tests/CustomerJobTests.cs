/*
 * Runs the mod's customer flow end to end through the host's commands, on the game thread via
 * GameThread.Run, several tests inside TestStore.KeepingShed. Each opens a stocked store, advances
 * time with capped loops of ticks until some customer reaches the phase the test needs, then acts
 * by pressing F6, settling a HUD checkout or sending a farmhand's receipt claim, and checks the
 * saved customers, receipts, contributions and reviews. All state is read through
 * ServiceHub.Active, so one test's leftovers can reach the next. The capped loops make a stalled
 * flow fail with a message instead of hanging.
 */
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>The customer job: an open store with a stocked shelf, customers coming over time, a checkout.</summary>
public class CustomerJobTests
{
    /// <summary>Opens the store and lets time pass until a customer waits first at the register with an item in the cart.</summary>
    private static MirrorCustomerState CustomerWaitingAtTheRegister(Host host)
    {
        ServiceHub services = ServiceHub.Active!;
        TestStore.OpenStockedStore(host);

        // At most 40 ticks; a store that never draws a customer falls through to the exception
        // below instead of looping forever.
        for (int i = 0; i < 40; i++)
        {
            host.Execute("tick 300");
            // Queue index 0 means this customer is the next to be rung up. An empty cart would
            // leave nothing to check out.
            MirrorCustomerState? waiting = services.Save.Current.MirrorCustomers.FirstOrDefault(customer =>
                customer.Phase == MirrorCustomerPhase.WaitingForCheckout && customer.RegisterQueueIndex == 0 && customer.Cart.Count > 0);
            if (waiting is not null)
                return waiting;
        }
        // The message lists every customer's name, phase and last decision reason, so a failure
        // shows where each one stopped.
        throw new Xunit.Sdk.XunitException("no customer came to the register with an item; customers: "
            + string.Join(", ", services.Save.Current.MirrorCustomers.Select(customer => $"{customer.RealNpcName} {customer.Phase} {customer.LastDecisionReason}")));
    }

    [Fact]
    public void ACustomerComesToTheOpenStoreTakesAnItemAndChecksOut()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            MirrorCustomerState customer = CustomerWaitingAtTheRegister(host);
            // First throws when the cart holds no parsnip, which fails the test there.
            CustomerCartItem taken = customer.Cart.First(item => item.ItemId == "parsnip");
            // Single fails unless exactly one shelf carries the instance id the cart item
            // recorded.
            ShelfState source = services.Save.Current.Shelves.Single(shelf => shelf.InstanceId == taken.SourceShelfInstanceId);
            // A shelf below its capacity shows the parsnip was taken off it.
            Assert.True(source.Slots.Sum(slot => slot.Quantity) < services.Data.Shelves[source.ShelfDefId].Capacity);
            // Counted before the checkout, so Skip(checkouts).Single() below finds exactly the one
            // new receipt; zero or two would fail.
            int checkouts = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Count;

            host.Execute("press F6");

            Assert.Empty(customer.Cart);
            Assert.NotEqual(MirrorCustomerPhase.WaitingForCheckout, customer.Phase);
            CheckoutSnapshotState receipt = services.ProgressScopes.GetForViewer().CheckoutSnapshots.Skip(checkouts).Single();
            Assert.Contains(receipt.Items, item => item.ItemId == "parsnip");
            Assert.True(receipt.Total > 0);
        });
    }

    /// <summary>Once the shelf is sold out, a customer who finds nothing it wants says so at a shelf and leaves, freeing its place.</summary>
    [Fact]
    public void ACustomerWhoFindsTheShelfSoldOutLeaves()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            // Marks where this test's log output begins, so only the bubbles said during this test
            // are checked.
            int logStart = GameThread.Log.ToString().Length;
            // A single item, so the first buyer empties the shelf and later customers find
            // nothing.
            TestStore.OpenStockedStore(host, count: 1);
            MirrorCustomerState? rejected = null;
            for (int i = 0; i < 200 && rejected is null; i++)
            {
                host.Execute("tick 300");
                // Ringing up whoever waits each round sends buyers away, so new customers keep
                // arriving and meet the sold-out shelf.
                host.Execute("press F6");
                rejected = services.Save.Current.MirrorCustomers.FirstOrDefault(customer => customer.LastDecisionReason is "no-stock-in-store" or "no-demand-stock-in-store");
            }
            Assert.True(rejected is not null, "no customer left for want of stock; customers: "
                + string.Join(", ", services.Save.Current.MirrorCustomers.Select(customer => $"{customer.RealNpcName} {customer.Phase} {customer.LastDecisionReason}")));
            Assert.Empty(rejected.Cart);
            // Any of the three leaving phases passes, because the customer may have moved on
            // before the loop noticed its decision.
            Assert.Contains(rejected.Phase, new[] { MirrorCustomerPhase.LeavingStore, MirrorCustomerPhase.WalkingOutFarm, MirrorCustomerPhase.ReturningToRealNpc });
            // What it said fills every token its text names.
            string said = GameThread.Log.ToString()[logStart..];
            Assert.Contains($"[bubble] {rejected.DisplayName}: ", said);
            Assert.DoesNotContain("{{", said);
        }));
    }

    /// <summary>Two villagers asked for in a row on a new day both come (the first to appear must not drop the other's request).</summary>
    [Fact]
    public void TwoVillagersAskedForInARowBothCome()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.OpenStockedStore(host);
            // The store opens again on the next day, as a player does.
            host.Execute("day");
            host.Execute("time 900");
            services.Store.OpenStoreInLocation(TestStore.Shed.NameOrUniqueName);
            // With automatic spawns paused, the two requests below are what bring customers.
            services.Save.Current.CustomerAutoSpawnPaused = true;
            host.Execute("cos_customer_spawn_npc Willy");
            host.Execute("cos_customer_spawn_npc Gus");
            var came = new HashSet<string>();
            // Names are gathered across ticks, since a customer seen once may already have left by
            // the end.
            for (int i = 0; i < 20 && came.Count < 2; i++)
            {
                host.Execute("tick 300");
                came.UnionWith(services.Save.Current.MirrorCustomers.Select(customer => customer.RealNpcName).Where(name => name is "Willy" or "Gus"));
            }
            // Order sorts the names, so the check does not depend on which villager arrived first.
            Assert.Equal(new[] { "Gus", "Willy" }, came.Order());
        }));
    }

    /// <summary>
    /// A farmhand (peer 2) claims the receipt of the customer first at the register, naming the checkout run the host
    /// sent it in the customer's intent: the host rings it up once. A claim naming another run is refused.
    /// </summary>
    [Fact]
    public void CustomersWaitingAtTwoRegistersKeepTheirRegisters()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.OpenStockedStore(host);
            // A second register lets waiting customers be bound to two different registers.
            TestStore.Place(host, "CashRegister");
            List<MirrorCustomerState> Queued() => services.Save.Current.MirrorCustomers
                .Where(c => c.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout).ToList();
            Dictionary<string, string> Waiting() => Queued().Where(c => c.Phase == MirrorCustomerPhase.WaitingForCheckout).ToDictionary(c => c.Id, c => c.RegisterInstanceId);
            // Smaller ticks, up to 1000, stop as soon as the waiting customers hold two distinct
            // register ids.
            for (int i = 0; i < 1000 && Waiting().Values.Distinct().Count() < 2; i++)
                host.Execute("tick 30");
            // Snapshot of customer id to register id, taken before anyone else joins a queue.
            var bound = Waiting();
            Assert.True(bound.Values.Distinct().Count() >= 2);

            // Another customer joins a queue; the two already waiting stay where they are.
            for (int i = 0; i < 1000 && Queued().All(c => bound.ContainsKey(c.Id)); i++)
                host.Execute("tick 30");
            // Only customers from the snapshot still queued are compared; those already checked
            // out are skipped.
            Assert.All(Queued().Where(c => bound.ContainsKey(c.Id)), c => Assert.Equal(bound[c.Id], c.RegisterInstanceId));
        }));
    }

    [Fact]
    public void AFarmhandsReceiptClaimWithTheCustomersRunIdIsAcceptedOnceAndAStaleOneIsRefused()
    {
        GameThread.Run(host => TestStore.KeepingShed(host, () =>
        {
            ServiceHub services = ServiceHub.Active!;
            MirrorCustomerState customer = CustomerWaitingAtTheRegister(host);
            // Peer 2 stands in as a farmhand; the finally block removes it so later tests do not
            // see an extra player.
            host.Execute("peer join 2");
            try
            {
                // One tick lets the host send customer intents to the peer that just joined.
                host.Execute("tick");
                // Last takes the newest intent sent to peer 2 for this customer when several went
                // out.
                JsonElement intent = host.Mod.Helper.Multiplayer.Sent
                    .Where(message => message.ToPlayerID == 2 && message.Type == "CosCustomerIntentV1")
                    .SelectMany(message => JsonDocument.Parse(message.Json).RootElement.GetProperty("Customers").EnumerateArray())
                    .Last(sent => sent.GetProperty("CustomerId").GetString() == customer.Id);
                string runId = intent.GetProperty("CheckoutRunId").GetString()!;
                Assert.NotEmpty(runId);
                List<CheckoutSnapshotState> receipts = services.ProgressScopes.GetForViewer().CheckoutSnapshots;
                int checkouts = receipts.Count;
                // The farm id, day and finalized total stay fixed across claims, so the run id is
                // the only thing that differs.
                string Claim(string run) => $"message 2 CosReceiptClaimRequestV1 {{\"CustomerId\":\"{customer.Id}\",\"CheckoutRunId\":\"{run}\",\"FarmId\":{Game1.uniqueIDForThisGame},\"Day\":{Game1.Date.TotalDays},\"FinalizedTotal\":{intent.GetProperty("ReceiptTotal").GetInt32()}}}";

                // A fresh random run id plays the stale claim: the customer must keep waiting and
                // no receipt may be added.
                host.Execute(Claim(Guid.NewGuid().ToString("N")));
                Assert.Equal(MirrorCustomerPhase.WaitingForCheckout, customer.Phase);
                Assert.Equal(checkouts, receipts.Count);

                // The claim is sent twice with the right run id; exactly one new receipt shows the
                // repeat is not rung up again.
                host.Execute(Claim(runId));
                host.Execute(Claim(runId));
                Assert.NotEqual(MirrorCustomerPhase.WaitingForCheckout, customer.Phase);
                Assert.Equal(checkouts + 1, receipts.Count);
            }
            finally
            {
                host.Execute("peer leave 2");
            }
        }));
    }

    [Fact]
    public void ACheckoutThePlayerRingsUpIsCreditedToTheirContribution()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            MirrorCustomerState customer = CustomerWaitingAtTheRegister(host);
            long before = services.Contributions.Get(Game1.player).CheckoutRevenue;
            // The total includes the store's review tip, which the split leaves out.
            int total = services.Checkout.CalculateCustomerCheckoutTotal(customer);
            int storeTip = customer.ReviewVisit.TipAmount;
            // A total above the tip keeps the expected credit positive, e.g. total 120 with tip 20
            // must raise CheckoutRevenue by 100.
            Assert.True(total > storeTip);

            // As the checkout HUD settles the total its receipt shows.
            Assert.True(services.Customers.CompleteHudCheckout(customer.Id, total));

            // The player is credited the sale; the store's review tip stays out of the split.
            Assert.Equal(before + total - storeTip, services.Contributions.Get(Game1.player).CheckoutRevenue);
        });
    }

    [Fact]
    public void ACustomerWhoBoughtLeavesAReviewCountedInTheRating()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            MirrorCustomerState customer = CustomerWaitingAtTheRegister(host);
            var (good, neutral, bad) = services.Reviews.GetReviewCounts();
            int reviews = services.ProgressScopes.GetForViewer().StoreReviews.Count;
            host.Execute("press F6");

            // Up to 20 ticks for the customer to walk out, which publishes its review.
            for (int i = 0; i < 20 && !customer.ReviewVisit.ExitPublished; i++)
                host.Execute("tick 300");

            // Other customers may leave theirs meanwhile: each new review is counted once.
            var counts = services.Reviews.GetReviewCounts();
            var added = services.ProgressScopes.GetForViewer().StoreReviews.Skip(reviews).ToList();
            Assert.Contains(added, review => review.ReviewerNpcName == customer.RealNpcName);
            // Other customers' reviews are counted as well: with 3 good, 1 neutral and 0 bad
            // before and 2 reviews added, the counts must sum to 6.
            Assert.Equal(good + neutral + bad + added.Count, counts.Good + counts.Neutral + counts.Bad);
            Assert.NotNull(services.Reviews.GetDisplayedStoreRating());
        });
    }
}
