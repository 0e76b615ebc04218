namespace CommercializationOfStardewValley.Services;

/// <summary>
/// All-or-nothing end-of-day settlement result. Negative income may pay at most existing cash;
/// it is never rewritten to zero when funds are insufficient.
/// </summary>
public readonly record struct OwnerSettlementResult(
    int SettledAmount,
    int RemainingRevenue,
    int NewMoney);

/// <summary>Pure owner-scope and logical settlement rules shared by runtime code and focused unit tests.</summary>
public static class EconomyOwnerAlgorithms
{
    /// <summary>
    /// Separate-wallet mode returns a real player id, using the fallback when none is requested;
    /// shared mode always collapses to the 0 scope.
    /// </summary>
    public static long ResolveScopeOwnerId(bool useSeparateWallets, long requestedOwnerPlayerId, long fallbackPlayerId)
    {
        if (!useSeparateWallets)
        {
            return 0L;
        }

        return requestedOwnerPlayerId == 0L ? fallbackPlayerId : requestedOwnerPlayerId;
    }

    /// <summary>
    /// Positive revenue is deposited fully up to the int money cap. Negative revenue settles only funds currently
    /// available and leaves the remainder as explicit owner debt. Equality with zero is fully logically settled.
    /// </summary>
    public static OwnerSettlementResult CalculateSettlement(int currentMoney, int revenue)
    {
        int normalizedMoney = Math.Max(0, currentMoney);
        if (revenue >= 0)
        {
            // Computed as long so the cap subtraction cannot overflow; with 100 cash, at most
            // int.MaxValue - 100 is deposited and the excess is dropped, not kept as remaining
            // revenue.
            long maximumDeposit = int.MaxValue - normalizedMoney;
            int settled = (int)Math.Min(maximumDeposit, revenue);
            return new(settled, 0, normalizedMoney + settled);
        }

        // Negating int.MinValue overflows, so it is clamped first. Example: cash 300, revenue -500
        // settles -300, leaves -200 as debt and 0 cash.
        int available = Math.Min(normalizedMoney, revenue == int.MinValue ? int.MaxValue : -revenue);
        return new(-available, revenue + available, normalizedMoney - available);
    }
}
