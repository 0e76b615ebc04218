/*
 * Read-only description of a gameplay variable: id, scope, kind, persistence flag, runtime value
 * Type and description text.
 */
using System;

namespace CommercializationOfStardewValley.Models
{
    public interface IGameplayVariableDefinition
    {
        string Id { get; }
        GameplayScope Scope { get; }
        GameplayVariableKind Kind { get; }
        bool IsPersistent { get; }
        Type ValueType { get; }
        string Description { get; }
    }
}
