// Stand-in for the game (StardewValley): the forge, which makes one item out of two.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class ForgeMenu : IClickableMenu
{
    public ForgeMenu()
        : base(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, true)
    {
    }

    /// <summary>The item made from the two: the left item, worked (a new single item of its kind). Null when one is missing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Item? CraftItem(Item left_item, Item right_item, bool forReal = false)
    {
        if (left_item is null || right_item is null)
            return null;
        Item result = left_item.getOne();
        result.Stack = 1;
        return result;
    }

    public override void draw(SpriteBatch b)
    {
        drawTextureBox(b, this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        base.draw(b);
        this.drawMouse(b);
    }
}
