// Stand-in for the game (StardewValley): the menu that shows a container's items above the player's, moving items between them with the mouse.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Objects;

namespace StardewValley.Menus;

public class ItemGrabMenu : IClickableMenu
{
    public delegate void behaviorOnItemSelect(Item item, Farmer who);

    /// <summary>The player's items.</summary>
    public InventoryMenu inventory;

    /// <summary>The container's items.</summary>
    public InventoryMenu ItemsToGrabMenu;

    /// <summary>The item on the cursor.</summary>
    public Item? heldItem;

    /// <summary>What the items belong to (a chest, for example).</summary>
    public object? context;

    /// <summary>The button right of the container's items that sorts them.</summary>
    public ClickableComponent organizeButton;

    /// <summary>The item under the cursor, whose tooltip is drawn.</summary>
    public Item? hoveredItem;

    public ItemGrabMenu(IList<Item> inventory, object? context = null)
        : base(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, true)
    {
        this.context = context;
        this.ItemsToGrabMenu = new InventoryMenu(this.xPositionOnScreen + 16, this.yPositionOnScreen + 16, inventory);
        this.inventory = new InventoryMenu(this.xPositionOnScreen + 16, this.yPositionOnScreen + 320, Game1.player.Items);
        this.organizeButton = new ClickableComponent(new Rectangle(this.xPositionOnScreen + this.width + 16, this.yPositionOnScreen + 16, 64, 64), "organize");
    }

    /// <summary>Sorts a list of items by name, joining stacks that can join; empty slots go to the end.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void organizeItemsInList(IList<Item> items)
    {
        bool keepsEmptySlots = items.Any(item => item is null);
        int slots = items.Count;
        var merged = new List<Item>();
        foreach (Item item in items.Where(item => item is not null).ToList())
        {
            foreach (Item stack in merged)
            {
                if (item.Stack > 0 && stack.canStackWith(item))
                    item.Stack = stack.addToStack(item);
            }

            if (item.Stack > 0)
                merged.Add(item);
        }

        merged.Sort((a, c) => string.Compare(a.Name, c.Name, StringComparison.OrdinalIgnoreCase));
        items.Clear();
        foreach (Item item in merged)
            items.Add(item);
        while (keepsEmptySlots && items.Count < slots)
            items.Add(null!);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        base.receiveLeftClick(x, y, playSound);
        if (this.organizeButton.containsPoint(x, y))
        {
            organizeItemsInList(this.ItemsToGrabMenu.actualInventory);
            return;
        }

        bool wasHolding = this.heldItem is not null;
        if (this.ItemsToGrabMenu.isWithinBounds(x, y))
        {
            this.heldItem = this.ItemsToGrabMenu.leftClick(x, y, this.heldItem, playSound);
            // A chest's item clicked goes straight into the player's items.
            if (!wasHolding && this.heldItem is not null && this.context is Chest)
                this.heldItem = Game1.player.addItemToInventory(this.heldItem);
        }
        else if (this.inventory.isWithinBounds(x, y))
        {
            this.heldItem = this.inventory.leftClick(x, y, this.heldItem, playSound);
            // The player's item clicked goes straight into the chest; what does not fit is held.
            if (!wasHolding && this.heldItem is not null && this.context is Chest chest)
                this.heldItem = chest.addItem(this.heldItem);
        }
    }

    public override void performHoverAction(int x, int y)
    {
        base.performHoverAction(x, y);
        this.hoveredItem = this.ItemsToGrabMenu.hover(x, y, this.heldItem) ?? this.inventory.hover(x, y, this.heldItem);
    }

    public override void receiveRightClick(int x, int y, bool playSound = true)
    {
        if (this.ItemsToGrabMenu.isWithinBounds(x, y))
            this.heldItem = this.ItemsToGrabMenu.rightClick(x, y, this.heldItem, playSound);
        else if (this.inventory.isWithinBounds(x, y))
            this.heldItem = this.inventory.rightClick(x, y, this.heldItem, playSound);
    }

    public override void draw(SpriteBatch b)
    {
        this.drawBackground(b);
        drawTextureBox(b, this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        this.ItemsToGrabMenu.draw(b);
        this.inventory.draw(b);
        base.draw(b);
        Point mouse = Game1.getMousePosition();
        this.heldItem?.drawInMenu(b, new Vector2(mouse.X + 16, mouse.Y + 16), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
        if (this.heldItem is null && this.hoveredItem is { } hovered)
            drawToolTip(b, hovered.getDescription(), hovered.DisplayName, hovered);
        this.drawMouse(b);
    }

    /// <summary>An item still on the cursor goes back to the first empty slot of the player's items, or into the container.</summary>
    protected override void cleanupBeforeExit()
    {
        if (this.heldItem is null)
            return;

        IList<Item> playerItems = this.inventory.actualInventory;
        int empty = playerItems.IndexOf(null!);
        if (empty >= 0)
            playerItems[empty] = this.heldItem;
        else
            this.ItemsToGrabMenu.actualInventory.Add(this.heldItem);
        this.heldItem = null;
    }
}
