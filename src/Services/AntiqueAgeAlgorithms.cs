using System;

namespace CommercializationOfStardewValley.Services;

public static class AntiqueAgeAlgorithms
{
    public const int MinimumYears = 1;
    public const int MaximumYears = 100;
    public const int StardewDaysPerWeek = 7;
    public const int StardewDaysPerMonth = 28;
    public const int StardewDaysPerYear = 112;

    /// <summary>
    /// Ages follow a normal distribution with mean 50.5 and standard deviation 16.5, clamped to
    /// 1–100 years.
    /// </summary>
    public static int RollAgeYears(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Box–Muller transform; 1 − NextDouble lies in (0, 1], and the floor at Epsilon keeps Log
        // away from zero.
        double u1 = Math.Max(double.Epsilon, 1d - random.NextDouble());
        double u2 = 1d - random.NextDouble();
        double gaussian = Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2);
        return Math.Clamp((int)Math.Round(50.5d + 16.5d * gaussian), MinimumYears, MaximumYears);
    }

    /// <summary>Each complete Stardew year of expiry counts as one year of age.</summary>
    public static int GetYearsFromExpiredDays(int expiredDays)
        => expiredDays >= StardewDaysPerYear ? Math.Max(1, expiredDays / StardewDaysPerYear) : 0;

    /// <summary>Produce carries age information once it has been expired for at least one week.</summary>
    public static bool HasProduceAgeInformation(int expiredDays)
        => expiredDays >= StardewDaysPerWeek;

    /// <summary>The fuzzy age is a display fact only; the exact counter remains authoritative for algorithms.</summary>
    public static (string PeriodKey, int Count) GetProduceAgePeriod(int expiredDays)
    {
        if (!HasProduceAgeInformation(expiredDays))
        {
            // An empty period key with count 0 means no age is shown; callers must handle that
            // case.
            return (string.Empty, 0);
        }
        if (expiredDays < StardewDaysPerWeek * 2)
        {
            return ("last_week", 1);
        }
        if (expiredDays < StardewDaysPerMonth)
        {
            // 14–27 days give 2 or 3 weeks; the floor of 2 keeps this band apart from "last_week".
            return ("weeks", Math.Max(2, expiredDays / StardewDaysPerWeek));
        }
        if (expiredDays < StardewDaysPerYear)
        {
            // 28–111 days give 1 to 3 months.
            return ("months", Math.Max(1, expiredDays / StardewDaysPerMonth));
        }
        return ("years", Math.Max(1, expiredDays / StardewDaysPerYear));
    }

    /// <summary>Regular vegetables/fruits: display fee = price plus expired days × 20.</summary>
    public static int CalculateProduceExhibitionFee(int marketPrice, int expiredDays)
    {
        // Price is floored at 1 and negative days count as 0; a long sum avoids overflow before
        // clamping to int.MaxValue. Example: price 50, 10 days gives 250.
        long fee = Math.Max(1, marketPrice) + (long)Math.Max(0, expiredDays) * 20;
        return (int)Math.Min(int.MaxValue, fee);
    }

    /// <summary>Mine treasure/artifacts: display fee = price divided by four, rounded up.</summary>
    public static int CalculateMineralExhibitionFee(int marketPrice)
        => Math.Max(1, (int)Math.Ceiling(Math.Max(1, marketPrice) / 4d));

    /// <summary>Visit tip = complete decades × quantity × tip per decade; fractional decades do not pay.</summary>
    public static int CalculateVisitAgeTip(int ageYears, int quantity, int tipPerDecade = 100)
    {
        // Example: age 59, quantity 2, default tip gives 5 × 2 × 100 = 1000.
        int decades = Math.Max(0, ageYears) / 10;
        long reward = (long)decades * Math.Max(0, quantity) * Math.Max(0, tipPerDecade);
        return (int)Math.Min(int.MaxValue, reward);
    }

    /// <summary>Visit bonus = base fee × quantity × complete decades × multiplier per decade, rounded up.</summary>
    public static int CalculateVisitAgeBonus(int baseVisitFee, int ageYears, int quantity, float multiplierPerDecade)
    {
        int decades = Math.Max(0, ageYears) / 10;
        decimal bonus = Math.Max(0m, (decimal)multiplierPerDecade);
        // The int product is computed before it turns decimal, so it can overflow for very large
        // fee, quantity or decade values. Example: fee 40, quantity 3, 5 decades, multiplier 0.25
        // gives 150.
        decimal reward = Math.Max(0, baseVisitFee) * Math.Max(0, quantity) * decades * bonus;
        return (int)Math.Min(int.MaxValue, Math.Ceiling(reward));
    }
}
