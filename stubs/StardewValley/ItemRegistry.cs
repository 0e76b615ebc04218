// Stand-in for the game (StardewValley): creating items from qualified ids and reading their data.
using StardewValley.ItemTypeDefinitions;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley;

public static class ItemRegistry
{
    public const string type_object = "(O)";
    public const string type_bigCraftable = "(BC)";
    public const string type_furniture = "(F)";
    public const string type_weapon = "(W)";
    public const string type_tool = "(T)";
    public const string type_hat = "(H)";
    public const string type_shirt = "(S)";
    public const string type_pants = "(P)";
    public const string type_boots = "(B)";

    private static readonly string[] KnownPrefixes = { type_object, type_bigCraftable, type_furniture, type_weapon, type_tool, type_hat, type_shirt, type_pants, type_boots };

    private static readonly Dictionary<string, ParsedItemData> data = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (int Price, int Edibility)> objectValues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds (or replaces) the data of an item type; the new game and the mod's content fill it.</summary>
    public static void Register(ParsedItemData itemData, int price = 0, int edibility = Object.inedible)
    {
        string id = QualifyItemId(itemData.QualifiedItemId.Length > 0 ? itemData.QualifiedItemId : itemData.ItemId);
        itemData.QualifiedItemId = id;
        itemData.ItemId = UnqualifyId(id);
        data[id] = itemData;
        objectValues[id] = (price, edibility);
    }

    /// <summary>The type prefix of a qualified id ("(O)..."), or null when it has none.</summary>
    public static string? GetTypePrefix(string? itemId)
    {
        if (string.IsNullOrEmpty(itemId) || itemId[0] != '(')
            return null;
        int end = itemId.IndexOf(')');
        return end > 0 ? itemId[..(end + 1)] : null;
    }

    /// <summary>The id without its type prefix.</summary>
    public static string UnqualifyId(string itemId)
    {
        string? prefix = GetTypePrefix(itemId);
        return prefix is null ? itemId : itemId[prefix.Length..];
    }

    /// <summary>The qualified id: unchanged when it has a prefix, else the registered type that has it, else an object.</summary>
    public static string QualifyItemId(string itemId)
    {
        if (GetTypePrefix(itemId) is not null)
            return itemId;
        foreach (string prefix in KnownPrefixes)
        {
            if (data.ContainsKey(prefix + itemId))
                return prefix + itemId;
        }

        return type_object + itemId;
    }

    /// <summary>The registered data of an item type, or null.</summary>
    public static ParsedItemData? GetData(string? itemId)
    {
        if (string.IsNullOrEmpty(itemId))
            return null;
        return data.TryGetValue(QualifyItemId(itemId), out var found) ? found : null;
    }

    /// <summary>The data of an item type; an "Error Item" entry for an id that has none.</summary>
    public static ParsedItemData GetDataOrErrorItem(string? itemId)
    {
        if (GetData(itemId) is { } found)
            return found;
        string id = string.IsNullOrEmpty(itemId) ? type_object + "Error" : QualifyItemId(itemId);
        return new ParsedItemData
        {
            QualifiedItemId = id,
            ItemId = UnqualifyId(id),
            InternalName = "Error Item",
            DisplayName = "Error Item",
        };
    }

    internal static bool TryGetObjectValues(string qualifiedId, out int price, out int edibility)
    {
        if (objectValues.TryGetValue(qualifiedId, out var values))
        {
            price = values.Price;
            edibility = values.Edibility;
            return true;
        }

        price = 0;
        edibility = Object.inedible;
        return false;
    }

    /// <summary>
    /// An item of the type the id names (its prefix picks the kind: object, big craftable (a
    /// chest when its data names one), furniture, weapon...). Null for an empty id when <paramref name="allowNull"/>; an id no
    /// data knows still gives an item of that id.
    /// </summary>
    public static Item? Create(string? itemId, int amount = 1, int quality = 0, bool allowNull = false)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            if (allowNull)
                return null;
            throw new ArgumentException("An item id is required.", nameof(itemId));
        }

        string id = QualifyItemId(itemId.Trim());
        string prefix = GetTypePrefix(id)!;
        string localId = UnqualifyId(id);
        data.TryGetValue(id, out var known);
        Item item = prefix switch
        {
            type_bigCraftable when known?.InternalName == "Chest" => new Chest(true, Microsoft.Xna.Framework.Vector2.Zero),
            type_bigCraftable when known?.InternalName == "Cask" => new Cask(Microsoft.Xna.Framework.Vector2.Zero),
            type_bigCraftable => new Object(Microsoft.Xna.Framework.Vector2.Zero, localId),
            type_furniture => new Furniture(localId, Microsoft.Xna.Framework.Vector2.Zero, Furniture.other, 1, 1),
            type_weapon => new MeleeWeapon(),
            type_tool when localId == "WateringCan" => new WateringCan(),
            type_tool when localId == "FishingRod" => new FishingRod(),
            type_tool => new Tool(),
            type_object => new Object(localId, 1),
            _ => new Object(localId, 1),
        };
        item.TypeDefinitionId = prefix;
        item.ItemId = localId;
        if (known is not null)
        {
            item.Name = known.InternalName;
            item.Category = known.Category;
        }

        item.Quality = quality;
        item.Stack = Math.Max(1, amount);
        return item;
    }
}
