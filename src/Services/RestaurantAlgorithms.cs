/*
 * Pure helpers for restaurant timing, order size and plate frames, with the durations they use.
 */
namespace CommercializationOfStardewValley.Services;

public static class RestaurantAlgorithms
{
    public const int TastingDurationTicks = 180;
    public const int CardSettlementMilliseconds = 450;
    public const int FooterSettlementMilliseconds = 850;
    public const int FinalSettlementHoldMilliseconds = 1500;

    /// <summary>
    /// Half the shop level, at least 1, capped by menu size. For example, level 5 with 3 menu items
    /// gives min(3, max(1, 2)) = 2.
    /// </summary>
    public static int CalculateOrderDishCount(int menuCount, int shopLevel)
    {
        if (shopLevel <= 0 || menuCount <= 0)
        {
            return 0;
        }

        int demandThreshold = Math.Max(1, shopLevel / 2);
        return Math.Min(menuCount, demandThreshold);
    }

    public static int GetPickupPlateFrame(int plateMask)
    {
        // Out-of-range masks clamp, so 9 becomes 7 and -1 becomes 0. Frames for masks 3 and 4 are
        // swapped, and every other value maps to itself.
        int clampedMask = Math.Clamp(plateMask, 0, 7);
        return clampedMask switch
        {
            4 => 3,
            3 => 4,
            5 => 5,
            6 => 6,
            7 => 7,
            _ => clampedMask
        };
    }

    public static int GetSettlementDurationTicks(
        int dishCount,
        int ticksPerSecond = 60)
    {
        // For example, 2 dishes at 60 ticks per second take 2×450+850+1500 = 3250 ms, which
        // becomes ceil(195.0) = 195 ticks.
        int milliseconds = Math.Max(0, dishCount) * CardSettlementMilliseconds +
            FooterSettlementMilliseconds + FinalSettlementHoldMilliseconds;
        return Math.Max(
            1,
            (int)Math.Ceiling(milliseconds * Math.Max(1, ticksPerSecond) / 1000.0));
    }

    public static int AdvanceCountdown(
        int remainingTicks,
        int lastUpdateTick,
        int currentTick)
    {
        if (remainingTicks <= 0)
        {
            return 0;
        }

        // A current tick earlier than the last update counts as zero elapsed. For example, 100
        // remaining from tick 40 to 70 leaves 70.
        int elapsed = Math.Max(0, currentTick - Math.Max(0, lastUpdateTick));
        return Math.Max(0, remainingTicks - elapsed);
    }
}
