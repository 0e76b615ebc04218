/*
 * Holds a modifier evaluation's base value, final value and the applied modifiers, which are empty
 * by default.
 */
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

public sealed class GameplayModifierEvaluation
{
    public decimal BaseValue { get; init; }
    public decimal FinalValue { get; init; }
    public IReadOnlyList<GameplayNumericModifier> AppliedModifiers { get; init; } = Array.Empty<GameplayNumericModifier>();
}
