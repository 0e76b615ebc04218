/*
 * Holds fifteen lowercase string codes for what an employee is currently doing, covering movement,
 * rest, social and work activities. Each movement target uses a walking_ prefix, while
 * ReturningHome's value is returning_home instead.
 */
namespace CommercializationOfStardewValley.Models
{
    public static class EmployeePhases
    {
        public const string Idle = "idle";
        /// <summary>
        /// The value is the shorter walking_warehouse, not a spelled-out form of the member name.
        /// </summary>
        public const string WalkingToWarehouse = "walking_warehouse";
        public const string WalkingToShelf = "walking_shelf";
        public const string WalkingToStoreDoor = "walking_store_door";
        public const string WalkingToWork = "walking_work";
        public const string Eating = "eating";
        public const string Sleeping = "sleeping";
        public const string Wandering = "wandering";
        public const string Chatting = "chatting";
        public const string HelpingCustomer = "helping_customer";
        public const string Commenting = "commenting";
        public const string Restocking = "restocking";
        public const string Cashiering = "cashiering";
        public const string Slacking = "slacking";
        public const string ReturningHome = "returning_home";
    }
}
