namespace CommercializationOfStardewValley.Services;

/// <summary>
/// How old stocked goods are on a given day. RemainingDays never goes below zero; goods whose
/// age has reached their shelf life are expired.
/// </summary>
public readonly record struct ShelfLifeAge(
    int AgeDays,
    int RemainingDays,
    bool IsExpired);

public static class ShelfLifeAlgorithms
{
    /// <summary>
    /// Share of the price that each expired day takes away before the loss multiplier.
    /// </summary>
    public const float ExpiredValueLossPerDay = 0.1f;

    /// <summary>
    /// The most of the price expiry can take away, so expired goods keep some value.
    /// </summary>
    public const float MaximumExpiredValueLoss = 0.9f;

    /// <summary>
    /// Age counts whole days since the stocked day; a stocked day in the future gives age 0. For
    /// example, goods with a 3-day shelf life stocked on day 10 are 2 days old with 1 day left on
    /// day 12, and expired with 0 days left from day 13.
    /// </summary>
    public static ShelfLifeAge CalculateAge(int today, int stockedDay, int shelfLifeDays)
    {
        int ageDays = Math.Max(0, today - stockedDay);
        int lifeDays = Math.Max(0, shelfLifeDays);
        return new ShelfLifeAge(
            ageDays,
            Math.Max(0, lifeDays - ageDays),
            ageDays >= lifeDays);
    }

    /// <summary>
    /// Each expired day takes 10 percent of the price, scaled by the loss multiplier (clamped to
    /// 0..1, where 1 leaves the loss unchanged), and at most 90 percent in all. A positive price
    /// never drops below 1, and a price of zero or less, or no expired days, leaves it unchanged.
    /// For example, 200 gold expired 3 days with multiplier 0.5 loses 15 percent and gives 170.
    /// </summary>
    public static int ApplyExpiredPrice(int price, int expiredDays, float lossMultiplier)
    {
        if (price <= 0 || expiredDays <= 0)
            return price;

        float loss = Math.Clamp(
            expiredDays * ExpiredValueLossPerDay * Math.Clamp(lossMultiplier, 0f, 1f),
            0f,
            MaximumExpiredValueLoss);
        return Math.Max(1, (int)MathF.Round(price * (1f - loss)));
    }
}
