/*
 * Provides deterministic helpers for the shop simulation: seeding, weighting, splitting integer
 * totals and seeded picks. Seeds from StableSeed feed SelectWeightedTopIndex and
 * DeterministicShuffle, so the same save, day, scope and phase always give the same outcome. The
 * allocation methods build on each other: AllocateLargestRemainder splits a total,
 * AllocateLargestRemainderWithMinimums enforces per-entry floors on that split, and
 * AllocateScaledDemandTotal multiplies the total before splitting.
 */
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public static class ShopSimulationAlgorithms
{
    public static int StableSeed(ulong saveId, int day, string scopeId, string phase)
    {
        // Uses the 32-bit FNV-1a offset basis and prime, applied per UTF-16 character of the
        // joined key rather than per byte.
        const uint offsetBasis = 2166136261;
        uint hash = offsetBasis;
        string input = $"{saveId}|{day}|{scopeId}|{phase}";
        foreach (char character in input)
        {
            hash ^= character;
            hash *= 16777619;
        }

        // Clearing the sign bit keeps the seed non-negative for use with Random.
        return (int)(hash & int.MaxValue);
    }

    public static float WeightedTopMean(IReadOnlyList<float> orderedDescendingValues)
    {
        float sum = 0;
        float weightSum = 0;
        for (int index = 0; index < orderedDescendingValues.Count; index++)
        {
            // Weights run from n down to 1. For example, [4, 2] gives (4·2 + 2·1) / 3 ≈ 3.33.
            float weight = orderedDescendingValues.Count - index;
            sum += orderedDescendingValues[index] * weight;
            weightSum += weight;
        }

        // An empty list yields 1 rather than dividing by zero.
        return weightSum > 0 ? sum / weightSum : 1f;
    }

    public static int[] AllocateLargestRemainder(IReadOnlyList<float> weights, int total)
    {
        int[] allocation = new int[weights.Count];
        if (weights.Count == 0 || total <= 0)
            return allocation;

        // Negative weights count as zero. If no weight is positive, the code splits the total
        // equally.
        float totalWeight = weights.Sum(weight => Math.Max(0f, weight));
        if (totalWeight <= 0)
            totalWeight = weights.Count;

        List<(int Index, float Remainder)> remainders = new();
        for (int index = 0; index < weights.Count; index++)
        {
            // The all-non-positive case gives every entry weight 1, so the total is spread
            // equally.
            float weight = totalWeight == weights.Count && weights.All(value => value <= 0)
                ? 1f
                : Math.Max(0f, weights[index]);
            float exact = total * weight / totalWeight;
            allocation[index] = (int)MathF.Floor(exact);
            remainders.Add((index, exact - allocation[index]));
        }

        int assigned = allocation.Sum();
        // Leftover units go to the largest fractional parts, with ties going to the lower index.
        // For example, weights [1,1,1] and total 10 floor to [3,3,3], and then index 0 receives
        // the last unit: [4,3,3].
        foreach ((int index, _) in remainders.OrderByDescending(entry => entry.Remainder).ThenBy(entry => entry.Index))
        {
            if (assigned >= total)
                break;
            allocation[index]++;
            assigned++;
        }

        return allocation;
    }

    public static int[] AllocateLargestRemainderWithMinimums(
        IReadOnlyList<float> weights,
        IReadOnlyList<int> minimums,
        int total)
    {
        int[] result = AllocateLargestRemainder(weights, total);
        if (result.Length == 0 || total <= 0)
            return result;

        // Missing minimums count as 0 and negative ones are raised to 0.
        int[] floors = Enumerable.Range(0, result.Length)
            .Select(index => index < minimums.Count ? Math.Max(0, minimums[index]) : 0)
            .ToArray();
        int floorTotal = floors.Sum();
        // If the floors cannot all fit, they are themselves scaled down to the total
        // proportionally.
        if (floorTotal > total)
            floors = AllocateLargestRemainder(floors.Select(value => (float)value).ToArray(), total);

        for (int receiver = 0; receiver < result.Length; receiver++)
        {
            while (result[receiver] < floors[receiver])
            {
                // The donor is the entry with the most surplus over its floor, then the larger
                // count, then the lower index. Moving single units keeps the sum equal to total.
                // For example, weights [9,1] with minimums [0,3] and total 10 go from [9,1] to
                // [8,2] to [7,3].
                int donor = Enumerable.Range(0, result.Length)
                    .Where(index => result[index] > floors[index])
                    .OrderByDescending(index => result[index] - floors[index])
                    .ThenByDescending(index => result[index])
                    .ThenBy(index => index)
                    .FirstOrDefault(-1);
                // If no donor has a surplus, the receiver stays below its floor.
                if (donor < 0)
                    break;

                result[donor]--;
                result[receiver]++;
            }
        }

        return result;
    }

    public static int[] ScaleDemandAllocation(IReadOnlyList<int> allocation, int scale)
    {
        int safeScale = Math.Max(1, scale);
        int[] scaled = new int[allocation.Count];
        for (int index = 0; index < allocation.Count; index++)
            scaled[index] = (int)Math.Clamp((long)Math.Max(0, allocation[index]) * safeScale, 0L, int.MaxValue);
        return scaled;
    }

    public static int[] AllocateScaledDemandTotal(
        IReadOnlyList<float> weights,
        IReadOnlyList<int> minimums,
        int baseTotal,
        int multiplier)
    {
        // Scaling the total before allocating lets the remainder step spread the extra units,
        // rather than multiplying each already-rounded share.
        int scaledTotal = (int)Math.Clamp((long)Math.Max(0, baseTotal) * Math.Max(1, multiplier), 0L, int.MaxValue);
        return AllocateLargestRemainderWithMinimums(weights, minimums, scaledTotal);
    }

    /// <summary>
    /// Builds merchandise demand weights that preserve a wide popularity range. This differs from a
    /// direct score-proportional distribution: rank two and three remain clearly popular without
    /// allowing the top item to walk away with most of the shop's demand every day.
    /// </summary>
    public static float[] BuildRankConcentratedWeights(
        IReadOnlyList<float> popularityScores,
        float concentration)
    {
        // Each weight is the score divided by (rank + 1)^c. For example, scores [10,8,6] with c =
        // 1 give [10,4,2]. Negative scores sort as ties at zero.
        float safeConcentration = Math.Clamp(concentration, 0.1f, 3f);
        float[] weights = new float[popularityScores.Count];
        int[] ordered = Enumerable.Range(0, popularityScores.Count)
            .OrderByDescending(index => Math.Max(0f, popularityScores[index]))
            .ThenBy(index => index)
            .ToArray();

        for (int rank = 0; rank < ordered.Length; rank++)
        {
            int index = ordered[rank];
            float score = Math.Max(0.001f, popularityScores[index]);
            weights[index] = Math.Max(0.0001f, score / MathF.Pow(rank + 1, safeConcentration));
        }

        return weights;
    }

    public static float ApplyInventoryDemandBias(float baseWeight, int ownedCount, string mode)
    {
        // log2(owned + 1) gives 0 for none owned and 2 for three owned.
        float normalized = MathF.Log2(Math.Max(0, ownedCount) + 1f);
        float modeMultiplier = mode?.ToLowerInvariant() switch
        {
            "follow" => 1f + Math.Min(4f, normalized) * 0.7f,
            "challenge" => 1f / (1f + normalized * 0.55f),
            _ => 1f
        };
        return Math.Max(0.0001f, Math.Max(0.0001f, baseWeight) * modeMultiplier);
    }

    public static int[] AllocateCappedReduction(IReadOnlyList<int> capacities, int requested)
    {
        int[] result = new int[capacities.Count];
        // The request is capped at the sum of the non-negative capacities, so the result never
        // exceeds any capacity.
        int remaining = Math.Min(
            Math.Max(0, requested),
            capacities.Sum(value => Math.Max(0, value)));
        // The largest capacities are drained first. For example, capacities [2,5,3] with request 6
        // give [0,5,1].
        foreach (int index in Enumerable.Range(0, capacities.Count)
            .OrderByDescending(index => Math.Max(0, capacities[index]))
            .ThenBy(index => index))
        {
            if (remaining == 0)
                break;
            int cut = Math.Min(remaining, Math.Max(0, capacities[index]));
            result[index] = cut;
            remaining -= cut;
        }

        return result;
    }

    public static int SelectWeightedTopIndex(
        IReadOnlyList<float> orderedScores,
        int seed,
        int topK = 4,
        float temperature = 2.5f)
    {
        // An empty or single-entry list returns 0 without drawing.
        if (orderedScores.Count <= 1)
            return 0;

        int count = Math.Min(Math.Max(1, topK), orderedScores.Count);
        float best = orderedScores.Take(count).Max();
        double totalWeight = 0;
        double[] weights = new double[count];
        for (int index = 0; index < count; index++)
        {
            // This is a softmax over the first topK entries. The best score gets weight 1, and the
            // clamp keeps very low scores at about e^-20 instead of underflowing. A higher
            // temperature flattens the choice.
            weights[index] = Math.Exp(Math.Clamp((orderedScores[index] - best) / Math.Max(0.01f, temperature), -20f, 0f));
            totalWeight += weights[index];
        }

        double roll = new Random(seed).NextDouble() * totalWeight;
        for (int index = 0; index < count; index++)
        {
            roll -= weights[index];
            if (roll <= 0)
                return index;
        }

        // Covers the case where floating-point rounding leaves roll slightly above zero after the
        // loop.
        return count - 1;
    }

    public static void DeterministicShuffle<T>(
        IList<T> values,
        int seed)
    {
        Random random = new(seed);
        // A Fisher–Yates shuffle driven by a seeded Random, so the same seed reorders the same
        // list identically.
        for (int index = values.Count - 1; index > 0; index--)
        {
            int swapIndex = random.Next(index + 1);
            (values[index], values[swapIndex]) = (values[swapIndex], values[index]);
        }
    }
}
