/*
 * Lists nine customer intent kinds, from buying by category, tag or item to checkout, leaving or
 * scripted steps.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum CustomerIntentType
    {
        PurchaseCategory,
        PurchaseTag,
        PurchaseItem,
        BrowsePopularShelf,
        UseEntertainment,
        VisitShelf,
        Checkout,
        Leave,
        Scripted
    }
}
