// Stand-in for the game (StardewValley): the game menu's crafting page: a button per recipe; clicking one crafts its item onto the cursor; closing it puts that item in the inventory.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Inventories;

namespace StardewValley.Menus;

public class CraftingPage : IClickableMenu
{
    private const int ButtonSize = 64;

    /// <summary>The containers besides the player's items whose contents count as crafting materials.</summary>
    private List<IInventory>? _materialContainers;

    /// <summary>The recipe behind each recipe button.</summary>
    protected readonly Dictionary<ClickableTextureComponent, CraftingRecipe> recipeButtons = new();

    /// <summary>The crafted item on the cursor.</summary>
    public Item? heldItem;

    public CraftingPage(int x, int y, int width, int height, IEnumerable<CraftingRecipe>? recipes = null, List<IInventory>? materialContainers = null)
        : base(x, y, width, height)
    {
        this._materialContainers = materialContainers;
        int index = 0;
        int columns = Math.Max(1, (width - 64) / (ButtonSize + 8));
        foreach (CraftingRecipe recipe in recipes ?? Enumerable.Empty<CraftingRecipe>())
        {
            var button = new ClickableTextureComponent(
                new Rectangle(x + 32 + index % columns * (ButtonSize + 8), y + 32 + index / columns * (ButtonSize + 8), ButtonSize, ButtonSize),
                Game1.mouseCursors,
                new Rectangle(0, 0, 16, 16),
                4f);
            this.recipeButtons[button] = recipe;
            index++;
        }
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        foreach (ClickableTextureComponent button in this.recipeButtons.Keys)
        {
            if (button.containsPoint(x, y))
            {
                this.clickCraftingRecipe(button, playSound);
                return;
            }
        }
    }

    public override void draw(SpriteBatch b)
    {
        foreach (ClickableTextureComponent button in this.recipeButtons.Keys)
            button.draw(b);
        Point mouse = Game1.getMousePosition();
        this.heldItem?.drawInMenu(b, new Vector2(mouse.X + 16, mouse.Y + 16), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, true);
    }

    /// <summary>The crafted item left on the cursor goes to the inventory, or is dropped when it is full.</summary>
    protected override void cleanupBeforeExit()
    {
        GameMenu.ReturnToInventory(this.heldItem);
        this.heldItem = null;
    }

    /// <summary>Crafts the button's recipe when its ingredients are there: the new item goes onto the cursor, or joins the stack already there, and the ingredients are used up.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void clickCraftingRecipe(ClickableTextureComponent c, bool playSound = true)
    {
        if (!this.recipeButtons.TryGetValue(c, out CraftingRecipe? recipe)
            || !recipe.doesFarmerHaveIngredientsInInventory(this._materialContainers?.SelectMany(container => container).ToList()))
            return;

        Item crafted = recipe.createItem();
        if (this.heldItem is null)
        {
            this.heldItem = crafted;
        }
        else if (this.heldItem.canStackWith(crafted))
        {
            this.heldItem.Stack += crafted.Stack;
        }
        else
        {
            return;
        }

        recipe.consumeIngredients(this._materialContainers);
        if (playSound)
            Game1.playSound("coin");
    }
}
