/*
 * Shows a full-screen menu listing the in-store customer pool for one location, each row giving a
 * translated name, its probability as a percentage, and its source and weight. The constructor
 * fixes the location and lays out a centered panel. Draw re-queries the pool every frame and clips
 * the scrolled rows to the list area, and the scroll handler queries the same pool to clamp its
 * offset. Only the close button reacts to clicks.
 */
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;
using System;
using System.Linq;

namespace CommercializationOfStardewValley.UI;

public sealed class CustomerPoolMenu : IClickableMenu
{
    /// <summary>
    /// Each entry slot is 88 pixels tall, but the row box is drawn 8 pixels shorter so a gap
    /// separates rows.
    /// </summary>
    private const int RowHeight = 88;
    private readonly ServiceHub services;
    private readonly string locationName;
    private readonly Rectangle panel;
    private readonly Rectangle listArea;
    private readonly ClickableTextureComponent closeButton;
    /// <summary>
    /// Index of the first drawn entry; the scroll handler keeps it between zero and the entry count
    /// minus the rows that fit.
    /// </summary>
    private int scrollOffset;

    public CustomerPoolMenu(ServiceHub services, string? locationName = null) : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        // The location falls back in order: the trimmed argument, the current location, the first
        // store branch, then "Farm".
        this.locationName = !string.IsNullOrWhiteSpace(locationName)
            ? locationName.Trim()
            : Game1.currentLocation?.NameOrUniqueName
              ?? services.Save.Current.StoreBranches.FirstOrDefault()?.LocationName
              ?? "Farm";
        const int width = 920;
        const int height = 700;
        // The panel is 920 by 700 unless that would leave under 40 pixels on a side; an 800-wide
        // viewport gives width 720 at X 40.
        panel = new((Game1.uiViewport.Width - Math.Min(width, Game1.uiViewport.Width - 80)) / 2, (Game1.uiViewport.Height - Math.Min(height, Game1.uiViewport.Height - 80)) / 2, Math.Min(width, Game1.uiViewport.Width - 80), Math.Min(height, Game1.uiViewport.Height - 80));
        // The list starts 112 pixels down, below the title and subtitle bands.
        listArea = new(panel.X + 36, panel.Y + 112, panel.Width - 72, panel.Height - 160);
        closeButton = new(new(panel.Right - 56, panel.Y + 16, 48, 48), Game1.mouseCursors, new(337, 494, 12, 12), 4f);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Clicks outside the close button do nothing.
        if (!closeButton.containsPoint(x, y))
        {
            return;
        }
        if (playSound)
        {
            Game1.playSound("bigDeSelect");
        }
        Game1.exitActiveMenu();
    }

    public override void receiveScrollWheelAction(int direction)
    {
        var entries = services.ShopProfiles.GetCustomerPool(locationName, "InStore");
        int visible = Math.Max(1, listArea.Height / RowHeight);
        // A negative wheel direction moves down one row. With a 700-tall panel the list is 540
        // high, so 6 rows fit; 10 entries then allow offsets 0 to 4.
        scrollOffset = Math.Clamp(scrollOffset + (direction < 0 ? 1 : -1), 0, Math.Max(0, entries.Count - visible));
        Game1.playSound("shiny4");
    }

    public override void draw(SpriteBatch b)
    {
        drawBackground(b);
        drawTextureBox(b, panel.X, panel.Y, panel.Width, panel.Height, Color.White);
        var entries = services.ShopProfiles.GetCustomerPool(locationName, "InStore");
        string branchName = services.Store.GetBranchDisplayName(locationName);
        UiText.DrawBounded(b, Game1.dialogueFont, I18n.Get("customer_pool.title", new { location = branchName }), new Rectangle(panel.X + 40, panel.Y + 20, panel.Width - 112, 50), Game1.textColor, minScale: 0.6f);
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("customer_pool.subtitle", new { count = entries.Count }), new Rectangle(panel.X + 42, panel.Y + 70, panel.Width - 84, 30), Game1.textColor * 0.75f, minScale: 0.58f);
        if (entries.Count == 0)
        {
            string empty = I18n.Get("customer_pool.empty");
            UiText.DrawBounded(b, Game1.smallFont, empty, new Rectangle(listArea.X + 24, listArea.Center.Y - 28, listArea.Width - 48, 56), Game1.textColor * 0.7f, alignment: UiTextAlignment.Center, verticalAlignment: UiTextVerticalAlignment.Center, maxLines: 2);
        }
        else
        {
            // The batch must be ended and restarted to apply a scissor test, so the current
            // scissor and rasterizer are saved for restoring afterwards.
            var previousScissor = b.GraphicsDevice.ScissorRectangle;
            var previousRasterizer = b.GraphicsDevice.RasterizerState;
            var scissorRasterizer = new RasterizerState { ScissorTestEnable = true };
            b.End();
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, scissorRasterizer);
            b.GraphicsDevice.ScissorRectangle = listArea;
            int y = listArea.Y;
            // Rows stop once a row's top reaches the list bottom; a row that only partly fits is
            // cut off by the scissor.
            for (int i = scrollOffset; i < entries.Count && y < listArea.Bottom; i++)
            {
                DrawEntry(b, new Rectangle(listArea.X, y, listArea.Width, RowHeight - 8), entries[i]);
                y += RowHeight;
            }
            b.End();
            // The batch is restarted with the saved rasterizer so the close button and cursor are
            // drawn unclipped.
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, previousRasterizer);
            b.GraphicsDevice.ScissorRectangle = previousScissor;
        }
        DrawAnimatedCloseButton(b);
        drawMouse(b, false);
    }

    private void DrawAnimatedCloseButton(SpriteBatch b)
    {
        Rectangle baseBounds = closeButton.bounds;
        bool hovered = baseBounds.Contains(Game1.getMousePosition(true));
        // The animated bounds are used only for drawing and then swapped back, so click
        // hit-testing keeps the fixed rectangle.
        closeButton.bounds = UiMotion.AnimateBounds(this, baseBounds, hovered);
        closeButton.draw(b);
        closeButton.bounds = baseBounds;
    }

    private void DrawEntry(SpriteBatch b, Rectangle rect, CustomerPoolEntryState entry)
    {
        drawTextureBox(b, rect.X, rect.Y, rect.Width, rect.Height, new Color(242, 250, 244));
        string name = I18n.Get(entry.DisplayNameKey);
        // Probability is a fraction; 0.125 is shown as "12.5".
        string probability = I18n.Get("customer_pool.probability", new { value = (entry.Probability * 100f).ToString("0.0") });
        UiText.DrawBounded(b, Game1.smallFont, name, new Rectangle(rect.X + 20, rect.Y + 8, rect.Width - 200, 34), Game1.textColor, 1.05f);
        UiText.DrawBounded(b, Game1.smallFont, probability, new Rectangle(rect.Right - 180, rect.Y + 8, 160, 34), new Color(35, 105, 82), alignment: UiTextAlignment.Right);
        string source = GetSourceName(entry.SourceId);
        string detail = I18n.Get("customer_pool.detail", new { source, weight = entry.Weight.ToString("0.##") });
        UiText.DrawBounded(b, Game1.smallFont, detail, new Rectangle(rect.X + 20, rect.Y + 42, rect.Width - 40, 34), Game1.textColor * 0.75f, 0.86f, 0.5f);
    }

    private string GetSourceName(string sourceId)
    {
        // The source id is looked up among shop types first, then shop combinations, and otherwise
        // gets the generic base label.
        if (services.Data.ShopTypes.TryGetValue(sourceId, out var type))
        {
            return I18n.Get(type.DisplayNameKey);
        }
        if (services.Data.ShopCombinations.TryGetValue(sourceId, out var combination))
        {
            return I18n.Get(combination.DisplayNameKey);
        }
        return I18n.Get("customer_pool.source.base");
    }
}
