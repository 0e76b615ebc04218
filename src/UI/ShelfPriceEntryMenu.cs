/*
 * Shows a centered modal for typing a positive whole-number price for one shelf slot, or for one
 * stock batch when a batch is given. The constructor resolves the item and reads the store's price
 * limit once. Keys and the OK button edit and submit the digit string in text. Every draw parses
 * that string again to show the market price, the typed price and an optional premium line. Apply
 * hands the parsed price to the store with the batch id, which is null for a slot, and closes the
 * menu only when the store accepts it.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.UI;

public sealed class ShelfPriceEntryMenu : IClickableMenu
{
    private readonly ServiceHub services;
    private readonly ShelfState shelf;
    private readonly ShelfSlotState slot;
    private readonly ShelfStockBatchState? batch;
    private readonly CosItemDef? item;
    private readonly Rectangle panel;
    private readonly Rectangle input;
    private readonly Rectangle ok;
    /// <summary>
    /// Highest price the store's limit allows. It is int.MaxValue when no limit exists, so the red
    /// warning can never trigger.
    /// </summary>
    private readonly int maxAcceptablePrice;
    /// <summary>
    /// Premium as a whole percent. For example, a MaxAcceptableRatio of 1.25 gives round(0.25 *
    /// 100) = 25, and ratios below 1 clamp to 0.
    /// </summary>
    private readonly int acceptablePremiumPercent;
    private readonly bool showAcceptablePremium;
    /// <summary>
    /// Raw digits typed so far. It may be empty or hold leading zeros, and it is parsed again
    /// wherever a number is needed.
    /// </summary>
    private string text;

    public ShelfPriceEntryMenu(ServiceHub services, ShelfState shelf, ShelfSlotState slot, ShelfStockBatchState? batch = null)
    {
        this.services = services;
        this.shelf = shelf;
        this.slot = slot;
        this.batch = batch;
        // A batch's item id takes precedence over the slot's. If the store cannot resolve the id,
        // item stays null, which hides the item name and the whole market summary.
        string itemId = batch?.ItemId ?? slot.ItemId;
        item = services.Store.TryResolveStockItemDef(itemId, out CosItemDef? resolved) ? resolved : null;
        int popupWidth = 420;
        int popupHeight = 310;
        panel = new Rectangle(
            Game1.uiViewport.Width / 2 - popupWidth / 2,
            Game1.uiViewport.Height / 2 - popupHeight / 2,
            popupWidth,
            popupHeight);
        input = new Rectangle(panel.X + 32, panel.Y + 96, panel.Width - 64, 48);
        ok = new Rectangle(panel.Right - 136, panel.Bottom - 64, 108, 44);
        // Starts from the current custom price, raised to at least 1 so the field never opens at
        // zero or below.
        text = Math.Max(1, batch?.Price.CustomPrice ?? slot.Price.CustomPrice).ToString();

        if (services.Store.TryGetShelfPriceLimit(shelf, batch?.BatchId, out MarketPurchaseDecision? limit) && limit != null)
        {
            maxAcceptablePrice = limit.MaxAcceptablePrice;
            acceptablePremiumPercent = Math.Max(0, (int)MathF.Round((limit.MaxAcceptableRatio - 1f) * 100f));
            // The premium line is hidden only when the percent is exactly 5; any other value,
            // including 0, shows it.
            showAcceptablePremium = acceptablePremiumPercent != 5;
        }
        else
        {
            maxAcceptablePrice = int.MaxValue;
            acceptablePremiumPercent = 0;
            showAcceptablePremium = false;
        }
    }

    public override void receiveKeyPress(Keys key)
    {
        if (key == Keys.Escape)
        {
            exitThisMenu();
            return;
        }

        if (key == Keys.Enter)
        {
            Apply();
            return;
        }

        if (key == Keys.Back)
        {
            if (text.Length > 0)
            {
                text = text[..^1];
            }
            return;
        }

        // Top-row and numpad digits both map to 0–9 by subtracting the first digit key of their
        // range. Any other key yields -1 and is ignored.
        int digit = key switch
        {
            >= Keys.D0 and <= Keys.D9 => key - Keys.D0,
            >= Keys.NumPad0 and <= Keys.NumPad9 => key - Keys.NumPad0,
            _ => -1
        };
        // Capping the entry at 8 digits keeps the largest possible value, 99999999, inside int
        // range, so parsing cannot overflow.
        if (digit >= 0 && text.Length < 8)
        {
            text += digit;
        }
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Only the OK button reacts to clicks, so clicking elsewhere, even outside the panel,
        // leaves the menu open.
        if (ok.Contains(x, y))
        {
            Apply();
        }
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.18f);
        IClickableMenu.drawTextureBox(b, panel.X, panel.Y, panel.Width, panel.Height, Color.White);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("shelf.price_popup.title"),
            new Rectangle(panel.X + 32, panel.Y + 18, panel.Width - 64, 32),
            Game1.textColor,
            1f,
            0.55f,
            UiTextAlignment.Left);

        if (item != null)
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                services.Store.GetItemDisplayName(item),
                new Rectangle(panel.X + 32, panel.Y + 50, panel.Width - 64, 28),
                Game1.textColor * 0.85f,
                0.82f,
                0.50f,
                UiTextAlignment.Left);
        }

        IClickableMenu.drawTextureBox(b, input.X, input.Y, input.Width, input.Height, Color.White);
        UiText.DrawBounded(
            b,
            Game1.dialogueFont,
            text.Length == 0 ? "0" : text,
            new Rectangle(input.X + 18, input.Y + 5, input.Width - 36, input.Height - 10),
            Game1.textColor,
            1f,
            0.6f,
            UiTextAlignment.Right);

        DrawMarketSummary(b);

        Point mouse = Game1.getMousePosition(true);
        bool okHover = ok.Contains(mouse);
        Rectangle okBounds = UiMotion.AnimateBounds(this, ok, okHover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        // This is the same test Apply uses, so a gray button means a click or Enter will only play
        // the cancel sound.
        bool valid = int.TryParse(text, out int price) && price > 0;
        IClickableMenu.drawTextureBox(
            b,
            okBounds.X,
            okBounds.Y,
            okBounds.Width,
            okBounds.Height,
            !valid ? Color.Gray : okHover ? Color.Wheat : Color.White);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("price_entry.ok"),
            new Rectangle(okBounds.X + 8, okBounds.Y + 5, okBounds.Width - 16, okBounds.Height - 10),
            Game1.textColor,
            1f,
            0.5f,
            UiTextAlignment.Center);
        drawMouse(b);
    }

    private void DrawMarketSummary(SpriteBatch b)
    {
        if (item == null)
        {
            return;
        }

        int basePrice = batch != null
            ? services.Store.GetCurrentShelfMarketPrice(batch)
            : services.Store.GetCurrentShelfMarketPrice(slot);
        // A parsed value is shown as at least 1. Text that fails to parse, such as an empty
        // string, shows 0.
        int customPrice = int.TryParse(text, out int parsedPrice)
            ? Math.Max(1, parsedPrice)
            : 0;
        var lines = new List<string>
        {
            I18n.Get("shelf.price_popup.market_price", new { price = basePrice }),
            I18n.Get("shelf.price_popup.custom_price", new { price = customPrice })
        };
        if (showAcceptablePremium)
        {
            lines.Add(I18n.Get("shelf.price_popup.acceptable_premium", new { percent = acceptablePremiumPercent }));
        }

        for (int i = 0; i < lines.Count; i++)
        {
            // Only the premium line can turn red, and it is always last when shown. For example,
            // with a maximum of 120 and a typed 150 it is drawn in dark red.
            bool warningLine = showAcceptablePremium && i == lines.Count - 1;
            Color color = warningLine && customPrice > maxAcceptablePrice
                ? Color.DarkRed
                : Game1.textColor * 0.85f;
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                lines[i],
                new Rectangle(panel.X + 36, input.Bottom + 12 + i * 26, panel.Width - 72, 24),
                color,
                0.78f,
                0.50f,
                UiTextAlignment.Left);
        }
    }

    private void Apply()
    {
        // Invalid input keeps the menu open with a cancel sound, so the player can go on editing.
        if (!int.TryParse(text, out int price) || price <= 0)
        {
            Game1.playSound("cancel");
            return;
        }

        // The menu closes only when the store reports success; otherwise it stays open and plays
        // the cancel sound.
        if (services.Store.TrySetShelfPrice(shelf, batch?.BatchId, price))
        {
            exitThisMenu();
        }
        else
        {
            Game1.playSound("cancel");
        }
    }
}
