/*
 * Vertical text alignment, Top, Center or Bottom; Top is the default zero value.
 */
namespace CommercializationOfStardewValley.UI
{
    internal enum UiTextVerticalAlignment
    {
        Top,
        Center,
        Bottom
    }
}
