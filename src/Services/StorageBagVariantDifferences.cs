/*
 * Holds four difference flags; IsExact is true only when all are false.
 */
namespace CommercializationOfStardewValley.Services;

public readonly record struct StorageBagVariantDifferences(
    bool HardIdentity,
    bool Labels,
    bool Quality,
    bool ProductInformation)
{
    public bool IsExact => !HardIdentity && !Labels && !Quality && !ProductInformation;
}
