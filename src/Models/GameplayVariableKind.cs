/*
 * Four kinds of gameplay variable: base data, authoritative state, derived values and historical
 * statistics.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum GameplayVariableKind
    {
        BaseData,
        AuthoritativeState,
        DerivedValue,
        HistoricalStatistic
    }
}
