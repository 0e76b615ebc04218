/*
 * Per-player totals of spending and checkout revenue, where Net is revenue minus spending: 500
 * revenue and 200 spent give 300.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class PlayerContributionFacts
{
    public long PlayerId { get; set; }
    public long Spent { get; set; }
    public long CheckoutRevenue { get; set; }
    public int Version { get; set; } = 1;

    public long Net => CheckoutRevenue - Spent;
}
