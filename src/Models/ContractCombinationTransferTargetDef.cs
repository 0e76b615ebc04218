/*
 * Settable data record pairing an archetype id and a combination id with an external-takeout flag.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ContractCombinationTransferTargetDef
{
    public string ArchetypeId { get; set; } = "";
    public string CombinationId { get; set; } = "";
    public bool IsExternalTakeout { get; set; }
}
