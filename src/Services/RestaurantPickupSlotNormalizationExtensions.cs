/*
 * Gives a pickup slot's dish an empty preparation-facts object when it has none, leaving slots
 * without a dish and existing facts unchanged.
 */
using CommercializationOfStardewValley.Models;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;

namespace CommercializationOfStardewValley.Services;

internal static class RestaurantPickupSlotNormalizationExtensions
{
    public static void PreparationFactsFallback(this RestaurantPickupSlotState slot)
    {
        if (slot.Dish is not null)
        {
            slot.Dish.PreparationFacts ??= new RestaurantPreparationFacts();
        }
    }
}
