/*
 * Times each update tick and its named parts with Stopwatch timestamps, and writes a stutter line
 * to the SMAPI monitor when the frame gap, the whole update or the slowest part crosses a
 * threshold. Callers run BeginUpdateTick, then StartComponent/EndComponent pairs, then
 * EndUpdateTick; part times live only for the current tick. Log lines are rate-limited by game
 * ticks, with a separate cooldown for warnings and for trace samples. While stress sampling is on,
 * each tick also adds bounded samples that GetStressSnapshot reduces to average, maximum, 95th
 * percentile and threshold counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// 固定上限の連続フレームOverheadと関心単位別時間を検出する診断。
/// 取得値は描画列挙・全保存反映を行わず、計測用途以外に配信状態を変更しない。
/// </summary>
public sealed class RuntimePerformanceDiagnostics {
    /// <summary>
    /// Frame-gap warning limit; update and part times at or above this value also count as severe,
    /// so the cooldown is skipped.
    /// </summary>
    private const double FrameGapWarningMs = 100.0;
    /// <summary>
    /// Also the bound of the stress over-50 counter.
    /// </summary>
    private const double CosUpdateWarningMs = 50.0;
    /// <summary>
    /// A part at or above this produces only a throttled trace sample; it is also the bound of the
    /// stress over-16 counter.
    /// </summary>
    private const double ComponentSampleMs = 16.0;
    private const double ComponentWarningMs = 50.0;
    /// <summary>
    /// Game ticks that must pass before another line of the same kind, warning or sample, is
    /// logged.
    /// </summary>
    private const int RepeatedWarningCooldownTicks = 60;
    /// <summary>
    /// Per-list cap; once reached, new samples overwrite the oldest through stressSampleWriteIndex.
    /// </summary>
    private const int MaximumRetainedStressSamples = 18_000;

    private readonly ServiceHub services;
    /// <summary>
    /// Calling EndComponent twice with one name in a tick keeps the last time, not the sum.
    /// </summary>
    private readonly Dictionary<string, double> componentMilliseconds = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero means no earlier tick, so the first frame gap after Reset is reported as 0.
    /// </summary>
    private long previousUpdateTimestamp;
    /// <summary>
    /// Zero until the first BeginUpdateTick, which makes EndUpdateTick a no-op.
    /// </summary>
    private long updateStartedTimestamp;
    private double frameGapMilliseconds;
    private int nextRepeatedWarningTick;
    private int nextRepeatedSampleTick;
    private bool suppressCurrentTick;
    private bool stressSampling;
    private readonly List<double> stressCosSamples = new();
    private readonly List<double> stressCustomerSamples = new();
    private readonly List<double> stressEmployeeSamples = new();
    /// <summary>
    /// The three sample lists are always written together, so one index addresses the same tick in
    /// each.
    /// </summary>
    private int stressSampleWriteIndex;
    /// <summary>
    /// Counts every sampled tick, including ones no longer retained, and stops at int.MaxValue.
    /// </summary>
    private int stressSampledTicks;
    private int stressOver16;
    private int stressOver33;
    private int stressOver50;

    public RuntimePerformanceDiagnostics(ServiceHub services) {
        this.services = services;
    }

    public void Reset() {
        previousUpdateTimestamp = 0;
        updateStartedTimestamp = 0;
        frameGapMilliseconds = 0;
        nextRepeatedWarningTick = 0;
        nextRepeatedSampleTick = 0;
        suppressCurrentTick = false;
        componentMilliseconds.Clear();
        StopStressSampling();
        stressCosSamples.Clear();
        stressCustomerSamples.Clear();
        stressEmployeeSamples.Clear();
        stressSampleWriteIndex = 0;
        stressSampledTicks = 0;
        stressOver16 = 0;
        stressOver33 = 0;
        stressOver50 = 0;
    }

    /// <summary>
    /// Example: two calls a fifth of a second apart give a frame gap of 200 ms, which is severe.
    /// </summary>
    public void BeginUpdateTick(bool suppressDiagnostics = false) {
        long now = Stopwatch.GetTimestamp();
        frameGapMilliseconds = previousUpdateTimestamp == 0
            ? 0
            : ToMilliseconds(now - previousUpdateTimestamp);
        previousUpdateTimestamp = now;
        updateStartedTimestamp = now;
        suppressCurrentTick = suppressDiagnostics;
        // Cleared so parts timed in the previous tick cannot show up in this tick's log.
        componentMilliseconds.Clear();
    }

    public long StartComponent() {
        return Stopwatch.GetTimestamp();
    }

    public void EndComponent(string component, long startedTimestamp) {
        double elapsed = ToMilliseconds(Stopwatch.GetTimestamp() - startedTimestamp);
        componentMilliseconds[component] = elapsed;
    }

    public void EndUpdateTick() {
        if (updateStartedTimestamp == 0 || suppressCurrentTick) {
            return;
        }
        double updateMilliseconds = ToMilliseconds(Stopwatch.GetTimestamp() - updateStartedTimestamp);
        // Parts that were not timed this tick are sampled as 0 ms.
        if (stressSampling) {
            AddStressSample(
                updateMilliseconds,
                componentMilliseconds.GetValueOrDefault("customers"),
                componentMilliseconds.GetValueOrDefault("employees"));
            if (updateMilliseconds >= ComponentSampleMs) {
                stressOver16++;
            }
            if (updateMilliseconds >= 33.0) {
                stressOver33++;
            }
            if (updateMilliseconds >= CosUpdateWarningMs) {
                stressOver50++;
            }
        }
        // The "none" pair keeps the log format valid when no part was timed.
        var slowest = componentMilliseconds.Count == 0
            ? new KeyValuePair<string, double>("none", 0)
            : componentMilliseconds.MaxBy(pair => pair.Value);
        bool frameWarning = frameGapMilliseconds >= FrameGapWarningMs;
        bool updateWarning = updateMilliseconds >= CosUpdateWarningMs;
        bool componentWarning = slowest.Value >= ComponentSampleMs;
        bool breachWarning = slowest.Value >= ComponentWarningMs;
        // Nothing crossed a threshold, so nothing is logged.
        if (!frameWarning && !updateWarning && !componentWarning) {
            return;
        }

        bool actionableWarning = frameWarning || updateWarning || breachWarning;
        bool severe = frameGapMilliseconds >= 200.0 || updateMilliseconds >= FrameGapWarningMs || slowest.Value >= FrameGapWarningMs;
        if (actionableWarning) {
            // Example: a 60 ms update at tick 1000 logs and blocks until 1060; another 60 ms at
            // 1030 is dropped, but 120 ms at 1030 is severe, logs, and moves the block to 1090.
            if (!severe && Game1.ticks < nextRepeatedWarningTick) {
                return;
            }
            nextRepeatedWarningTick = Game1.ticks + RepeatedWarningCooldownTicks;
        } else {
            if (Game1.ticks < nextRepeatedSampleTick) {
                return;
            }
            nextRepeatedSampleTick = Game1.ticks + RepeatedWarningCooldownTicks;
        }
        string components = string.Join(",",
            componentMilliseconds
                .OrderByDescending(pair => pair.Value)
                .Select(pair => $"{pair.Key}={pair.Value:0.###}ms"));
        string location = Game1.currentLocation?.NameOrUniqueName ?? "none";
        int customerCount = services.Save.Current.MirrorCustomers.Count;
        // Employees come from the shared progression or from every player's progression; only
        // those that have not quit are counted.
        IEnumerable<EmployeeState> employees = services.ProgressScopes.UsesSharedProgression
            ? services.Save.Current.SharedProgression.Employees
            : services.Save.Current.PlayerProgressions.SelectMany(state => state.Progression.Employees);
        int employeeCount = employees.Count(employee => !employee.HasQuit);
        // A frame gap alone, with a fast update and parts, points outside this update.
        string source = updateWarning || componentWarning ? "cos-update" : "outside-cos-update";
        services.Monitor.Log(
            $"COS stutter diagnostic: source={source}, frameGapMs={frameGapMilliseconds:0.###}, gameElapsedMs={Game1.currentGameTime?.ElapsedGameTime.TotalMilliseconds ?? 0:0.###}, cosUpdateMs={updateMilliseconds:0.###}, slowest={slowest.Key}:{slowest.Value:0.###}ms, components=[{components}], tick={Game1.ticks}, day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, loc={location}, customers={customerCount}, employees={employeeCount}, menu={Game1.activeClickableMenu?.GetType().Name ?? "none"}",
            actionableWarning ? LogLevel.Warn : LogLevel.Trace);
    }

    public void LogStandaloneIfSlow(
        string operation,
        long startedTimestamp,
        double warningMilliseconds,
        string detail) {
        double elapsedMilliseconds = ToMilliseconds(Stopwatch.GetTimestamp() - startedTimestamp);
        // The limit never drops below 1 ms, so zero or negative limits still filter fast calls.
        if (elapsedMilliseconds < Math.Max(1.0, warningMilliseconds)) {
            return;
        }
        services.Monitor.Log(
            $"COS slow operation: operation={operation}, elapsedMs={elapsedMilliseconds:0.###}, thresholdMs={warningMilliseconds:0.###}, tick={Game1.ticks}, day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, loc={Game1.currentLocation?.NameOrUniqueName ?? "none"}, {detail}", LogLevel.Warn);
    }

    private static double ToMilliseconds(long stopwatchTicks) {
        // Negative differences become 0; e.g. Frequency ticks convert to 1000 ms.
        return Math.Max(0, stopwatchTicks) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Clears earlier samples and counters; part times of the running tick are left alone.
    /// </summary>
    public void StartStressSampling() {
        stressSampling = true;
        stressCosSamples.Clear();
        stressCustomerSamples.Clear();
        stressEmployeeSamples.Clear();
        stressSampleWriteIndex = 0;
        stressSampledTicks = 0;
        stressOver16 = 0;
        stressOver33 = 0;
        stressOver50 = 0;
    }

    /// <summary>
    /// Counters cover all sampled ticks, while average, maximum and percentile cover only the
    /// retained samples; empty lists yield 0.
    /// </summary>
    public RuntimeStressPerformanceSnapshot GetStressSnapshot() {
        return new RuntimeStressPerformanceSnapshot(
            stressSampledTicks,
            Average(stressCosSamples),
            Maximum(stressCosSamples),
            Percentile95(stressCosSamples),
            Average(stressCustomerSamples),
            Maximum(stressCustomerSamples),
            Percentile95(stressCustomerSamples),
            Average(stressEmployeeSamples),
            Maximum(stressEmployeeSamples),
            Percentile95(stressEmployeeSamples),
            stressOver16,
            stressOver33,
            stressOver50);
    }

    /// <summary>
    /// Keeps collected samples so a snapshot can still be taken after stopping.
    /// </summary>
    public void StopStressSampling() {
        stressSampling = false;
    }

    private void AddStressSample(
        double cosMilliseconds,
        double customerMilliseconds,
        double employeeMilliseconds) {
        if (stressSampledTicks < int.MaxValue) {
            stressSampledTicks++;
        }
        // Lists grow until the cap, then switch to overwriting in ring order.
        if (stressCosSamples.Count < MaximumRetainedStressSamples) {
            stressCosSamples.Add(cosMilliseconds);
            stressCustomerSamples.Add(customerMilliseconds);
            stressEmployeeSamples.Add(employeeMilliseconds);
            return;
        }

        stressCosSamples[stressSampleWriteIndex] = cosMilliseconds;
        stressCustomerSamples[stressSampleWriteIndex] = customerMilliseconds;
        stressEmployeeSamples[stressSampleWriteIndex] = employeeMilliseconds;
        stressSampleWriteIndex = (stressSampleWriteIndex + 1) % MaximumRetainedStressSamples;
    }

    private static double Average(IReadOnlyCollection<double> values) {
        return values.Count == 0 ? 0 : values.Average();
    }

    private static double Maximum(IReadOnlyCollection<double> values) {
        return values.Count == 0 ? 0 : values.Max();
    }

    private static double Percentile95(IReadOnlyCollection<double> values) {
        if (values.Count == 0) {
            return 0;
        }
        double[] ordered = values.OrderBy(value => value).ToArray();
        // Nearest-rank index: 20 samples give ceil(19) - 1 = 18, the 19th smallest; 1 sample gives
        // index 0.
        int rank = Math.Clamp((int)Math.Ceiling(ordered.Length * 0.95) - 1, 0, ordered.Length - 1);
        return ordered[rank];
    }
}
