/*
 * Thirty shop event types covering the day cycle, customer lifecycle, shelf and item selection,
 * purchase, entertainment, checkout, shelf changes and posters. Many steps come in Before and
 * After pairs; numbering follows declaration order, so inserting a member shifts every later
 * value.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum ShopEventType
    {
        DayPreparing,
        DayStarted,
        DayEnded,
        CustomerCreated,
        CustomerEntered,
        IntentGenerated,
        BeforeIntentSelected,
        AfterIntentSelected,
        BeforeShelfCandidatesBuilt,
        AfterShelfCandidatesBuilt,
        BeforeShelfScoring,
        AfterShelfSelected,
        CustomerReachedShelf,
        BeforeItemScoring,
        AfterItemSelected,
        BeforePurchase,
        AfterPurchase,
        PurchaseFailed,
        BeforeEntertainmentUse,
        AfterEntertainmentUse,
        BeforeCheckout,
        AfterCheckout,
        BeforeCustomerLeave,
        AfterCustomerLeave,
        ShelfPlaced,
        ShelfMoved,
        ShelfRemoved,
        ShelfContentsChanged,
        PosterActivated,
        PosterExpired
    }
}
