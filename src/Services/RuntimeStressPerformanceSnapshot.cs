/*
 * Defines an immutable record struct of sampled tick timings.
 */
namespace CommercializationOfStardewValley.Services;

/// <summary>
/// For each area (Cos update, customers, employees) it holds the average, maximum and P95
/// milliseconds, then counts of ticks over 16, 33 and 50 ms.
/// </summary>
public readonly record struct RuntimeStressPerformanceSnapshot(
    int SampledTicks,
    double AverageCosUpdateMilliseconds,
    double MaximumCosUpdateMilliseconds,
    double P95CosUpdateMilliseconds,
    double AverageCustomerMilliseconds,
    double MaximumCustomerMilliseconds,
    double P95CustomerMilliseconds,
    double AverageEmployeeMilliseconds,
    double MaximumEmployeeMilliseconds,
    double P95EmployeeMilliseconds,
    int Over16MillisecondTicks,
    int Over33MillisecondTicks,
    int Over50MillisecondTicks);
