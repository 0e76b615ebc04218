// Stand-in for the game (StardewValley): the game menu's inventory page: the player's items, the picked-up item kept on the player's cursor slot.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class InventoryPage : IClickableMenu
{
    public InventoryMenu inventory;

    public InventoryPage(int x, int y, int width, int height)
        : base(x, y, width, height)
    {
        this.inventory = new InventoryMenu(x + 32, y + 32, Game1.player.Items);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        Game1.player.CursorSlotItem = this.inventory.leftClick(x, y, Game1.player.CursorSlotItem, playSound);
    }

    public override void receiveRightClick(int x, int y, bool playSound = true)
    {
        Game1.player.CursorSlotItem = this.inventory.rightClick(x, y, Game1.player.CursorSlotItem, playSound);
    }

    public override void draw(SpriteBatch b)
    {
        this.inventory.draw(b);
        Point mouse = Game1.getMousePosition();
        Game1.player.CursorSlotItem?.drawInMenu(b, new Vector2(mouse.X + 16, mouse.Y + 16), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
    }
}
