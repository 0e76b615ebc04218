/*
 * Settable rule record holding a base archetype id, a list of target archetype ids (empty by
 * default) and two integer percentages.
 */
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

public sealed class ContractCustomerWeightRule
{
    public string BaseArchetypeId { get; set; } = "";
    public List<string> ActiveTargetArchetypeIds { get; set; } = new();
    public int WeightBonusPercent { get; set; }
    public int TransferPercent { get; set; }
}
