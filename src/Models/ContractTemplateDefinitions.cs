namespace CommercializationOfStardewValley.Models;

/// <summary>
/// A contract template read from contract_templates.json. DataService.PrepareContractTemplates
/// trims the strings, turns null arrays into empty ones and clamps the numbers.
/// </summary>
public sealed class ContractTemplateDef
{
    public string Id { get; set; } = "";
    public string TitleKey { get; set; } = "";
    /// <summary>
    /// "Any", "Standard" or "Hard"; a template marked "Any" is offered at both difficulties.
    /// </summary>
    public string Difficulty { get; set; } = "Any";
    public int Weight { get; set; } = 1;
    public int StandardDurationDays { get; set; } = 1;
    public int HardDurationDays { get; set; } = 1;
    /// <summary>
    /// An empty list allows every group; the same holds for AllowedLicenseIds.
    /// </summary>
    public string[] AllowedGroupIds { get; set; } = Array.Empty<string>();
    public string[] ExcludedGroupIds { get; set; } = Array.Empty<string>();
    public string[] AllowedLicenseIds { get; set; } = Array.Empty<string>();
    public string[] RequiredCombinationIds { get; set; } = Array.Empty<string>();
    public ContractTemplateObjectiveDef[] Objectives { get; set; } = Array.Empty<ContractTemplateObjectiveDef>();
}

public sealed class ContractTemplateObjectiveDef
{
    public string Type { get; set; } = "";
    /// <summary>
    /// Blank scope fields fall back to the contract's own shop type, product form and
    /// categories.
    /// </summary>
    public string ShopTypeId { get; set; } = "";
    public string ProductForm { get; set; } = "";
    public string[] AcceptedCategoryIds { get; set; } = Array.Empty<string>();
    public int StandardRequired { get; set; }
    public int HardRequired { get; set; }
    /// <summary>
    /// Used instead of the plain requirement for high-value groups when above 0.
    /// </summary>
    public int HighValueStandardRequired { get; set; }
    public int HighValueHardRequired { get; set; }
    /// <summary>
    /// When above 0, the requirement is at least the item's market price times this value.
    /// </summary>
    public int StandardMarketPriceMultiplier { get; set; }
    public int HardMarketPriceMultiplier { get; set; }
    /// <summary>
    /// Shared cap, used only when the cap for the chosen difficulty is 0. 0 means no cap.
    /// </summary>
    public int MaximumRequired { get; set; }
    public int StandardMaximumRequired { get; set; }
    public int HardMaximumRequired { get; set; }
}

/// <summary>
/// Customer rewards of contracts, read from contract_customer_rewards.json and keyed by
/// ShopTypeId.
/// </summary>
public sealed class ContractCustomerRewardDef
{
    public string ShopTypeId { get; set; } = "";
    public string BaseCustomerArchetypeId { get; set; } = "";
    public ContractCombinationTransferTargetDef[] CombinationTargets { get; set; } = Array.Empty<ContractCombinationTransferTargetDef>();
}
