/*
 * Describes one consistency problem for a scope key and whether it was repaired.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class GameplayConsistencyIssue
{
    public string Code { get; init; } = "";
    public string ScopeKey { get; init; } = "";
    public string Message { get; init; } = "";
    public bool Repaired { get; init; }
}
