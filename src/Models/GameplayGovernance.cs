/*
 * Types for tracking governed gameplay variables: a source record naming what caused a change, a
 * generic variable definition with a default value, a persistence flag and a validator, a change
 * record storing old, new and delta values as strings, and save data holding a sequence counter
 * plus the recent changes.
 */
namespace CommercializationOfStardewValley.Models;

public sealed record GameplayChangeSource(
    string SourceId,
    GameplayChangeSourceType SourceType,
    string PosterId = "",
    string ItemId = "",
    string CustomerId = "",
    string ShelfId = "",
    string TransactionId = "",
    string FamilyId = "");

public sealed class GameplayVariableDefinition<T> : IGameplayVariableDefinition
{
    public string Id { get; init; } = "";
    public string Description { get; init; } = "";
    public GameplayScope Scope { get; init; }
    public GameplayVariableKind Kind { get; init; }
    public T DefaultValue { get; init; } = default!;
    public bool IsPersistent { get; init; }
    public Func<T, bool> Validator { get; init; } = null!;

    /// <summary>
    /// Reports T at runtime; for example, a GameplayVariableDefinition&lt;int&gt; returns
    /// typeof(int).
    /// </summary>
    public Type ValueType => typeof(T);
}

public sealed class GameplayChangeRecord
{
    public long Sequence { get; set; }
    public string VariableId { get; set; } = "";
    public GameplayScope Scope { get; set; }
    public string ScopeKey { get; set; } = "";
    public string OldValue { get; set; } = "";
    public string NewValue { get; set; } = "";
    public string Delta { get; set; } = "";
    /// <summary>
    /// A record that is never assigned a source reports an unknown base-system source.
    /// </summary>
    public GameplayChangeSource Source { get; set; } = new("unknown", GameplayChangeSourceType.BaseSystem);
    public string Reason { get; set; } = "";
    public long GameTimestamp { get; set; }
}

public sealed class GameplayGovernanceSaveData
{
    public long NextSequence { get; set; } = 1;
    public List<GameplayChangeRecord> RecentChanges { get; set; } = new();
}
