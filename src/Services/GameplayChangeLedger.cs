/*
 * Keeps a sequence-numbered history of gameplay variable changes inside the current save's
 * governance data and reads it back for logging. Append creates the governance block if it is
 * missing, formats both values in invariant culture and adds a numeric delta when both convert to
 * decimal. It then trims the history to the newest 512 entries. Query filters the history, sorts
 * it newest first and caps the result; Log prints that result oldest first. Every method reads
 * save.Current at call time, so each one works on whichever save is loaded then.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed class GameplayChangeLedger
{
    private const int MaximumPersistedRecords = 512;
    private readonly SaveDataService save;
    private readonly FilteredMonitor monitor;

    public GameplayChangeLedger(SaveDataService save, FilteredMonitor monitor)
    {
        this.save = save;
        this.monitor = monitor;
    }

    public GameplayChangeRecord Append<T>(
        string variableId,
        GameplayScope scope,
        string scopeKey,
        T oldValue,
        T newValue,
        GameplayChangeSource source,
        string reason)
    {
        SaveData saveData = save.Current;
        GameplayGovernanceSaveData state = saveData.GameplayGovernance ??= new GameplayGovernanceSaveData();
        // The post-increment reads NextSequence and then advances the stored counter; Math.Max
        // keeps the assigned sequence at least 1.
        long sequence = Math.Max(1L, state.NextSequence++);
        GameplayChangeRecord record = new()
        {
            Sequence = sequence,
            VariableId = variableId,
            Scope = scope,
            ScopeKey = scopeKey ?? "",
            OldValue = Format(oldValue),
            NewValue = Format(newValue),
            Delta = TryDelta(oldValue, newValue),
            Source = source,
            Reason = reason ?? "",
            GameTimestamp = Context.IsWorldReady ? Game1.Date.TotalDays * 10000L + Game1.timeOfDay : 0L
        };
        state.RecentChanges.Add(record);
        // Trims from the front, so the oldest entries go: at 515 entries the first 3 are removed.
        if (state.RecentChanges.Count > MaximumPersistedRecords)
            state.RecentChanges.RemoveRange(0, state.RecentChanges.Count - MaximumPersistedRecords);
        return record;
    }

    public IReadOnlyList<GameplayChangeRecord> Query(string variableId = "", string scopeKey = "", string sourceId = "", int maximum = 50)
    {
        // A missing governance block yields an empty result without creating one.
        IEnumerable<GameplayChangeRecord> query = save.Current.GameplayGovernance?.RecentChanges
            ?? new List<GameplayChangeRecord>();
        if (!string.IsNullOrWhiteSpace(variableId))
            query = query.Where(record => record.VariableId.Equals(variableId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(scopeKey))
            query = query.Where(record => record.ScopeKey.Contains(scopeKey, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(sourceId))
            query = query.Where(record => record.Source.SourceId.Contains(sourceId, StringComparison.OrdinalIgnoreCase));
        // Sorting newest first before Take makes the cap keep the latest records; maximum is
        // clamped to 1..200, so 0 still returns up to one record.
        return query.OrderByDescending(record => record.Sequence).Take(Math.Clamp(maximum, 1, 200)).ToList();
    }

    public void Log(string variableId = "", string scopeKey = "", string sourceId = "")
    {
        IReadOnlyList<GameplayChangeRecord> records = Query(variableId, scopeKey, sourceId);
        if (records.Count == 0)
        {
            // Info lines go through FilteredMonitor, so they appear only when DebugMode is on.
            monitor.Log("COS gameplay variable trace: no matching changes.", LogLevel.Info);
            return;
        }

        // Query returns up to 50 newest matches; they are re-sorted ascending so the log reads in
        // the order the changes happened.
        foreach (GameplayChangeRecord record in records.OrderBy(record => record.Sequence))
        {
            monitor.Log(
                $"COS variable change: seq={record.Sequence}, variable={record.VariableId}, "
                    + $"scope={record.Scope}:{record.ScopeKey}, old={record.OldValue}, new={record.NewValue}, "
                    + $"delta={record.Delta}, source={record.Source.SourceType}:{record.Source.SourceId}, "
                    + $"transaction={record.Source.TransactionId}, reason={record.Reason}",
                LogLevel.Info);
        }
    }

    private static string Format<T>(T value)
        => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Any conversion failure, such as non-numeric text, is caught and yields an empty delta.
    /// Example: old 10 and new 7.5 give "-2.5".
    /// </summary>
    private static string TryDelta<T>(T oldValue, T newValue)
    {
        try
        {
            decimal oldDecimal = Convert.ToDecimal(oldValue, System.Globalization.CultureInfo.InvariantCulture);
            decimal newDecimal = Convert.ToDecimal(newValue, System.Globalization.CultureInfo.InvariantCulture);
            return (newDecimal - oldDecimal).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return "";
        }
    }
}
