// Stand-in for the game (StardewValley): a menu over the player's items with two ingredient spots and a craft button (the forge and the sewing machine).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public abstract class MenuWithInventory : IClickableMenu
{
    /// <summary>The player's items.</summary>
    public InventoryMenu inventory;

    /// <summary>The two ingredient spots, left and right.</summary>
    public ClickableComponent leftIngredientSpot;
    public ClickableComponent rightIngredientSpot;

    /// <summary>The items put in the spots (taken from the player's items).</summary>
    public Item? leftIngredient;
    public Item? rightIngredient;

    public ClickableComponent craftButton;

    protected MenuWithInventory()
        : base(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, true)
    {
        this.leftIngredientSpot = new ClickableComponent(new Rectangle(this.xPositionOnScreen + 64, this.yPositionOnScreen + 64, 64, 64), "left");
        this.rightIngredientSpot = new ClickableComponent(new Rectangle(this.xPositionOnScreen + 192, this.yPositionOnScreen + 64, 64, 64), "right");
        this.craftButton = new ClickableComponent(new Rectangle(this.xPositionOnScreen + 320, this.yPositionOnScreen + 64, 64, 64), "craft");
        this.inventory = new InventoryMenu(this.xPositionOnScreen + 16, this.yPositionOnScreen + 320, Game1.player.Items);
    }

    /// <summary>The item the two ingredients make; <paramref name="forReal"/> when it is being made, not shown.</summary>
    protected abstract Item? Craft(Item left, Item right, bool forReal);

    /// <summary>
    /// A click on one of the player's items puts it in the first empty spot; a click on a spot
    /// gives its item back; a click on the craft button makes the item (when both spots are
    /// filled): the left ingredient and one of the right are used up, the result goes to the player.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        base.receiveLeftClick(x, y, playSound);
        if (this.inventory.isWithinBounds(x, y) && (this.leftIngredient is null || this.rightIngredient is null))
        {
            Item? picked = this.inventory.leftClick(x, y, null, playSound);
            if (this.leftIngredient is null)
                this.leftIngredient = picked;
            else
                this.rightIngredient = picked;
        }
        else if (this.leftIngredientSpot.containsPoint(x, y) && this.leftIngredient is not null)
        {
            this.leftIngredient = Game1.player.addItemToInventory(this.leftIngredient);
        }
        else if (this.rightIngredientSpot.containsPoint(x, y) && this.rightIngredient is not null)
        {
            this.rightIngredient = Game1.player.addItemToInventory(this.rightIngredient);
        }
        else if (this.craftButton.containsPoint(x, y) && this.leftIngredient is { } left && this.rightIngredient is { } right)
        {
            if (this.Craft(left, right, true) is not { } made)
                return;
            this.leftIngredient = ReferenceEquals(made, left) ? null : left.ConsumeStack(1);
            this.rightIngredient = right.ConsumeStack(1);
            if (Game1.player.addItemToInventory(made) is { } left_over)
                Game1.createItemDebris(left_over, Game1.player.getStandingPosition(), Game1.player.FacingDirection, Game1.player.currentLocation);
            Game1.playSound("coin");
        }
    }

    /// <summary>Ingredients still in the spots go back to the player.</summary>
    protected override void cleanupBeforeExit()
    {
        foreach (Item? item in new[] { this.leftIngredient, this.rightIngredient })
        {
            if (item is not null && Game1.player.addItemToInventory(item) is { } left)
                Game1.createItemDebris(left, Game1.player.getStandingPosition(), Game1.player.FacingDirection, Game1.player.currentLocation);
        }

        this.leftIngredient = this.rightIngredient = null;
    }

    public override void draw(SpriteBatch b)
    {
        drawTextureBox(b, this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        foreach (ClickableComponent spot in new[] { this.leftIngredientSpot, this.rightIngredientSpot, this.craftButton })
            drawTextureBox(b, spot.bounds.X, spot.bounds.Y, spot.bounds.Width, spot.bounds.Height, Color.White);
        this.leftIngredient?.drawInMenu(b, new Vector2(this.leftIngredientSpot.bounds.X, this.leftIngredientSpot.bounds.Y), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
        this.rightIngredient?.drawInMenu(b, new Vector2(this.rightIngredientSpot.bounds.X, this.rightIngredientSpot.bounds.Y), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
        this.inventory.draw(b);
        base.draw(b);
        this.drawMouse(b);
    }
}
