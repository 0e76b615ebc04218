namespace CommercializationOfStardewValley.UI;

internal sealed partial class ComprehensiveShowcasePage
{
    /// <summary>The card list and the inventory as the comprehensive menu's scroll arrows see them.</summary>
    public ZenrovioTerminalScrollButtons.Target[] GetZenrovioScrollTargets() => GetCinderboxScrollTargets();
}
