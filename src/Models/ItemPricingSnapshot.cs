/*
 * Read-only price breakdown for one item: base, market, listed and transaction prices, plus
 * purchase cost and price-to-market ratio.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ItemPricingSnapshot
{
    public string ItemId { get; init; } = "";
    public int BasePrice { get; init; }
    public int MarketPrice { get; init; }
    public int ListedPrice { get; init; }
    public int TransactionPrice { get; init; }
    public int PurchaseCost { get; init; }
    public decimal PriceToMarketRatio { get; init; }
}
