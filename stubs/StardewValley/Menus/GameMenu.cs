// Stand-in for the game (StardewValley): the tabbed game menu (inventory and crafting pages); input goes to the page shown.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus;

public class GameMenu : IClickableMenu
{
    public const int inventoryTab = 0;
    public const int craftingTab = 1;

    public readonly List<IClickableMenu> pages = new();
    public int currentTab;

    public GameMenu(int startingTab = inventoryTab)
        : base(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, true)
    {
        this.pages.Add(new InventoryPage(this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height));
        this.pages.Add(new CraftingPage(this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height));
        this.currentTab = Math.Clamp(startingTab, 0, this.pages.Count - 1);
    }

    public IClickableMenu GetCurrentPage() => this.pages[this.currentTab];

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        base.receiveLeftClick(x, y, playSound);
        if (ReferenceEquals(Game1.activeClickableMenu, this))
            this.GetCurrentPage().receiveLeftClick(x, y, playSound);
    }

    public override void receiveRightClick(int x, int y, bool playSound = true)
    {
        this.GetCurrentPage().receiveRightClick(x, y, playSound);
    }

    public override void receiveKeyPress(Keys key)
    {
        base.receiveKeyPress(key);
        this.GetCurrentPage().receiveKeyPress(key);
    }

    public override void receiveScrollWheelAction(int direction)
    {
        this.GetCurrentPage().receiveScrollWheelAction(direction);
    }

    public override void performHoverAction(int x, int y)
    {
        base.performHoverAction(x, y);
        this.GetCurrentPage().performHoverAction(x, y);
    }

    public override void update(GameTime time)
    {
        this.GetCurrentPage().update(time);
    }

    /// <summary>An item left on the inventory page's cursor slot, or crafted onto the crafting page's cursor, goes back to the inventory, or is dropped when it is full.</summary>
    protected override void cleanupBeforeExit()
    {
        ReturnToInventory(Game1.player.CursorSlotItem);
        Game1.player.CursorSlotItem = null;
        foreach (CraftingPage page in this.pages.OfType<CraftingPage>())
        {
            ReturnToInventory(page.heldItem);
            page.heldItem = null;
        }
    }

    /// <summary>Puts the item in the player's inventory, and drops what does not fit at the player's feet.</summary>
    internal static void ReturnToInventory(Item? item)
    {
        if (item is not null && Game1.player.addItemToInventory(item) is { } left)
            Game1.createItemDebris(left, Game1.player.getStandingPosition(), Game1.player.FacingDirection, Game1.player.currentLocation);
    }

    public override void draw(SpriteBatch b)
    {
        this.drawBackground(b);
        drawTextureBox(b, this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        this.GetCurrentPage().draw(b);
        base.draw(b);
        this.drawMouse(b);
    }
}
