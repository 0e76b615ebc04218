/*
 * Sums ledger revenue per day. The business variants first drop entries whose type key matches the
 * final-settlement key, ignoring case, and then reuse the settlement methods.
 * BuildRecentCalendarDays returns an ascending, gap-free run of days ending at the given day, with
 * zero for days that have no entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public readonly record struct RevenueSettlementEntry(int Day, int Amount);

public readonly record struct RevenueLedgerEntry(int Day, int Amount, string TypeKey);
public readonly record struct DailyRevenueTotal(int Day, int Total);

public static class RevenueHistoryAlgorithms
{
    public static int GetBusinessTotalForDay(
        IEnumerable<RevenueLedgerEntry> entries,
        int day,
        string finalSettlementTypeKey)
    {
        return GetTotalForDay(SelectBusinessEntries(entries, finalSettlementTypeKey), day);
    }

    public static IReadOnlyList<DailyRevenueTotal> BuildRecentBusinessCalendarDays(
        IEnumerable<RevenueLedgerEntry> entries,
        int endDayInclusive,
        int dayCount,
        string finalSettlementTypeKey)
    {
        return BuildRecentCalendarDays(SelectBusinessEntries(entries, finalSettlementTypeKey), endDayInclusive, dayCount);
    }

    public static int GetTotalForDay(IEnumerable<RevenueSettlementEntry> settlements, int day)
    {
        return settlements
            .Where(entry => entry.Day == day)
            .Sum(entry => entry.Amount);
    }

    public static IReadOnlyList<DailyRevenueTotal> BuildRecentCalendarDays(
        IEnumerable<RevenueSettlementEntry> settlements,
        int endDayInclusive,
        int dayCount)
    {
        // A negative end day or a non-positive count yields an empty list rather than an
        // exception.
        if (endDayInclusive < 0 || dayCount <= 0)
        {
            return Array.Empty<DailyRevenueTotal>();
        }

        // This keeps the window from starting before day 0; for example, end 2 with count 7 gives
        // 3 days (0, 1, 2), while end 10 with count 7 gives days 4 to 10.
        int elapsedDayCount = Math.Min(dayCount, endDayInclusive + 1);
        int startDay = endDayInclusive - elapsedDayCount + 1;
        Dictionary<int, int> totalsByDay = settlements
            .Where(entry => entry.Day >= startDay && entry.Day <= endDayInclusive)
            .GroupBy(entry => entry.Day)
            .ToDictionary(group => group.Key, group => group.Sum(entry => entry.Amount));

        var days = new List<DailyRevenueTotal>(elapsedDayCount);
        for (int day = startDay; day <= endDayInclusive; day++)
        {
            // GetValueOrDefault supplies 0 for days with no entries, so every day in the window
            // appears once.
            days.Add(new DailyRevenueTotal(day, totalsByDay.GetValueOrDefault(day)));
        }

        return days;
    }

    private static IEnumerable<RevenueSettlementEntry> SelectBusinessEntries(
        IEnumerable<RevenueLedgerEntry> entries,
        string finalSettlementTypeKey)
    {
        // The comparison is ordinal and ignores case, so the key matches whatever its casing.
        // TypeKey is dropped once filtering is done.
        return entries
            .Where(entry =>
                !entry.TypeKey.Equals(finalSettlementTypeKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => new RevenueSettlementEntry(entry.Day, entry.Amount));
    }
}
