/*
 * Two positions for inserting an intent; Front is zero and the default.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum IntentInsertPosition
    {
        Front,
        Back
    }
}
