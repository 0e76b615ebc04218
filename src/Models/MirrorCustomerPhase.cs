/*
 * Nineteen customer phases spanning spawning, store entry, shelf and register visits, restaurant
 * ordering and leaving.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum MirrorCustomerPhase
    {
        Spawning,
        WalkingToStoreDoor,
        EnteringStore,
        Wandering,
        WalkingToShelf,
        InspectingShelf,
        WalkingToRegister,
        WaitingForCheckout,
        WalkingToOrderCounter,
        WaitingToOrder,
        WalkingToPickup,
        WaitingForMeal,
        RestaurantSettling,
        Leaving,
        LeavingStore,
        WalkingOutFarm,
        ReturningToRealNpc,
        /// <summary>
        /// Placed after ReturningToRealNpc, so its value is 17 although it is a restaurant phase.
        /// </summary>
        RestaurantTasting,
        WaitingForPickupPosition
    }
}
