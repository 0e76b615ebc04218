// Stand-in for the game (StardewValley): the base of every menu: position and size, the input calls the game makes on the open menu, closing, and the shared drawing of boxes, hover text and the cursor.
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus;

public abstract class IClickableMenu
{
    /// <summary>The source of the standard menu box in Game1.menuTexture.</summary>
    private static readonly Rectangle StandardBoxSource = new(0, 256, 60, 60);

    public int xPositionOnScreen;
    public int yPositionOnScreen;
    public int width;
    public int height;
    public ClickableTextureComponent? upperRightCloseButton;
    public string closeSound = "bigDeSelect";

    protected IClickableMenu()
    {
    }

    protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
    {
        this.xPositionOnScreen = x;
        this.yPositionOnScreen = y;
        this.width = width;
        this.height = height;
        if (showUpperRightCloseButton)
        {
            this.upperRightCloseButton = new ClickableTextureComponent(
                new Rectangle(x + width - 36, y - 8, 48, 48),
                Game1.mouseCursors,
                new Rectangle(337, 494, 12, 12),
                4f);
        }
    }

    public virtual void draw(SpriteBatch b)
    {
        this.upperRightCloseButton?.draw(b);
    }

    /// <summary>A click on the close button closes the menu.</summary>
    public virtual void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (this.upperRightCloseButton != null && this.readyToClose() && this.upperRightCloseButton.containsPoint(x, y))
            this.exitThisMenu(playSound);
    }

    public virtual void receiveRightClick(int x, int y, bool playSound = true)
    {
    }

    public virtual void leftClickHeld(int x, int y)
    {
    }

    public virtual void releaseLeftClick(int x, int y)
    {
    }

    /// <summary>The menu key closes the menu when it is ready to close.</summary>
    public virtual void receiveKeyPress(Keys key)
    {
        if (key != Keys.None && Game1.options.doesInputListContain(Game1.options.menuButton, key) && this.readyToClose())
            this.exitThisMenu();
    }

    public virtual void receiveScrollWheelAction(int direction)
    {
    }

    public virtual void gamePadButtonHeld(Buttons b)
    {
    }

    public virtual bool shouldClampGamePadCursor() => false;

    public virtual void performHoverAction(int x, int y)
    {
        this.upperRightCloseButton?.tryHover(x, y, 0.5f);
    }

    public virtual void update(GameTime time)
    {
    }

    /// <summary>The game window changed size; the stand-in's menus keep their place.</summary>
    public virtual void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds)
    {
    }

    public virtual bool readyToClose() => true;

    protected virtual void cleanupBeforeExit()
    {
    }

    /// <summary>Closes the menu: its clean-up runs, then it stops being the open menu.</summary>
    public void exitThisMenu(bool playSound = true)
    {
        // Unlike the game, which also runs the menu's exit function when it closes, this stub only
        // plays the sound, runs the clean-up and clears the open menu.
        if (playSound)
            Game1.playSound(this.closeSound);
        this.cleanupBeforeExit();
        if (ReferenceEquals(Game1.activeClickableMenu, this))
            Game1.activeClickableMenu = null;
    }

    public virtual bool isWithinBounds(int x, int y)
    {
        return x - this.xPositionOnScreen < this.width
            && x - this.xPositionOnScreen >= 0
            && y - this.yPositionOnScreen < this.height
            && y - this.yPositionOnScreen >= 0;
    }

    /// <summary>Draws the cursor (an arrow from Game1.mouseCursors) where the mouse is.</summary>
    public void drawMouse(SpriteBatch b, bool ignore_transparency = false, int cursor = -1)
    {
        float transparency = ignore_transparency ? 1f : Game1.mouseCursorTransparency;
        Point mouse = Game1.getMousePosition();
        b.Draw(
            Game1.mouseCursors,
            new Vector2(mouse.X, mouse.Y),
            Game1.getSourceRectForStandardTileSheet(Game1.mouseCursors, Math.Max(0, cursor), 16, 16),
            Color.White * transparency,
            0f,
            Vector2.Zero,
            4f,
            SpriteEffects.None,
            1f);
    }

    /// <summary>Dims the world behind the menu.</summary>
    public void drawBackground(SpriteBatch b)
    {
        b.Draw(Game1.fadeToBlackRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.4f);
    }

    /// <summary>The standard menu box (from Game1.menuTexture).</summary>
    public static void drawTextureBox(SpriteBatch b, int x, int y, int width, int height, Color color)
    {
        drawTextureBox(b, Game1.menuTexture, StandardBoxSource, x, y, width, height, color);
    }

    /// <summary>
    /// A box drawn from a texture's source rectangle cut into a 3x3 grid: the corners as they are, the edges
    /// and the middle stretched to fill the box; with a shadow below it.
    /// </summary>
    public static void drawTextureBox(
        SpriteBatch b,
        Texture2D texture,
        Rectangle sourceRect,
        int x,
        int y,
        int width,
        int height,
        Color color,
        float scale = 1f,
        bool drawShadow = true,
        float draw_layer = -1f)
    {
        int cornerWidth = sourceRect.Width / 3;
        int cornerHeight = sourceRect.Height / 3;
        int drawnCornerWidth = (int)(cornerWidth * scale);
        int drawnCornerHeight = (int)(cornerHeight * scale);
        float layer = draw_layer >= 0f ? draw_layer : 0.8f - y * 1E-06f;
        if (drawShadow)
            DrawBoxPieces(b, texture, sourceRect, x - 8, y + 8, width, height, Color.Black * 0.4f, cornerWidth, cornerHeight, drawnCornerWidth, drawnCornerHeight, layer - 0.0001f);
        DrawBoxPieces(b, texture, sourceRect, x, y, width, height, color, cornerWidth, cornerHeight, drawnCornerWidth, drawnCornerHeight, layer);
    }

    private static void DrawBoxPieces(
        SpriteBatch b,
        Texture2D texture,
        Rectangle source,
        int x,
        int y,
        int width,
        int height,
        Color color,
        int cornerWidth,
        int cornerHeight,
        int drawnCornerWidth,
        int drawnCornerHeight,
        float layer)
    {
        int[] sourceColumns = { source.X, source.X + cornerWidth, source.X + source.Width - cornerWidth };
        int[] sourceRows = { source.Y, source.Y + cornerHeight, source.Y + source.Height - cornerHeight };
        int[] sourceWidths = { cornerWidth, source.Width - 2 * cornerWidth, cornerWidth };
        int[] sourceHeights = { cornerHeight, source.Height - 2 * cornerHeight, cornerHeight };
        int middleWidth = Math.Max(0, width - 2 * drawnCornerWidth);
        int middleHeight = Math.Max(0, height - 2 * drawnCornerHeight);
        int[] destColumns = { x, x + drawnCornerWidth, x + drawnCornerWidth + middleWidth };
        int[] destRows = { y, y + drawnCornerHeight, y + drawnCornerHeight + middleHeight };
        int[] destWidths = { drawnCornerWidth, middleWidth, drawnCornerWidth };
        int[] destHeights = { drawnCornerHeight, middleHeight, drawnCornerHeight };
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                if (destWidths[column] <= 0 || destHeights[row] <= 0)
                    continue;
                b.Draw(
                    texture,
                    new Rectangle(destColumns[column], destRows[row], destWidths[column], destHeights[row]),
                    new Rectangle(sourceColumns[column], sourceRows[row], sourceWidths[column], sourceHeights[row]),
                    color,
                    0f,
                    Vector2.Zero,
                    SpriteEffects.None,
                    layer);
            }
        }
    }

    /// <summary>The tooltip of an item: its description under its name.</summary>
    public static void drawToolTip(
        SpriteBatch b,
        string hoverText,
        string hoverTitle,
        Item hoveredItem,
        bool heldItem = false,
        int healAmountToDisplay = -1,
        int currencySymbol = 0,
        string? extraItemToShowIndex = null,
        int extraItemToShowAmount = -1,
        CraftingRecipe? craftingIngredients = null,
        int moneyAmountToShowAtBottom = -1)
    {
        // Food and drink show the buffs they give.
        string[]? buffIcons = hoveredItem is Object { Edibility: not Object.inedible } food
            ? food.GetFoodOrDrinkBuffs().Select(buff => buff.id).ToArray()
            : null;
        drawHoverText(
            b,
            hoverText,
            Game1.smallFont,
            heldItem ? 40 : 0,
            heldItem ? 40 : 0,
            moneyAmountToShowAtBottom,
            hoverTitle,
            healAmountToDisplay,
            buffIcons,
            hoveredItem,
            currencySymbol,
            extraItemToShowIndex,
            extraItemToShowAmount,
            -1,
            -1,
            1f,
            craftingIngredients);
    }

    public static void drawHoverText(
        SpriteBatch b,
        string text,
        SpriteFont font,
        int xOffset = 0,
        int yOffset = 0,
        int moneyAmountToDisplayAtBottom = -1,
        string? boldTitleText = null,
        int healAmountToDisplay = -1,
        string[]? buffIconsToDisplay = null,
        Item? hoveredItem = null,
        int currencySymbol = 0,
        string? extraItemToShowIndex = null,
        int extraItemToShowAmount = -1,
        int overrideX = -1,
        int overrideY = -1,
        float alpha = 1f,
        CraftingRecipe? craftingIngredients = null,
        IList<Item>? additional_craft_materials = null,
        Texture2D? boxTexture = null,
        Rectangle? boxSourceRect = null,
        Color? textColor = null,
        Color? textShadowColor = null,
        float boxScale = 1f,
        int boxWidthOverride = -1,
        int boxHeightOverride = -1)
    {
        drawHoverText(
            b,
            new StringBuilder(text ?? ""),
            font,
            xOffset,
            yOffset,
            moneyAmountToDisplayAtBottom,
            boldTitleText,
            healAmountToDisplay,
            buffIconsToDisplay,
            hoveredItem,
            currencySymbol,
            extraItemToShowIndex,
            extraItemToShowAmount,
            overrideX,
            overrideY,
            alpha,
            craftingIngredients,
            additional_craft_materials,
            boxTexture,
            boxSourceRect,
            textColor,
            textShadowColor,
            boxScale,
            boxWidthOverride,
            boxHeightOverride);
    }

    /// <summary>
    /// A box near the cursor (kept inside the screen) holding a bold title, the text and, when given, a price line.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void drawHoverText(
        SpriteBatch b,
        StringBuilder text,
        SpriteFont font,
        int xOffset = 0,
        int yOffset = 0,
        int moneyAmountToDisplayAtBottom = -1,
        string? boldTitleText = null,
        int healAmountToDisplay = -1,
        string[]? buffIconsToDisplay = null,
        Item? hoveredItem = null,
        int currencySymbol = 0,
        string? extraItemToShowIndex = null,
        int extraItemToShowAmount = -1,
        int overrideX = -1,
        int overrideY = -1,
        float alpha = 1f,
        CraftingRecipe? craftingIngredients = null,
        IList<Item>? additional_craft_materials = null,
        Texture2D? boxTexture = null,
        Rectangle? boxSourceRect = null,
        Color? textColor = null,
        Color? textShadowColor = null,
        float boxScale = 1f,
        int boxWidthOverride = -1,
        int boxHeightOverride = -1)
    {
        if (text is null || text.Length == 0)
            return;

        // The game draws buff icons, a healing amount and crafting ingredients in the tooltip, but
        // this stub ignores those arguments and draws only the title, the item's category, the
        // text and the money line.
        string body = text.ToString();
        // An item's tooltip names its category under the title, in the category's colour.
        string? category = hoveredItem?.getCategoryName();
        Color categoryColor = hoveredItem?.getCategoryColor() ?? Color.Black;
        Vector2 categorySize = string.IsNullOrEmpty(category) ? Vector2.Zero : font.MeasureString(category);
        string? money = moneyAmountToDisplayAtBottom > -1 ? moneyAmountToDisplayAtBottom + "g" : null;
        Vector2 bodySize = font.MeasureString(body);
        Vector2 titleSize = string.IsNullOrEmpty(boldTitleText) ? Vector2.Zero : Game1.dialogueFont.MeasureString(boldTitleText);
        Vector2 moneySize = money is null ? Vector2.Zero : font.MeasureString(money);
        int width = (int)Math.Max(bodySize.X, Math.Max(titleSize.X, moneySize.X)) + 32;
        int height = (int)(bodySize.Y + titleSize.Y + categorySize.Y + moneySize.Y) + 32 + (titleSize.Y > 0 ? 16 : 0) + (money is null ? 0 : 8);
        if (boxWidthOverride != -1)
            width = boxWidthOverride;
        if (boxHeightOverride != -1)
            height = boxHeightOverride;

        Point mouse = Game1.getMousePosition();
        int x = overrideX != -1 ? overrideX : mouse.X + 32 + xOffset;
        int y = overrideY != -1 ? overrideY : mouse.Y + 32 + yOffset;
        Rectangle safeArea = Utility.getSafeArea();
        if (x + width > safeArea.Right)
        {
            x = safeArea.Right - width;
            y += 16;
        }

        if (y + height > safeArea.Bottom)
        {
            x += 16;
            if (x + width > safeArea.Right)
                x = safeArea.Right - width;
            y = safeArea.Bottom - height;
        }

        drawTextureBox(b, boxTexture ?? Game1.menuTexture, boxSourceRect ?? StandardBoxSource, x, y, width, height, Color.White * alpha, boxScale);
        Color color = (textColor ?? Game1.textColor) * alpha;
        int lineY = y + 16;
        if (titleSize.Y > 0)
        {
            b.DrawString(Game1.dialogueFont, boldTitleText, new Vector2(x + 16, lineY), color);
            lineY += (int)titleSize.Y + 16;
        }

        if (categorySize.Y > 0)
        {
            b.DrawString(font, category, new Vector2(x + 16, lineY), categoryColor * alpha);
            lineY += (int)categorySize.Y + 8;
        }

        b.DrawString(font, body, new Vector2(x + 16, lineY), color);
        lineY += (int)bodySize.Y + 8;
        if (money is not null)
            b.DrawString(font, money, new Vector2(x + 16, lineY), color);
    }
}
