/*
 * Shows a full-screen editor for one shelf: a 3-by-5 grid of slots placed around a camera offset,
 * an instruction column, a bar describing the held item, and Price and Remove buttons. Clicking a
 * slot selects it, moves the camera to it, and asks the store to stock the shelf from the player's
 * held item. The selected slot then drives the info bubble, both buttons and the F key. Draw
 * rebuilds the slot rectangles every frame from cameraOffset, and those rectangles are what clicks
 * are tested against. Pricing hands off to ShelfPriceEntryMenu by replacing the active menu.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.UI;

public class ShelfStockingMenu : IClickableMenu
{
    /// <summary>
    /// The grid holds 15 slots, indexed as row * Columns + column. Because shelf.Slots is indexed
    /// directly with 0–14, it must hold at least that many entries.
    /// </summary>
    private const int Rows = 3;
    private const int Columns = 5;

    private readonly ServiceHub services;
    private readonly ShelfState shelf;
    private readonly ShelfDef shelfDef;
    private readonly ClickableComponent priceButton;
    private readonly ClickableComponent removeButton;
    private readonly List<SlotClickTarget> slotTargets = new();
    /// <summary>
    /// This world position is placed at the panel center. It starts at zero, so slot 0 is centered
    /// first, and it is set to a slot's world position when that slot is clicked.
    /// </summary>
    private Vector2 cameraOffset;
    /// <summary>
    /// A value of -1 means no slot is selected.
    /// </summary>
    private int selectedSlotIndex = -1;

    public ShelfStockingMenu(ServiceHub services, ShelfState shelf)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.shelf = shelf;
        // An unknown definition id falls back to the first defined shelf, so the shelf name still
        // resolves.
        shelfDef = services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out ShelfDef? def)
            ? def
            : services.Data.Shelves.Values.First();
        // Slots are ensured and market prices refreshed before any slot is indexed or priced on
        // screen.
        this.services.Store.EnsureShelfSlots(this.shelf);
        this.services.Store.RefreshShelfMarketPrices(this.shelf);

        // Both buttons sit 118 px above the bottom edge, each 150 by 54, with a 20 px gap between
        // them.
        priceButton = new ClickableComponent(
            new Rectangle(Game1.uiViewport.Width - 360, Game1.uiViewport.Height - 118, 150, 54),
            "price");
        removeButton = new ClickableComponent(
            new Rectangle(Game1.uiViewport.Width - 190, Game1.uiViewport.Height - 118, 150, 54),
            "remove");
        RebuildSlots();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Hit-testing uses the rectangles from the last RebuildSlots. Because draw rebuilds them
        // each frame, they match what is on screen. The buttons are drawn over the slots of rows
        // below the panel, so a click on a button is not a click on a slot.
        foreach (SlotClickTarget target in slotTargets)
        {
            if (target.Bounds.Contains(x, y) && !priceButton.bounds.Contains(x, y) && !removeButton.bounds.Contains(x, y))
            {
                selectedSlotIndex = target.Index;
                // Moving the camera to this slot's world position makes the next rebuild draw the
                // slot at the panel center, so the grid scrolls to the clicked slot.
                cameraOffset = GetSlotWorldPosition(target.Index);
                ShelfSlotState slot = shelf.Slots[target.Index];
                // Ship marks a successful stocking, while smallSelect marks a click that only
                // selected the slot.
                if (TryStockSlot(slot))
                {
                    Game1.playSound("Ship");
                }
                else
                {
                    Game1.playSound("smallSelect");
                }
                return;
            }
        }

        ShelfSlotState? selected = GetSelectedSlot();
        // The Price and Remove buttons act only when a non-empty slot is selected, which is the
        // same rule that draws them enabled.
        if (selected is { Quantity: > 0 } && priceButton.bounds.Contains(x, y))
        {
            // The price menu replaces this one as the active menu. It gets no batch, so the price
            // applies to the slot.
            Game1.activeClickableMenu = new ShelfPriceEntryMenu(services, shelf, selected);
            return;
        }

        if (selected is { Quantity: > 0 } && removeButton.bounds.Contains(x, y))
        {
            // Only the shelf is passed to the store here, not the selected slot index.
            services.Store.TryReturnOneFromShelfToPlayer(shelf);
        }
    }

    public override void receiveKeyPress(Keys key)
    {
        if (key == Keys.Escape)
        {
            Game1.exitActiveMenu();
            return;
        }

        // F opens the same price menu as the Price button, under the same rule that the selected
        // slot must hold stock.
        if (key == Keys.F)
        {
            ShelfSlotState? selected = GetSelectedSlot();
            if (selected is { Quantity: > 0 })
            {
                Game1.activeClickableMenu = new ShelfPriceEntryMenu(services, shelf, selected);
            }
        }
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), new Color(28, 30, 38) * 0.84f);
        // The instruction column ends at x = 502, and the shelf panel starts 44 px to its right.
        Rectangle instructionPanel = new(72, 76, 430, Game1.uiViewport.Height - 150);
        Rectangle shelfPanel = new(instructionPanel.Right + 44, 74, Game1.uiViewport.Width - instructionPanel.Right - 116, Game1.uiViewport.Height - 190);
        DrawPanel(b, instructionPanel, new Color(247, 240, 218), new Color(111, 83, 40));
        DrawPanel(b, shelfPanel, new Color(84, 45, 54), new Color(121, 41, 48));
        DrawInstructions(b, instructionPanel);
        DrawShelf(b, shelfPanel);
        DrawHeldItemBar(b);
        DrawActionButtons(b);
        drawMouse(b);
    }

    /// <summary>
    /// Recomputes every slot's screen rectangle from cameraOffset, using its own fixed shelf panel
    /// rectangle that starts at x = 546.
    /// </summary>
    private void RebuildSlots()
    {
        slotTargets.Clear();
        int tileSize = 126;
        Rectangle shelfPanel = new(546, 74, Game1.uiViewport.Width - 72 - 430 - 44 - 116, Game1.uiViewport.Height - 190);
        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                // For example, row 1 and column 2 give index 7.
                int index = row * Columns + column;
                Vector2 screen = ProjectSlotToScreen(index, shelfPanel);
                slotTargets.Add(new SlotClickTarget(index, new Rectangle((int)screen.X, (int)screen.Y, tileSize, tileSize)));
            }
        }
    }

    /// <summary>
    /// Stocking needs a held item that maps to a known item definition and that the shelf accepts.
    /// After those checks, the store call decides the outcome and its result is returned.
    /// </summary>
    private bool TryStockSlot(ShelfSlotState slot)
    {
        if (!TryGetHeldCosItem(out CosItemDef? item) || item == null || !CanShelfAccept(item))
        {
            return false;
        }

        Item? heldItem = Game1.player.CurrentItem;
        if (heldItem == null)
        {
            return false;
        }

        return services.Store.TryStockShelfFromHeldItem(shelf, item, heldItem);
    }

    private bool TryGetHeldCosItem(out CosItemDef? itemDef)
    {
        itemDef = null;
        Item? item = Game1.player.CurrentItem;
        return item != null && services.Store.TryGetItemDefFromItem(item, out itemDef);
    }

    /// <summary>
    /// Eligibility comes from the gameplay query for this shelf and item. The held-item bar uses
    /// the same check for its color and text.
    /// </summary>
    private bool CanShelfAccept(CosItemDef item)
        => services.GameplayQuery.GetItemEligibility(shelf, item).CanBeShelved;

    private ShelfSlotState? GetSelectedSlot()
        => selectedSlotIndex >= 0 && selectedSlotIndex < shelf.Slots.Count
            ? shelf.Slots[selectedSlotIndex]
            : null;

    private void DrawInstructions(SpriteBatch b, Rectangle panel)
    {
        string shelfName = I18n.Get(shelfDef.NameKey);
        UiText.DrawBounded(
            b,
            Game1.dialogueFont,
            shelfName,
            new Rectangle(panel.X + 36, panel.Y + 20, panel.Width - 72, 52),
            new Color(42, 35, 28),
            1f,
            0.6f,
            UiTextAlignment.Left);
        string[] lines =
        [
            I18n.Get("shelf_stock.move"),
            I18n.Get("shelf_stock.place"),
            I18n.Get("shelf_stock.remove"),
            I18n.Get("shelf_stock.price"),
            I18n.Get("shelf_stock.finish")
        ];
        // Five strips, each 78 px tall, are stacked every 96 px starting 120 px below the panel
        // top, so the last one ends 582 px down. The panel is the viewport height minus 150, so
        // all five fit only from a viewport 732 px tall.
        int y = panel.Y + 120;
        foreach (string line in lines)
        {
            Rectangle strip = new(panel.X + 28, y, panel.Width - 56, 78);
            DrawPanel(b, strip, new Color(250, 225, 139), new Color(199, 145, 48));
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                line,
                new Rectangle(strip.X + 18, strip.Y + 10, strip.Width - 36, strip.Height - 20),
                new Color(42, 35, 28),
                0.9f,
                0.55f,
                UiTextAlignment.Left,
                UiTextVerticalAlignment.Center,
                2);
            y += 96;
        }
    }

    private void DrawShelf(SpriteBatch b, Rectangle shelfPanel)
    {
        UiText.DrawBounded(
            b,
            Game1.dialogueFont,
            I18n.Get("shelf_stock.title"),
            new Rectangle(shelfPanel.X + 38, shelfPanel.Y + 16, shelfPanel.Width - 76, 52),
            Color.White,
            1f,
            0.6f,
            UiTextAlignment.Left);

        // Rebuilt on every frame so that a camera move from the last click shows up at once.
        RebuildSlots();
        foreach (SlotClickTarget target in slotTargets)
        {
            // The highlight follows the selected slot, not the mouse position.
            bool hover = target.Index == selectedSlotIndex;
            Rectangle slotBounds = target.Bounds;
            b.Draw(Game1.staminaRect, slotBounds, hover ? new Color(255, 241, 184) : new Color(114, 67, 58));
            DrawBorder(b, slotBounds, hover ? new Color(255, 255, 230) : new Color(43, 24, 28), 4);

            // An 8 px lip is drawn 8 px below each tile, inside the 38 px gap left by the 164 px
            // row step.
            Rectangle shelfLip = new(slotBounds.X, slotBounds.Bottom + 8, slotBounds.Width, 8);
            b.Draw(Game1.staminaRect, shelfLip, new Color(221, 198, 166));

            ShelfSlotState slot = shelf.Slots[target.Index];
            // Empty slots, and slots whose item the store cannot resolve, draw only the tile and
            // its lip.
            if (slot.Quantity <= 0 || !services.Store.TryResolveStockItemDef(slot.ItemId, out CosItemDef? item) || item == null)
            {
                continue;
            }

            VanillaItemIcon.Draw(b, item, new Vector2(slotBounds.X + slotBounds.Width / 2 - 32, slotBounds.Y + slotBounds.Height / 2 - 34), 1f);
            string quantityText = slot.Quantity.ToString();
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                quantityText,
                new Rectangle(slotBounds.Right - 54, slotBounds.Bottom - 34, 44, 28),
                Color.White,
                0.9f,
                0.55f,
                UiTextAlignment.Right);
        }

        ShelfSlotState? selected = GetSelectedSlot();
        // The info bubble appears only for a selected slot that holds stock and whose item
        // resolves. It shows the slot's custom price, not the market price.
        if (selected is { Quantity: > 0 } && services.Store.TryResolveStockItemDef(selected.ItemId, out CosItemDef? selectedItem) && selectedItem != null)
        {
            Rectangle bubble = new(shelfPanel.Right - 320, shelfPanel.Y + 92, 270, 126);
            b.Draw(Game1.staminaRect, bubble, new Color(24, 28, 33) * 0.92f);
            string priceText = I18n.Get("shelf_stock.slot_info", new { quantity = selected.Quantity, price = selected.Price.CustomPrice });
            VanillaItemIcon.Draw(b, selectedItem, new Vector2(bubble.X + 16, bubble.Y + 28), 0.75f);
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                services.Store.GetItemDisplayName(selectedItem),
                new Rectangle(bubble.X + 92, bubble.Y + 18, bubble.Width - 106, 34),
                Color.White,
                0.86f,
                0.50f,
                UiTextAlignment.Left);
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                priceText,
                new Rectangle(bubble.X + 92, bubble.Y + 56, bubble.Width - 106, 48),
                new Color(226, 239, 183),
                0.72f,
                0.48f,
                UiTextAlignment.Left,
                UiTextVerticalAlignment.Center,
                2);
        }
    }

    /// <summary>
    /// Slots sit 156 px apart across a row and 164 px apart between rows, leaving 30 px and 38 px
    /// of gap around the 126 px tiles. For example, index 7 gives (312, 164).
    /// </summary>
    private Vector2 GetSlotWorldPosition(int index)
    {
        int row = index / Columns;
        int column = index % Columns;
        return new Vector2(column * 156, row * 164);
    }

    private Vector2 ProjectSlotToScreen(int index, Rectangle shelfPanel)
    {
        // Subtracting 63, half the tile width, centers a tile horizontally when its world position
        // equals cameraOffset; the 78 offset lifts it 15 px above vertical center. With
        // cameraOffset at (312, 164), index 7 lands exactly here and index 8 lands 156 px to its
        // right.
        Vector2 shelfCenter = new(shelfPanel.Center.X - 63, shelfPanel.Center.Y - 78);
        Vector2 slotPosition = GetSlotWorldPosition(index);
        return shelfCenter + (slotPosition - cameraOffset);
    }

    private void DrawHeldItemBar(SpriteBatch b)
    {
        Rectangle bar = new(540, Game1.uiViewport.Height - 132, Game1.uiViewport.Width - 620, 86);
        DrawPanel(b, bar, new Color(222, 186, 112), new Color(108, 79, 38));

        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("shelf_stock.held_title"),
            new Rectangle(bar.X + 22, bar.Y + 12, 154, bar.Height - 24),
            new Color(42, 35, 28),
            0.82f,
            0.5f,
            UiTextAlignment.Left);

        if (TryGetHeldCosItem(out CosItemDef? item) && item != null)
        {
            VanillaItemIcon.Draw(b, item, new Vector2(bar.X + 188, bar.Y + 14), 0.75f);
            // Green when the shelf accepts the held item and red otherwise; the same check picks
            // the accepted or rejected text.
            Color status = CanShelfAccept(item) ? new Color(28, 98, 54) : new Color(150, 42, 42);
            string message = services.Store.GetItemDisplayName(item) + "  " +
                (CanShelfAccept(item) ? I18n.Get("shelf_stock.accepted") : I18n.Get("shelf_stock.rejected"));
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                message,
                new Rectangle(bar.X + 260, bar.Y + 12, bar.Width - 282, bar.Height - 24),
                status,
                0.86f,
                0.5f,
                UiTextAlignment.Left,
                UiTextVerticalAlignment.Center,
                2);
        }
        else
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                I18n.Get("shelf_stock.no_held_item"),
                new Rectangle(bar.X + 188, bar.Y + 12, bar.Width - 210, bar.Height - 24),
                new Color(82, 73, 61),
                0.86f,
                0.5f,
                UiTextAlignment.Left);
        }
    }

    private void DrawActionButtons(SpriteBatch b)
    {
        ShelfSlotState? selected = GetSelectedSlot();
        // Both buttons share one enabled state: a selected slot holding at least one item.
        bool enabled = selected is { Quantity: > 0 };
        DrawButton(b, priceButton.bounds, I18n.Get("shelf_stock.price_button"), enabled);
        DrawButton(b, removeButton.bounds, I18n.Get("shelf_stock.remove_button"), enabled);
    }

    private void DrawButton(SpriteBatch b, Rectangle rect, string text, bool enabled)
    {
        // A disabled button never counts as hovered, so it keeps its gray fill whatever the mouse
        // does.
        bool hover = enabled && rect.Contains(Game1.getMousePosition(true));
        Rectangle bounds = UiMotion.AnimateBounds(this, rect, hover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        b.Draw(Game1.staminaRect, bounds, enabled
            ? (hover ? new Color(126, 220, 238) : new Color(99, 195, 222))
            : new Color(110, 117, 121));
        DrawBorder(b, bounds, new Color(28, 47, 56), 4);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            new Rectangle(bounds.X + 10, bounds.Y + 6, bounds.Width - 20, bounds.Height - 12),
            enabled ? new Color(13, 42, 52) : new Color(54, 58, 60),
            1f,
            0.5f,
            UiTextAlignment.Center);
    }

    private void DrawPanel(SpriteBatch b, Rectangle rect, Color fill, Color border)
    {
        b.Draw(Game1.staminaRect, rect, fill);
        DrawBorder(b, rect, border, 4);
    }

    /// <summary>
    /// Draws four strips inside rect that overlap at the corners, so the outer size of the
    /// rectangle is unchanged.
    /// </summary>
    private void DrawBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
    {
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    /// <summary>
    /// Pairs a slot index with its on-screen rectangle from the most recent RebuildSlots.
    /// </summary>
    private sealed record SlotClickTarget(int Index, Rectangle Bounds);
}
