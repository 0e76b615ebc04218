/*
 * Settles customer checkouts and scores hand-to-bag checkout runs. CalculateCustomerCheckoutTotal
 * prices a cart from clamped line totals, effect adjustments, an employee tip and a review tip.
 * FinishCustomerCheckout reuses that price unless a total is passed in, then splits the sales
 * among the players who own the cart's items. It writes ledger entries, sales records, experience,
 * contribution credit, contract settlements and capped per-owner snapshots, then clears the cart
 * and saves. MoveToBag, SettleItem and FinishRun form a separate path that adds up settled item
 * values on a CheckoutRun and posts them as one sale when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class CheckoutService
{
    private readonly ServiceHub services;

    public CheckoutService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Each line counts as max(0, UnitPrice) × max(1, Quantity) plus any non-negative mechanic tip,
    /// so a 50g item with Quantity 0 still adds 50. A negative EmployeeCheckoutTipAmount means the
    /// tip has not been worked out yet. It is then derived once from the effect-adjusted total and
    /// stored on the customer, so later calls reuse it.
    /// </summary>
    public int CalculateCustomerCheckoutTotal(MirrorCustomerState customer)
    {
        var rawTotal = customer.Cart
            .Sum(item => Math.Max(0, item.UnitPrice) * Math.Max(1, item.Quantity) + Math.Max(0, item.ShopMechanicTipAmount));
        rawTotal = services.Effects.ApplyBeforeCheckoutTotal(customer, rawTotal);
        if (customer.EmployeeCheckoutTipAmount < 0)
        {
            customer.EmployeeCheckoutTipAmount = services.Employees.CalculateCheckoutTip(rawTotal, customer.LocationName);
        }
        var tip = customer.EmployeeCheckoutTipAmount;
        var reviewTip = Math.Max(0, customer.ReviewVisit?.TipAmount ?? 0);
        return Math.Max(0, rawTotal + tip + reviewTip);
    }

    public int FinishCustomerCheckout(
        MirrorCustomerState customer,
        int? finalizedTotal = null,
        bool restaurantCheckout = false,
        long claimantPlayerId = 0)
    {
        // Restaurant settlements skip the customer identity check. They count as valid only for a
        // restaurant customer in the RestaurantSettling phase. The result sets the log level and,
        // further down, decides whether order traffic bonuses apply.
        var identity = restaurantCheckout
            ? (valid: services.Restaurant.IsRestaurantCustomer(customer) && customer.Phase == MirrorCustomerPhase.RestaurantSettling, message: "restaurant-auto-settlement")
            : ((bool valid, string message))services.Customers.ValidateCheckoutCustomerIdentity(customer);
        var checkoutIdentityValid = identity.valid;
        var checkoutIdentityMessage = identity.message;
        services.Monitor.Log($"COS customer checkout identity: valid={checkoutIdentityValid}, cart={customer.Cart.Count}, {checkoutIdentityMessage}", checkoutIdentityValid ? StardewModdingAPI.LogLevel.Info : StardewModdingAPI.LogLevel.Error);
        // An empty cart records the lifecycle with a zero total and returns before any promotion,
        // effect, review or ledger work.
        if (customer.Cart.Count == 0)
        {
            services.Customers.RecordDebugCheckoutLifecycle(customer, checkoutIdentityValid, checkoutIdentityMessage, 0);
            return 0;
        }

        // A gift slot of the promotion window puts its item in the cart free of charge.
        services.Promotions.TryAddGift(customer);
        // These hooks run before the total is taken, so a gift or effect that changes the cart
        // shows up in the purchase snapshot, CompletedPurchaseItems and the calculated total.
        services.ShopSimulation.Publish(ShopEventType.BeforeCheckout, customer);
        services.Effects.ApplyBeforeCustomerCheckout(customer);
        services.Reviews.CapturePurchaseSnapshot(customer);
        services.Reviews.RefreshInStoreReviewPreviewNow(customer);
        customer.CompletedPurchaseItems = customer.Cart
            .Where(item => item.Quantity > 0 && !string.IsNullOrWhiteSpace(item.ItemId))
            .ToList();
        // A total supplied by the caller takes priority over recalculation. The value returned at
        // the end still includes all tips.
        var total = finalizedTotal ?? CalculateCustomerCheckoutTotal(customer);

        if (!restaurantCheckout && checkoutIdentityValid)
        {
            // The branch owner's traffic bonus rises only for a valid, non-restaurant checkout
            // whose order has lines that are all complete. The bonus is held between 0 and 1000.
            if (customer.Order?.Lines.Count > 0 && customer.Order.Lines.All(line => line.IsComplete))
            {
                var ordinaryOwner = services.Economy.ResolveBranchOwnerPlayerId(customer.LocationName);
                var ordinaryProgress = services.ProgressScopes.GetForPlayerId(ordinaryOwner);
                var trafficBonus = services.ShopProfiles.GetCompletedOrderTrafficBonus(customer.LocationName);
                if (trafficBonus > 0)
                {
                    ordinaryProgress.CustomerTraffic.CompletedOrderTrafficBonus =
                        Math.Clamp(ordinaryProgress.CustomerTraffic.CompletedOrderTrafficBonus + trafficBonus, 0, 1000);
                }
            }
        }

        customer.ReviewVisit.CheckoutCompleted = true;
        // The store tip is kept out of the amount shared among owners and is later added only to
        // the branch owner's records.
        var storeTip = Math.Max(0, customer.ReviewVisit?.TipAmount ?? 0);
        var salesAmount = Math.Max(0, total - storeTip);
        var finalOwnerPlayerId = services.Economy.ResolveBranchOwnerPlayerId(customer.LocationName);
        // Items are grouped by owner, and unowned items (OwnerPlayerId 0) fall to the branch
        // owner. Each group keeps its first non-blank source store, or else the customer's
        // location. Its unadjusted line total serves as the weight for splitting sales.
        var ownerGroups = customer.Cart
            .GroupBy(item => services.Economy.ResolveOwnerPlayerId(item.OwnerPlayerId != 0 ? item.OwnerPlayerId : finalOwnerPlayerId))
            .Select(group => (
                ownerPlayerId: group.Key,
                locationName: group.Select(item => item.SourceStoreLocationName).FirstOrDefault(location => !string.IsNullOrWhiteSpace(location)) ?? customer.LocationName,
                items: group.ToList(),
                rawTotal: group.Sum(item => Math.Max(0, item.UnitPrice) * Math.Max(1, item.Quantity) + Math.Max(0, item.ShopMechanicTipAmount))))
            .ToList();
        // The branch owner always gets a group, even one with no items and zero weight, so the
        // employee tip and the rounding remainder have somewhere to go.
        if (ownerGroups.Count == 0)
        {
            ownerGroups.Add((finalOwnerPlayerId, customer.LocationName, customer.Cart.ToList(), 0));
        }
        else if (!ownerGroups.Any(group => group.ownerPlayerId == finalOwnerPlayerId))
        {
            ownerGroups.Add((finalOwnerPlayerId, customer.LocationName, new List<CustomerCartItem>(), 0));
        }

        var rawTotal = ownerGroups.Sum(group => group.rawTotal);
        // A cached tip is reused; otherwise the tip is computed from the unadjusted group total.
        // Either way it is held between 0 and the sales amount, so it cannot push distributable
        // below zero.
        var employeeTip = Math.Clamp(
            customer.EmployeeCheckoutTipAmount >= 0
                ? customer.EmployeeCheckoutTipAmount
                : services.Employees.CalculateCheckoutTip(rawTotal, customer.LocationName),
            0,
            salesAmount);
        customer.EmployeeCheckoutTipAmount = employeeTip;
        var distributable = Math.Max(0, salesAmount - employeeTip);
        // Shares are floored proportions of distributable. Example: with weights 300 and 100 and
        // distributable 401, the shares are 300 and 100, allocated is 400 and the remainder is 1.
        // The branch owner's group receives that remainder along with the employee tip.
        var allocated = ownerGroups.Sum(group =>
            rawTotal > 0 ? (int)Math.Floor(distributable * (group.rawTotal / (double)rawTotal)) : 0);
        var remainder = Math.Max(0, distributable - allocated);

        foreach (var group in ownerGroups)
        {
            // This is the same floored share used for allocated, so the shares plus the remainder
            // add up to distributable exactly.
            var sales = rawTotal > 0 ? (int)Math.Floor(distributable * (group.rawTotal / (double)rawTotal)) : 0;
            if (group.ownerPlayerId == finalOwnerPlayerId)
            {
                sales += employeeTip + remainder;
            }

            services.Store.RecordSoldCartItems(group.items, group.ownerPlayerId);
            // Each sold line (not fees or gifts, as RecordSoldCartItems counts them) earns its shop
            // types the sales experience AddSalesExperienceForItem computes per unit.
            foreach (var item in group.items.Where(item => !item.IsServiceFee && !item.IsPromotionalGift))
                services.ShopProfiles.AddSalesExperienceForItem(item, item.Quantity, group.locationName, group.ownerPlayerId);
            // The claimant receives contribution credit for each group with positive sales,
            // provided the player can be found, whether online or not.
            if (claimantPlayerId != 0 && sales > 0)
            {
                var claimant = Game1.GetPlayer(claimantPlayerId, onlyOnline: false);
                if (claimant != null)
                {
                    services.Contributions.RecordCheckoutRevenue(claimant, sales);
                }
            }
            services.Economy.AddLedger("ledger.type.sale", sales, "ledger.detail.checkout", customer.DisplayName, ownerPlayerId: group.ownerPlayerId);
            services.ShopSimulation.RecordProductRevenue(sales);
            // The branch owner's snapshot and contract settlement include the store tip, while
            // other owners record only their sales share. The contract key combines customer,
            // owner and location.
            RecordCheckoutSnapshot(customer, group.ownerPlayerId, group.locationName, group.items, sales + (group.ownerPlayerId == finalOwnerPlayerId ? storeTip : 0), group.ownerPlayerId == finalOwnerPlayerId);
            services.Contracts.RecordCheckoutSettled(customer, group.ownerPlayerId, group.locationName, group.items, sales + (group.ownerPlayerId == finalOwnerPlayerId ? storeTip : 0), $"checkout:{customer.Id}:{group.ownerPlayerId}:{group.locationName}");
        }
        // Continuation is prepared while the cart still holds its items. The cart is cleared only
        // after that, and saving comes last.
        if (!restaurantCheckout)
        {
            services.Customers.PrepareShopContinuationAfterCheckout(customer);
        }
        customer.Cart.Clear();
        services.Customers.RecordDebugCheckoutLifecycle(customer, checkoutIdentityValid, checkoutIdentityMessage, total);
        services.Save.Save();
        return total;
    }

    /// <summary>
    /// Tip combines the review tip, for the branch owner only, with the group's per-item mechanic
    /// tips. The base price falls back to UnitPrice when BaseUnitPrice is not positive.
    /// </summary>
    private void RecordCheckoutSnapshot(
        MirrorCustomerState customer,
        long ownerPlayerId,
        string locationName,
        IReadOnlyList<CustomerCartItem> items,
        int total,
        bool includeFinalStoreTip)
    {
        var reviewTip = includeFinalStoreTip ? Math.Max(0, customer.ReviewVisit?.TipAmount ?? 0) : 0;
        var snapshot = new CheckoutSnapshotState
        {
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            CustomerName = customer.DisplayName,
            ReferenceId = customer.RealNpcName,
            StoreLocationName = locationName,
            StoreIndex = Math.Max(0, services.Store.GetOpenedStoreOrdinal(locationName)),
            Total = total,
            Tip = reviewTip + items.Sum(item => Math.Max(0, item.ShopMechanicTipAmount)),
            Items = items.Select(item => new CheckoutSnapshotItemState
            {
                ItemId = item.ItemId,
                DisplayName = services.Store.GetCartItemDisplayName(item),
                Quantity = Math.Max(1, item.Quantity),
                BaseUnitPrice = Math.Max(0, item.BaseUnitPrice > 0 ? item.BaseUnitPrice : item.UnitPrice),
                UnitPrice = Math.Max(0, item.UnitPrice),
                ValueTagIds = item.ValueTagIds.ToList(),
                ValueTagData = new Dictionary<string, string>(item.ValueTagData, StringComparer.OrdinalIgnoreCase),
                AppliedPosterIds = item.AppliedPosterIds.ToList(),
                AppliedEffectIds = item.AppliedEffectIds.ToList()
            }).ToList()
        };
        // The ledger card image is attached only when the HUD produces one.
        if (CommercializationOfStardewValley.UI.CustomerCheckoutHud.TryCreateLedgerCardPng(services, customer, items, total, snapshot.Tip, out var cardBase64, out var width, out var height))
        {
            snapshot.LedgerCardPngBase64 = cardBase64;
            snapshot.LedgerCardWidth = width;
            snapshot.LedgerCardHeight = height;
        }
        var progress = services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        progress.CheckoutSnapshots.Add(snapshot);
        // The history keeps the 120 entries with the latest Day values and stores them oldest
        // first.
        progress.CheckoutSnapshots = progress.CheckoutSnapshots
            .OrderByDescending(item => item.Day)
            .Take(120)
            .OrderBy(item => item.Day)
            .ToList();
    }

    /// <summary>
    /// Only an item actually removed from the hand moves to the bag and gets settled. Any other
    /// item is ignored.
    /// </summary>
    public void MoveToBag(CheckoutRun run, CheckoutLineItem item)
    {
        if (!run.Hand.Remove(item))
        {
            return;
        }

        run.Bag.Add(item);
        SettleItem(run, item);
    }

    /// <summary>
    /// An item whose id resolves to no stock definition stays unsettled and adds nothing, even
    /// though MoveToBag has already bagged it. CurrentValue accumulates across items, but
    /// CurrentMultiplier holds only the latest settled item's multiplier, raised to at least 1.
    /// </summary>
    public void SettleItem(CheckoutRun run, CheckoutLineItem item)
    {
        if (!services.Store.TryResolveStockItemDef(item.ItemId, out _))
        {
            return;
        }

        item.IsSettled = true;
        run.CurrentValue += item.Total;
        run.CurrentMultiplier = Math.Max(1f, item.Multiplier);
        run.ScoreEvents.Add(new CheckoutScoreEvent
        {
            ItemId = item.ItemId,
            BaseValue = item.BaseValue,
            BonusValue = item.BonusValue,
            Multiplier = item.Multiplier,
            Total = item.Total,
            EffectIds = new List<string>()
        });
    }

    /// <summary>
    /// Once IsFinished is set, further calls do nothing.
    /// </summary>
    public void FinishRun(CheckoutRun run)
    {
        if (run.IsFinished)
        {
            return;
        }

        // Each pass moves the first item in the hand, so the hand shrinks by one per pass. The
        // loop stops after 100 passes, leaving any further items in the hand.
        for (var pass = 0; run.Hand.Count > 0 && pass < 100; pass++)
        {
            MoveToBag(run, run.Hand[0]);
        }

        // The run's own owner takes priority, and a zero owner falls back to the branch owner of
        // the run's store. The whole accumulated value is posted as one sale. The pending checkout
        // with this Id is then dropped and the customer is marked as leaving before the save.
        var ownerPlayerId = run.OwnerPlayerId != 0 ? run.OwnerPlayerId : services.Economy.ResolveBranchOwnerPlayerId(run.StoreLocationName);
        services.Economy.AddLedger("ledger.type.sale", run.CurrentValue, "ledger.detail.checkout", run.CustomerName, ownerPlayerId: ownerPlayerId);
        services.Save.Current.PendingCheckouts.RemoveAll(candidate => candidate.Id == run.Id);
        services.Customers.MarkRunLeaving(run.Id);
        run.IsFinished = true;
        services.Save.Save();
    }
}
