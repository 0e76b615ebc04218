// Stand-in for the game (StardewValley): the sewing machine, which makes one item out of two.
namespace StardewValley.Menus;

public class TailoringMenu : MenuWithInventory
{
    public TailoringMenu()
    {
    }

    /// <summary>The item sewn from the two: a new single item of the left item's kind. Null when one is missing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Item? CraftItem(Item left_item, Item right_item)
    {
        if (left_item is null || right_item is null)
            return null;
        Item result = left_item.getOne();
        result.Stack = 1;
        return result;
    }

    protected override Item? Craft(Item left, Item right, bool forReal) => forReal ? this.CraftItem(left, right) : null;
}
