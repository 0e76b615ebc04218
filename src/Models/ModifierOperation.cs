/*
 * Five ways a modifier changes a value: add, multiply, set minimum, set maximum or override.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum ModifierOperation
    {
        Add,
        Multiply,
        SetMinimum,
        SetMaximum,
        Override
    }
}
