using CommercializationOfStardewValley.Services;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The scroll arrows of the comprehensive store menu. They are the terminal's arrows (same art,
/// placement and Target record), under the name the comprehensive menu and its pages use.
/// </summary>
internal sealed class ZenrovioTerminalScrollButtons : CinderboxTerminalScrollButtons
{
    public ZenrovioTerminalScrollButtons(ServiceHub services)
        : base(services)
    {
    }
}
