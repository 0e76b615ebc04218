/*
 * Five order statuses; Active is zero and the default, while Offered is last with value 4.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum TakeoutOrderStatus
    {
        Active,
        Settling,
        Completed,
        Failed,
        Offered
    }
}
