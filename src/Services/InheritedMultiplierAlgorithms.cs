/*
 * Helpers for merging multipliers. Combine adds each multiplier's distance from 1 instead of
 * multiplying, so 1.2 and 1.1 give 1.3 rather than 1.32; each input and the result are floored at
 * 0.01. WeightedAverage averages by quantity.
 */
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Services;

public static class InheritedMultiplierAlgorithms
{
    public static decimal Combine(IEnumerable<decimal> multipliers)
    {
        decimal combined = 1m;
        foreach (decimal multiplier in multipliers)
        {
            combined += Math.Max(0.01m, multiplier) - 1m;
        }

        return Math.Max(0.01m, combined);
    }

    public static decimal WeightedAverage(IEnumerable<(decimal Multiplier, int Quantity)> rows)
    {
        decimal totalUnits = 0m;
        int totalQuantity = 0;
        foreach ((decimal multiplier, int quantity) in rows)
        {
            int safeQuantity = Math.Max(0, quantity);
            if (safeQuantity == 0)
            {
                continue;
            }

            totalUnits += Math.Max(0.01m, multiplier) * safeQuantity;
            totalQuantity += safeQuantity;
        }

        // Rows with zero or negative quantity are skipped. For example, (1.5, 2), (1.0, 0) and
        // (0.9, -3) give 1.5, and no countable rows give 1.
        return totalQuantity > 0 ? totalUnits / totalQuantity : 1m;
    }
}
