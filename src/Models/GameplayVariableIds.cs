/*
 * Six string identifiers for gameplay variables, each a dotted path whose first segment names its
 * area: transaction, item, shelf or traffic.
 */
namespace CommercializationOfStardewValley.Models
{
    public static class GameplayVariableIds
    {
        public const string TransactionUnitPrice = "transaction.unit_price";
        public const string ItemCustomerScore = "item.customer_score";
        /// <summary>
        /// Despite its member name, this id sits under the item prefix.
        /// </summary>
        public const string MarketPrice = "item.market_price";
        public const string ShelfStock = "shelf.stock";
        public const string TrafficEffective = "traffic.effective";
        public const string TrafficGeneratedCustomers = "traffic.generated_customers";
    }
}
