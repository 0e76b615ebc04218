/*
 * Three poster rarity tiers; Common is zero and so the default value.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum PosterRarity
    {
        Common,
        Rare,
        Legendary
    }
}
