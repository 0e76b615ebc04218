/*
 * Plain data definitions for customer archetypes and the order templates they point to by string
 * id. An archetype names its template through OrderTemplateId, and a template holds an array of
 * lines, each saying what one part of an order accepts and how its quantity is set. No logic lives
 * here: every property is settable, so loaded data can overwrite any default.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class CustomerArchetypeDef
{
    public string Id { get; set; } = "";
    public string DisplayNameKey { get; set; } = "";
    /// <summary>
    /// Unlike the other string ids, which default to empty, the speech key defaults to a non-empty
    /// key.
    /// </summary>
    public string SpeechKey { get; set; } = "customer.need.category";
    public string OrderTemplateId { get; set; } = "";
    public string RequiredShopTypeId { get; set; } = "";
    public string RequiredCombinationId { get; set; } = "";
    public string RequiredShelfTypeId { get; set; } = "";
    public bool RequiredStockedShelf { get; set; }
    public string Channel { get; set; } = "InStore";
    public float Weight { get; set; } = 1f;
    public bool IsLegacyAlias { get; set; }
}

public sealed class OrderTemplateDef
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Array properties start as empty arrays rather than null, so code can enumerate a freshly
    /// built definition without a null check.
    /// </summary>
    public CustomerOrderTemplateLineDef[] Lines { get; set; } = Array.Empty<CustomerOrderTemplateLineDef>();
}

public sealed class CustomerOrderTemplateLineDef
{
    public string Id { get; set; } = "";
    public int Priority { get; set; }
    public string ShopTypeId { get; set; } = "";
    public string QuantitySourceShopTypeId { get; set; } = "";
    public string ProductForm { get; set; } = "Loose";
    public CosItemCategory[] AcceptedCategories { get; set; } = Array.Empty<CosItemCategory>();
    public string[] AcceptedItemIds { get; set; } = Array.Empty<string>();
    public bool ChooseOneAcceptedCategory { get; set; }
    public bool AcceptAnyStockedItem { get; set; }
    public string RequiredStorageState { get; set; } = "";
    public string[] RequiredFactIds { get; set; } = Array.Empty<string>();
    public string[] PreferredFactIds { get; set; } = Array.Empty<string>();
    public string SubstitutionGroup { get; set; } = "";
    public int FixedQuantity { get; set; }
    public int QuantityPerShopLevel { get; set; } = 1;
}
