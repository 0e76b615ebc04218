// Stand-in for the game (StardewValley): a crafting or cooking recipe.
// A recipe's data is "INGREDIENT COUNT INGREDIENT COUNT.../OUTPUT [COUNT]/DISPLAY NAME", an
// ingredient being an item id or a category number (negative).
using System.Runtime.CompilerServices;

namespace StardewValley;

public class CraftingRecipe
{
    /// <summary>Cooking recipe data by name (loaded from "Data\\CookingRecipes").</summary>
    public static Dictionary<string, string>? cookingRecipes;

    /// <summary>Ingredients (id or category) and how many of each.</summary>
    public readonly Dictionary<string, int> recipeList = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The item ids the recipe makes.</summary>
    public readonly List<string> itemToProduce = new();

    public string name;

    public bool isCookingRecipe;

    public int numberProducedPerCraft = 1;

    public CraftingRecipe(string name, bool isCookingRecipe)
    {
        this.name = name;
        this.isCookingRecipe = isCookingRecipe;
        this.DisplayName = name;
        cookingRecipes ??= DataLoader.CookingRecipes(Game1.content);
        if (isCookingRecipe && cookingRecipes.TryGetValue(name, out string? data))
            this.Parse(data);
    }

    public string DisplayName { get; set; }

    private void Parse(string data)
    {
        string[] fields = data.Split('/');
        string[] ingredients = fields[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < ingredients.Length; i += 2)
            this.recipeList[ingredients[i]] = int.TryParse(ingredients[i + 1], out int count) ? count : 1;
        if (fields.Length > 1)
        {
            string[] output = fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (output.Length > 0)
                this.itemToProduce.Add(output[0]);
            if (output.Length > 1 && int.TryParse(output[1], out int produced))
                this.numberProducedPerCraft = produced;
        }

        if (fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]))
            this.DisplayName = fields[2];
    }

    /// <summary>The item fits an ingredient: its id (qualified or not), or its category for a negative number.</summary>
    public static bool ItemMatchesForCrafting(Item item, string itemId)
    {
        if (item is null || string.IsNullOrEmpty(itemId))
            return false;
        if (int.TryParse(itemId, out int category) && category < 0)
            return item.Category == category;
        return string.Equals(item.QualifiedItemId, ItemRegistry.QualifyItemId(itemId), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The player's items (and the containers') hold every ingredient in the numbers asked.</summary>
    public bool doesFarmerHaveIngredientsInInventory(IList<Item>? extraToCheck = null)
    {
        foreach ((string id, int count) in this.recipeList)
        {
            int have = Game1.player.Items.Concat(extraToCheck ?? Array.Empty<Item>())
                .Where(item => item is not null && ItemMatchesForCrafting(item, id))
                .Sum(item => item.Stack);
            if (have < count)
                return false;
        }

        return true;
    }

    /// <summary>Uses up the ingredients: from the player's items first, then the containers'.</summary>
    public void consumeIngredients(List<StardewValley.Inventories.IInventory>? additionalMaterials)
    {
        var lists = new List<IList<Item>> { Game1.player.Items };
        lists.AddRange(additionalMaterials ?? new List<StardewValley.Inventories.IInventory>());
        foreach ((string id, int count) in this.recipeList)
        {
            int left = count;
            foreach (IList<Item> list in lists)
            {
                for (int i = 0; i < list.Count && left > 0; i++)
                {
                    if (list[i] is not { } item || !ItemMatchesForCrafting(item, id))
                        continue;
                    int used = Math.Min(left, item.Stack);
                    left -= used;
                    list[i] = item.ConsumeStack(used)!;
                }
            }
        }
    }

    /// <summary>A new item of what the recipe makes (null when it makes nothing).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Item? createItem()
    {
        if (this.itemToProduce.Count == 0)
            return null;
        return ItemRegistry.Create(this.itemToProduce[0], this.numberProducedPerCraft, 0, allowNull: true);
    }
}
