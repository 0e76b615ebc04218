/*
 * Four policies for a failed intent: skip, retry, checkout or leave.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum IntentFailurePolicy
    {
        Skip,
        Retry,
        Checkout,
        Leave
    }
}
