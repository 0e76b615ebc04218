// Stand-in for the game (StardewValley): a grid of item slots over a list of items (a slot component named by its index for each place in the list); clicks pick up, put down, stack and swap items.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Tools;

namespace StardewValley.Menus;

public class InventoryMenu : IClickableMenu
{
    public delegate bool highlightThisItem(Item i);

    private const int SlotSize = 64;

    /// <summary>One component per slot, named by the slot's index in <see cref="actualInventory"/>.</summary>
    public List<ClickableComponent> inventory = new();

    /// <summary>The items the slots show; an empty slot holds null.</summary>
    public IList<Item> actualInventory;

    /// <summary>Which items may be picked up (the others are drawn dimmed).</summary>
    public highlightThisItem highlightMethod;

    public string moveItemSound = "dwop";

    public InventoryMenu(int xPosition, int yPosition, IList<Item> actualInventory, int capacity = -1, int rows = 3, highlightThisItem? highlightMethod = null)
        : base(xPosition, yPosition, 0, 0)
    {
        this.actualInventory = actualInventory;
        this.highlightMethod = highlightMethod ?? (_ => true);
        int slots = capacity > 0 ? capacity : Math.Max(actualInventory.Count, 36);
        int columns = Math.Max(1, (slots + Math.Max(1, rows) - 1) / Math.Max(1, rows));
        for (int i = 0; i < slots; i++)
        {
            this.inventory.Add(new ClickableComponent(
                new Rectangle(xPosition + i % columns * SlotSize, yPosition + i / columns * (SlotSize + 4), SlotSize, SlotSize),
                i.ToString()));
        }

        this.width = columns * SlotSize;
        this.height = (slots + columns - 1) / columns * (SlotSize + 4);
    }

    /// <summary>
    /// A left click on a slot: with nothing held, picks up the slot's item; otherwise puts the held item down, stacking onto
    /// a matching item or swapping with a different one. Returns what is held afterwards.
    /// </summary>
    public Item? leftClick(int x, int y, Item? toPlace, bool playSound = true)
    {
        int index = this.GetSlotAt(x, y);
        if (index < 0)
            return toPlace;

        this.EnsureSlot(index);
        Item? slotItem = this.actualInventory[index];
        if (slotItem is not null && !this.highlightMethod(slotItem))
            return toPlace;

        if (toPlace is null)
        {
            if (slotItem is null)
                return null;
            this.actualInventory[index] = null!;
            this.PlayMoveSound(playSound);
            return slotItem;
        }

        this.PlayMoveSound(playSound);
        return Utility.addItemToInventory(toPlace, index, this.actualInventory);
    }

    /// <summary>The item in the slot under the point, if any.</summary>
    public Item? hover(int x, int y, Item? heldItem)
    {
        int index = this.GetSlotAt(x, y);
        return index >= 0 && index < this.actualInventory.Count ? this.actualInventory[index] : null;
    }

    /// <summary>
    /// A right click on a slot takes one of its items: into a new held stack, or onto a held stack it can join. Returns what
    /// is held afterwards.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual Item? rightClick(int x, int y, Item? toAddTo, bool playSound = true, bool onlyCheckToolAttachments = false)
    {
        int index = this.GetSlotAt(x, y);
        if (index < 0 || index >= this.actualInventory.Count)
            return toAddTo;

        Item? slotItem = this.actualInventory[index];
        // A held object right-clicked onto a tool with attachment slots is attached to it.
        if (toAddTo is Object held && slotItem is Tool { attachments.Length: > 0 } tool)
        {
            this.PlayMoveSound(playSound);
            return tool.attach(held);
        }

        if (onlyCheckToolAttachments)
            return toAddTo;
        if (slotItem is null || !this.highlightMethod(slotItem))
            return toAddTo;

        if (toAddTo is not null && (!toAddTo.canStackWith(slotItem) || toAddTo.Stack >= toAddTo.maximumStackSize()))
            return toAddTo;

        Item one = slotItem.getOne();
        one.Stack = 1;
        slotItem.Stack--;
        if (slotItem.Stack <= 0)
            this.actualInventory[index] = null!;
        this.PlayMoveSound(playSound);
        if (toAddTo is null)
            return one;

        toAddTo.Stack++;
        return toAddTo;
    }

    public override void draw(SpriteBatch b)
    {
        for (int i = 0; i < this.inventory.Count; i++)
        {
            Rectangle slot = this.inventory[i].bounds;
            drawTextureBox(b, slot.X, slot.Y, slot.Width, slot.Height, Color.White);
            Item? item = i < this.actualInventory.Count ? this.actualInventory[i] : null;
            if (item is not null)
            {
                item.drawInMenu(
                    b,
                    new Vector2(slot.X, slot.Y),
                    1f,
                    this.highlightMethod(item) ? 1f : 0.25f,
                    0.865f,
                    StackDrawType.Draw,
                    Color.White,
                    true);
            }
        }
    }

    private int GetSlotAt(int x, int y)
    {
        foreach (ClickableComponent slot in this.inventory)
        {
            if (slot.containsPoint(x, y))
                return int.Parse(slot.name);
        }

        return -1;
    }

    /// <summary>Grows a list without empty slots (a chest's) up to the clicked slot.</summary>
    private void EnsureSlot(int index)
    {
        while (this.actualInventory.Count <= index)
            this.actualInventory.Add(null!);
    }

    private void PlayMoveSound(bool playSound)
    {
        if (playSound)
            Game1.playSound(this.moveItemSound);
    }
}
