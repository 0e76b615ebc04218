// Stand-in for the game (StardewValley): a named clickable area of a menu.
using Microsoft.Xna.Framework;

namespace StardewValley.Menus;

public class ClickableComponent
{
    public Rectangle bounds;
    public string name;
    public float scale = 1f;

    public ClickableComponent(Rectangle bounds, string name)
    {
        this.bounds = bounds;
        this.name = name;
    }

    public virtual bool containsPoint(int x, int y)
    {
        return this.bounds.Contains(x, y);
    }
}
