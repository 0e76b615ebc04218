namespace CommercializationOfStardewValley.UI;

internal sealed partial class ComprehensiveReviewsPage
{
    /// <summary>The review list as the comprehensive menu's scroll arrows see it.</summary>
    public ZenrovioTerminalScrollButtons.Target GetZenrovioScrollTarget() => GetCinderboxScrollTarget();
}
