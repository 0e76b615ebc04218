/*
 * Five market purchase outcomes, from buying from the player to rejected family demand fallback.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum MarketPurchaseOutcome
    {
        BuyFromPlayer,
        ExternalFeedback,
        GiveUp,
        NoDemand,
        FamilyDemandFallbackRejected
    }
}
