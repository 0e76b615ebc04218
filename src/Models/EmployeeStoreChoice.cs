/*
 * Immutable record of a store branch: location, display name and opening ordinal.
 */
namespace CommercializationOfStardewValley.Models;

public sealed record EmployeeStoreChoice(
    string LocationName,
    string DisplayName,
    int OpenedOrdinal);
