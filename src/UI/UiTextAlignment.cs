/*
 * Horizontal text alignment, Left, Center or Right; Left is the default zero value.
 */
namespace CommercializationOfStardewValley.UI
{
    internal enum UiTextAlignment
    {
        Left,
        Center,
        Right
    }
}
