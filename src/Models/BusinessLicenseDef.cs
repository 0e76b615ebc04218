namespace CommercializationOfStardewValley.Models;

/// <summary>
/// A business license read from business_licenses.json and keyed by Id.
/// </summary>
public sealed class BusinessLicenseDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    /// <summary>
    /// False marks a license that is not for sale: it is only unlocked by a special condition or
    /// a free choice.
    /// </summary>
    public bool CanPurchase { get; set; }
    public int MoneyCost { get; set; }
    /// <summary>
    /// Category names; entries that parse as a CosItemCategory, ignoring case, name the item
    /// categories the license covers.
    /// </summary>
    public string[] Categories { get; set; } = Array.Empty<string>();
    public int IconFrameIndex { get; set; }
}
