/*
 * Fifteen origins a gameplay change can come from, ranging from base systems to debug, migration
 * and traffic simulation.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum GameplayChangeSourceType
    {
        BaseSystem,
        Market,
        Poster,
        License,
        Shelf,
        Customer,
        Npc,
        Event,
        Weather,
        Season,
        Festival,
        ItemTag,
        Debug,
        Migration,
        TrafficSimulation
    }
}
