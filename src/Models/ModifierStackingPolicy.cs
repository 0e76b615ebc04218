/*
 * Five stacking policies for modifiers; Stack is zero and so the default value.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum ModifierStackingPolicy
    {
        Stack,
        HighestOnly,
        LowestOnly,
        ReplaceSameSource,
        Unique
    }
}
