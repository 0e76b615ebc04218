/*
 * Shows a full-screen modal in which the player picks one value tag from a given list for a
 * marketing course pack. Each clickable area carries its meaning in its name: "tag:" plus the tag
 * id, or "close". The areas are rebuilt in the constructor and again on every draw, so both clicks
 * and drawing use bounds that follow the current viewport size. A click on a tag passes its id to
 * the store service. The menu closes only when that call succeeds or the player presses the back
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class ValueTagChoiceMenu : IClickableMenu
{
    private readonly ServiceHub services;
    private readonly IReadOnlyList<ValueTagDef> choices;
    /// <summary>
    /// Kept in drawing order: one row per choice, then the close button last.
    /// </summary>
    private readonly List<ClickableComponent> targets = new();

    public ValueTagChoiceMenu(ServiceHub services, IReadOnlyList<ValueTagDef> choices)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.choices = choices;
        RebuildTargets();
    }

    /// <summary>
    /// A click that lands on no target does nothing, and the menu stays open.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Targets are tested in reverse drawing order, so the topmost one under the cursor wins.
        foreach (ClickableComponent target in Enumerable.Reverse(targets))
        {
            if (!target.bounds.Contains(x, y))
            {
                continue;
            }
            if (target.name == "close")
            {
                Game1.playSound("bigDeSelect");
                Game1.activeClickableMenu = null;
                return;
            }
            if (target.name.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the four-character "tag:" prefix to recover the tag id.
                string tagId = target.name[4..];
                // If the choice is refused, the menu stays open and only a cancel sound plays.
                if (services.Store.TryChooseMarketingCoursePackValueTag(Game1.player, tagId))
                {
                    Game1.playSound("newArtifact");
                    Game1.activeClickableMenu = null;
                }
                else
                {
                    Game1.playSound("cancel");
                }
                // Only the topmost target under the cursor is handled, so at most one matches.
                return;
            }
        }
    }

    public override void draw(SpriteBatch b)
    {
        // Rebuilding here keeps the bounds in step with viewport changes, because receiveLeftClick
        // reads the list built by the latest draw.
        RebuildTargets();
        b.Draw(Game1.staminaRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.55f);
        Rectangle panel = GetMenuRect();
        drawTextureBox(b, panel.X, panel.Y, panel.Width, panel.Height, Color.White);
        UiText.DrawBounded(b, Game1.dialogueFont, I18n.Get("value_tag.pack.title"), new Rectangle(panel.X + 40, panel.Y + 22, panel.Width - 80, 48), Game1.textColor, 0.9f, 0.5f, UiTextAlignment.Left, UiTextVerticalAlignment.Center);

        SpriteFont font = Game1.smallFont;
        foreach (ClickableComponent target in targets)
        {
            if (target.name == "close")
            {
                DrawButton(b, target.bounds, I18n.Get("ui.back"), target.bounds.Contains(Game1.getMousePosition(true)));
                continue;
            }

            string tagId = target.name[4..];
            // A tag with no definition gets no drawn row. Its target is still in the list, so its
            // area stays clickable.
            if (!services.Data.ValueTags.TryGetValue(tagId, out ValueTagDef? def))
            {
                continue;
            }
            bool hover = target.bounds.Contains(Game1.getMousePosition(true));
            Rectangle animated = UiMotion.AnimateBounds(this, target.bounds, hover, 1.018f, 0.985f);
            drawTextureBox(b, animated.X, animated.Y, animated.Width, animated.Height, hover ? Color.Wheat : Color.White);
            UiText.DrawBounded(b, font, I18n.Get(def.DisplayNameKey), new Rectangle(animated.X + 20, animated.Y + 9, animated.Width - 40, 28), Game1.textColor, 0.86f, 0.5f, UiTextAlignment.Left, UiTextVerticalAlignment.Center);
            string description = I18n.Get(def.DescriptionKey);
            // The description is drawn smaller and dimmer, in the space below the 28-pixel name
            // line, and wraps to at most two lines.
            UiText.DrawBounded(b, font, description, new Rectangle(animated.X + 20, animated.Y + 39, animated.Width - 40, animated.Height - 47), Game1.textColor * 0.85f, 0.72f, 0.45f, UiTextAlignment.Left, UiTextVerticalAlignment.Center, maxLines: 2);
        }
        drawMouse(b);
    }

    private void RebuildTargets()
    {
        targets.Clear();
        Rectangle panel = GetMenuRect();
        // Rows start below the title band and are 76 pixels tall at a 92-pixel pitch, leaving a
        // 16-pixel gap. With the full 460-pixel panel, three rows end at panel.Y+356, above the
        // close button at panel.Y+392.
        int y = panel.Y + 96;
        foreach (ValueTagDef choice in choices)
        {
            targets.Add(new ClickableComponent(new Rectangle(panel.X + 40, y, panel.Width - 80, 76), "tag:" + choice.Id));
            y += 92;
        }
        // The close button sits in the panel's bottom-right corner. Being added last, it is drawn
        // on top and tested first on a click.
        targets.Add(new ClickableComponent(new Rectangle(panel.Right - 152, panel.Bottom - 68, 112, 44), "close"));
    }

    private Rectangle GetMenuRect()
    {
        // The panel is at most 760 by 460 and keeps a 60-pixel margin on each side of smaller
        // screens. On a 1280 by 720 viewport it is 760 by 460 at (260, 130).
        int width = Math.Min(760, Game1.uiViewport.Width - 120);
        int height = Math.Min(460, Game1.uiViewport.Height - 120);
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }

    private void DrawButton(SpriteBatch b, Rectangle bounds, string text, bool hover)
    {
        Rectangle animated = UiMotion.AnimateBounds(this, bounds, hover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        drawTextureBox(b, animated.X, animated.Y, animated.Width, animated.Height, hover ? Color.Wheat : Color.White);
        UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle(animated.X + 8, animated.Y + 5, animated.Width - 16, animated.Height - 10), Game1.textColor, 1f, 0.5f, UiTextAlignment.Center, UiTextVerticalAlignment.Center);
    }
}
