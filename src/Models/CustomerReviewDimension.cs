/*
 * Names five aspects a customer review can rate, numbered from zero.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum CustomerReviewDimension
    {
        Value,
        Quality,
        Service,
        Integrity,
        Environment
    }
}
