/*
 * Five rule scopes, Global through Shelf; Global is zero and the default.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum ShopRuleScope
    {
        Global,
        Day,
        Store,
        Customer,
        Shelf
    }
}
