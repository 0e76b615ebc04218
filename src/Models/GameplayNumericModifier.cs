namespace CommercializationOfStardewValley.Models;

/// <summary>
/// Immutable modifier that applies a decimal value to one variable by operation and priority. It
/// stacks by default and takes an optional scope and condition.
/// </summary>
public sealed record GameplayNumericModifier(
    string VariableId,
    string SourceId,
    GameplayChangeSourceType SourceType,
    int Priority,
    ModifierOperation Operation,
    decimal Value,
    ModifierStackingPolicy StackingPolicy = ModifierStackingPolicy.Stack,
    string ScopeKey = "",
    string ConditionId = "");
