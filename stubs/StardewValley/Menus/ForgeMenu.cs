// Stand-in for the game (StardewValley): the forge, which makes one item out of two.
using StardewValley.Enchantments;
using StardewValley.Tools;

namespace StardewValley.Menus;

public class ForgeMenu : MenuWithInventory
{
    public ForgeMenu()
    {
    }

    /// <summary>
    /// The item made from the two: a tool on the left is enchanted (when made for real) and is
    /// itself the result; any other left item gives a new single item of its kind. Null when one is missing.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Item? CraftItem(Item left_item, Item right_item, bool forReal = false)
    {
        if (left_item is null || right_item is null)
            return null;
        if (left_item is Tool tool)
        {
            if (forReal)
                tool.AddEnchantment(new BaseEnchantment());
            return tool;
        }

        Item result = left_item.getOne();
        result.Stack = 1;
        return result;
    }

    protected override Item? Craft(Item left, Item right, bool forReal) => this.CraftItem(left, right, forReal);
}
