/*
 * Five outcomes of checking an active route; NotApplicable is zero and the default.
 */
namespace CommercializationOfStardewValley.Services
{
    public enum ActiveRouteValidationResult
    {
        NotApplicable,
        NotDue,
        Clear,
        StaticBlockWaitingForBoundary,
        InvalidatedForStaticBlock
    }
}
