/*
 * Five price bands numbered 0 to 4, VeryLow first and Market in the middle at 2.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum PriceBand
    {
        VeryLow,
        Low,
        Market,
        Premium,
        VeryPremium
    }
}
