/*
 * Checks supplier pricing in two steps. First the pure quote, clamp and market-floor functions are
 * tested with fixed numbers. Then every shop slot's live quote is checked at no discount and at a
 * discount of 50, and the discount is set back to 0 after each shop.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class SupplierTests
{
    [Fact]
    public void QuotesLieBetweenAppraisalAndMarketWithinHalfTheAppraisalAndMarketStaysAboveCost()
    {
        // Between 40 and 100, a factor of 0.5 gives 70 and a factor of 3 stops at 100. With the
        // ends reversed, -1 gives 40. Below, a quote of 5 rises to 20, half of 40, and 500 falls
        // to 100.
        Assert.Equal(70, SupplierEconomyAlgorithms.CalculateSupplierQuote(40, 100, 0.5f));
        Assert.Equal(100, SupplierEconomyAlgorithms.CalculateSupplierQuote(40, 100, 3f));
        Assert.Equal(40, SupplierEconomyAlgorithms.CalculateSupplierQuote(100, 40, -1f));
        Assert.Equal(20, SupplierEconomyAlgorithms.ClampSupplierQuote(5, 40, 100));
        Assert.Equal(100, SupplierEconomyAlgorithms.ClampSupplierQuote(500, 40, 100));
        // A market of 90 under a quote of 100 is raised to 101, and a quote of 0 is raised to 1
        // with the market left at 90.
        Assert.Equal((100, 101), SupplierEconomyAlgorithms.EnsureMarketAboveSupplier(100, 90));
        Assert.Equal((1, 90), SupplierEconomyAlgorithms.EnsureMarketAboveSupplier(0, 90));
    }

    [Fact]
    public void EverySupplierSlotIsQuotedFromItsBasePriceBelowItsMarketAndADiscountNeverGoesBelowTheBasePrice()
    {
        GameThread.Run(_ =>
        {
            ServiceHub services = ServiceHub.Active!;
            foreach (SupplierShopDef shop in services.Data.SupplierShops.Values)
            {
                foreach (SupplierShopSlotDef slot in shop.Slots)
                {
                    CosItemDef item = services.Data.Items[slot.ItemId];
                    services.Store.SetSupplierPerk(shop.Id, "discount", 0);
                    SupplierPriceQuote quote = services.Store.GetSupplierPriceQuote(shop, slot, item);
                    Assert.InRange(quote.UnitCost, quote.OriginalPrice, quote.MarketPrice - 1);
                    Assert.True(quote.DailyLimit > 0);
                    services.Store.SetSupplierPerk(shop.Id, "discount", 50);
                    Assert.InRange(services.Store.GetSupplierPriceQuote(shop, slot, item).UnitCost, quote.OriginalPrice, quote.UnitCost);
                }

                services.Store.SetSupplierPerk(shop.Id, "discount", 0);
            }
        });
    }
}
