/*
 * Eleven scope levels, ranging from Global and Save to ItemInstance and Transaction, numbered from
 * zero in order.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum GameplayScope
    {
        Global,
        Save,
        Day,
        Shop,
        ItemDefinition,
        ItemInstance,
        Shelf,
        Customer,
        Poster,
        License,
        Transaction
    }
}
