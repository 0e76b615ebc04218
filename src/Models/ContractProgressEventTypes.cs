/*
 * Holds six string constants that label contract progress events; each value is spelled exactly
 * like its member name, so each constant equals that literal string.
 */
namespace CommercializationOfStardewValley.Models
{
    public static class ContractProgressEventTypes
    {
        public const string SupplierPurchased = "SupplierPurchased";
        public const string ShelfStocked = "ShelfStocked";
        public const string CheckoutSettled = "CheckoutSettled";
        public const string ExhibitVisitSettled = "ExhibitVisitSettled";
        public const string AquariumVisitSettled = "AquariumVisitSettled";
        public const string PosterEffectTriggered = "PosterEffectTriggered";
    }
}
