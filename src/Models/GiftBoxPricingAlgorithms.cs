/*
 * Sums unit costs, counting negatives as zero, and rounds up to a hundred: 120, 35 and -10 sum to
 * 155, which gives 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Models;

public static class GiftBoxPricingAlgorithms
{
	public static int RoundCostToHundreds(IEnumerable<int> unitCosts)
	{
		long sum = unitCosts.Sum(value => (long)Math.Max(0, value));
		if (sum <= 0L) return 0;
		long rounded = (sum + 99L) / 100L * 100L;
		return (int)Math.Min(int.MaxValue, rounded);
	}
}
