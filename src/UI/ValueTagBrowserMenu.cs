/*
 * Shows a full-screen browser of value tags, with a filter bar, a scrolling list of tags and a
 * detail panel for the selected tag. All geometry comes from the live UI viewport through the
 * Get*Rect helpers. RebuildClickTargets turns that geometry into named hit areas, and click
 * handling dispatches on the prefix of each name. Clicks and scrolling change only the selected
 * category, the unlocked-only flag, the selected tag id and the scroll offset, then rebuild the
 * hit areas. Each draw rebuilds them first, so the filter buttons drawn and the areas clicked come
 * from the same list.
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

public sealed class ValueTagBrowserMenu : IClickableMenu
{
    /// <summary>
    /// Vertical pitch of one list row; each drawn row is 8 pixels shorter, which leaves a gap
    /// between rows.
    /// </summary>
    private const int RowHeight = 54;

    private readonly ServiceHub services;
    /// <summary>
    /// Captured once at construction and used only for the dimmed background, while the panels are
    /// recomputed from Game1.uiViewport each time.
    /// </summary>
    private readonly Rectangle viewport;
    /// <summary>
    /// Rebuilt from scratch by RebuildClickTargets; the order in which items are added decides
    /// which target wins when areas overlap.
    /// </summary>
    private readonly List<ClickableComponent> clickTargets = new();

    private CosItemCategory? selectedCategory;
    private bool unlockedOnly;
    /// <summary>
    /// Empty string means no tag is selected; DrawDetail then falls back to the first filtered tag.
    /// </summary>
    private string selectedTagId = "";
    /// <summary>
    /// Index of the first filtered tag shown in the list; it is kept within 0 to (filtered count
    /// minus visible rows) by the scroll handler and reset to 0 whenever a filter changes.
    /// </summary>
    private int scrollOffset;

    public ValueTagBrowserMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        // Preselects the tag whose id sorts first, ignoring case, or leaves the selection empty
        // when no tags are defined.
        selectedTagId = services.Data.ValueTags.Values
            .OrderBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()?.Id ?? "";
        RebuildClickTargets();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Only the first matching target is handled, because every branch returns. Each toggle is
        // added before the row that contains it, so a click on a toggle never also selects the
        // row.
        foreach (ClickableComponent component in clickTargets)
        {
            if (!component.bounds.Contains(x, y))
            {
                continue;
            }

            if (component.name == "back")
            {
                // Only this branch honours playSound; the other branches always play their sound.
                if (playSound)
                {
                    Game1.playSound("smallSelect");
                }

                Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
                return;
            }

            if (component.name == "filter:all")
            {
                // Clears only the category; the unlocked-only flag stays as it was.
                selectedCategory = null;
                scrollOffset = 0;
                RebuildClickTargets();
                Game1.playSound("shwip");
                return;
            }

            if (component.name == "filter:unlocked")
            {
                unlockedOnly = !unlockedOnly;
                scrollOffset = 0;
                RebuildClickTargets();
                Game1.playSound("drumkit6");
                return;
            }

            // A name whose suffix is not a valid CosItemCategory skips this branch and the loop
            // moves on to the next target.
            if (component.name.StartsWith("category:", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<CosItemCategory>(component.name["category:".Length..], out CosItemCategory category))
            {
                selectedCategory = category;
                scrollOffset = 0;
                RebuildClickTargets();
                Game1.playSound("shwip");
                return;
            }

            if (component.name.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                selectedTagId = component.name["tag:".Length..];
                RebuildClickTargets();
                Game1.playSound("smallSelect");
                return;
            }

            if (component.name.StartsWith("toggle:", StringComparison.OrdinalIgnoreCase))
            {
                string tagId = component.name["toggle:".Length..];
                // A click on a locked tag's toggle changes nothing, yet it still returns, so the
                // row underneath is not selected either.
                if (services.Store.IsValueTagUnlocked(tagId))
                {
                    services.Store.SetValueTagEnabled(tagId, !services.Store.IsValueTagSwitchEnabled(tagId));
                    Game1.playSound("drumkit6");
                    RebuildClickTargets();
                }
                return;
            }
        }
    }

    public override void receiveScrollWheelAction(int direction)
    {
        IReadOnlyList<ValueTagDef> tags = GetFilteredTags();
        int visibleRows = GetVisibleRowCount(GetListRect(GetMenuRect()));
        // Example: with 20 filtered tags and 6 visible rows, maxScroll is 14, so offsets range
        // from 0 to 14. With fewer tags than rows it is 0.
        int maxScroll = Math.Max(0, tags.Count - visibleRows);
        // A negative wheel direction moves the list down one row and a positive one moves it up; a
        // direction of zero changes nothing.
        if (direction < 0)
        {
            scrollOffset = Math.Min(maxScroll, scrollOffset + 1);
        }
        else if (direction > 0)
        {
            scrollOffset = Math.Max(0, scrollOffset - 1);
        }

        RebuildClickTargets();
    }

    public override void draw(SpriteBatch b)
    {
        // Rebuilding every frame keeps the hit areas aligned with the layout if the viewport size
        // changes. DrawFilters also reads its button geometry from this list.
        RebuildClickTargets();
        b.Draw(Game1.staminaRect, viewport, new Color(11, 15, 20) * 0.94f);

        Rectangle menu = GetMenuRect();
        Rectangle header = GetHeaderRect(menu);
        Rectangle filter = GetFilterRect(menu);
        Rectangle list = GetListRect(menu);
        Rectangle detail = GetDetailRect(menu);
        Rectangle backRect = GetBackRect(menu);

        drawTextureBox(b, menu.X, menu.Y, menu.Width, menu.Height, Color.White);
        DrawHeader(b, header);
        drawTextureBox(b, filter.X, filter.Y, filter.Width, filter.Height, Color.White);
        drawTextureBox(b, list.X, list.Y, list.Width, list.Height, Color.White);
        drawTextureBox(b, detail.X, detail.Y, detail.Width, detail.Height, Color.White);

        DrawFilters(b, filter);
        DrawTagList(b, list);
        DrawDetail(b, detail);
        DrawVanillaButton(b, backRect, I18n.Get("terminal.app.back"), backRect.Contains(Game1.getMousePosition(true)));

        drawMouse(b);
    }

    private Rectangle GetMenuRect()
    {
        // Caps the panel at 1120 by 700 and keeps a margin on smaller screens. Example: a 1280 by
        // 720 viewport gives 1120 by 640 at (80, 40).
        int width = Math.Min(1120, Game1.uiViewport.Width - 96);
        int height = Math.Min(700, Game1.uiViewport.Height - 80);
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }

    private Rectangle GetHeaderRect(Rectangle menu) => new(menu.X + 24, menu.Y + 20, menu.Width - 48, 58);

    private Rectangle GetFilterRect(Rectangle menu) => new(menu.X + 48, menu.Y + 94, menu.Width - 96, 82);

    /// <summary>
    /// The list keeps a fixed width of 410. Its height leaves 196 pixels above it and 104 below it
    /// for the back button.
    /// </summary>
    private Rectangle GetListRect(Rectangle menu) => new(menu.X + 48, menu.Y + 196, 410, menu.Height - 300);

    private Rectangle GetDetailRect(Rectangle menu)
    {
        Rectangle list = GetListRect(menu);
        // Detail X is list.Right + 24 and its width is menu.Right - list.Right - 72, so its right
        // edge sits 48 pixels inside the menu, matching the filter bar's inset.
        return new Rectangle(list.Right + 24, list.Y, menu.Right - list.Right - 72, list.Height);
    }

    private Rectangle GetBackRect(Rectangle menu) => new(menu.X + 48, menu.Bottom - 78, 132, 48);

    private void RebuildClickTargets()
    {
        clickTargets.Clear();
        Rectangle menu = GetMenuRect();
        // Added first, so the back button takes priority over anything else placed under the same
        // point.
        clickTargets.Add(new ClickableComponent(GetBackRect(menu), "back"));

        Rectangle filter = GetFilterRect(menu);
        int x = filter.X + 18;
        int y = filter.Y + 18;
        // Filter buttons run left to right in one row, 42 pixels tall with 10-pixel gaps, and
        // never wrap to a second line.
        AddFilterTarget(ref x, y, 96, "filter:all");
        AddFilterTarget(ref x, y, 126, "filter:unlocked");
        foreach (CosItemCategory category in GetFilterCategories())
        {
            AddFilterTarget(ref x, y, 96, $"category:{category}");
        }

        Rectangle list = GetListRect(menu);
        IReadOnlyList<ValueTagDef> tags = GetFilteredTags();
        int visibleRows = GetVisibleRowCount(list);
        int rowY = list.Y + 18;
        // The row and toggle rectangles here must match those drawn by DrawTagList and DrawToggle,
        // or clicks will land on different items than the ones shown.
        foreach (ValueTagDef tag in tags.Skip(scrollOffset).Take(visibleRows))
        {
            Rectangle row = new(list.X + 18, rowY, list.Width - 36, RowHeight - 8);
            clickTargets.Add(new ClickableComponent(new Rectangle(row.Right - 52, row.Y + 9, 36, 28), $"toggle:{tag.Id}"));
            clickTargets.Add(new ClickableComponent(row, $"tag:{tag.Id}"));
            rowY += RowHeight;
        }
    }

    private void AddFilterTarget(ref int x, int y, int width, string name)
    {
        clickTargets.Add(new ClickableComponent(new Rectangle(x, y, width, 42), name));
        // Advances the shared cursor past this button and its 10-pixel gap for the next one.
        x += width + 10;
    }

    /// <summary>
    /// Tags with no categories count as General. The result has no duplicates and is sorted by enum
    /// value, not by translated name.
    /// </summary>
    private IReadOnlyList<CosItemCategory> GetFilterCategories()
        => services.Data.ValueTags.Values
            .SelectMany(tag => tag.Categories.Length == 0 ? new[] { CosItemCategory.General } : tag.Categories)
            .Distinct()
            .OrderBy(category => category)
            .ToList();

    private IReadOnlyList<ValueTagDef> GetFilteredTags()
        => services.Store.GetValueTagCatalog(selectedCategory, unlockedOnly);

    /// <summary>
    /// Example: a 700-pixel menu gives a 400-pixel list, and (400 - 36) / 54 = 6 rows. The floor of
    /// 1 keeps at least one row on very short screens.
    /// </summary>
    private int GetVisibleRowCount(Rectangle list) => Math.Max(1, (list.Height - 36) / RowHeight);

    private void DrawHeader(SpriteBatch b, Rectangle header)
    {
        b.Draw(Game1.staminaRect, header, new Color(66, 137, 226));
        DrawSimpleBorder(b, header, new Color(27, 58, 143), 4);
        UiText.DrawBounded(
            b,
            Game1.dialogueFont,
            I18n.Get("value_tag_browser.title"),
            new Rectangle(header.X + 24, header.Y + 6, header.Width - 48, header.Height - 12),
            Color.White,
            scale: 1f,
            minScale: 0.62f,
            alignment: UiTextAlignment.Left);
    }

    private void DrawFilters(SpriteBatch b, Rectangle filter)
    {
        // Filter geometry comes from clickTargets rather than from the filter rectangle, so this
        // relies on RebuildClickTargets having run first.
        foreach (ClickableComponent component in clickTargets.Where(target => target.name.StartsWith("filter:", StringComparison.OrdinalIgnoreCase)
            || target.name.StartsWith("category:", StringComparison.OrdinalIgnoreCase)))
        {
            // Since && binds tighter than ||, there are three alternatives. "All" is lit whenever
            // no category is chosen, whatever the unlocked-only flag is. A category button is lit
            // when its suffix matches the selection, ignoring case.
            bool selected = component.name == "filter:all" && selectedCategory == null
                || component.name == "filter:unlocked" && unlockedOnly
                || component.name.StartsWith("category:", StringComparison.OrdinalIgnoreCase)
                    && selectedCategory?.ToString().Equals(component.name["category:".Length..], StringComparison.OrdinalIgnoreCase) == true;
            string text = GetFilterText(component.name);
            DrawVanillaButton(
                b,
                component.bounds,
                text,
                selected || component.bounds.Contains(Game1.getMousePosition(true)),
                selected ? new Color(204, 236, 213) : Color.White);
        }
    }

    private string GetFilterText(string name)
    {
        if (name == "filter:all")
        {
            return I18n.Get("value_tag_browser.filter.all");
        }

        if (name == "filter:unlocked")
        {
            return I18n.Get("value_tag_browser.filter.unlocked");
        }

        if (name.StartsWith("category:", StringComparison.OrdinalIgnoreCase)
            && Enum.TryParse<CosItemCategory>(name["category:".Length..], out CosItemCategory category))
        {
            return GetCategoryText(category);
        }

        // Falls back to the raw target name when the name matches no known filter or category.
        return name;
    }

    private void DrawTagList(SpriteBatch b, Rectangle list)
    {
        IReadOnlyList<ValueTagDef> tags = GetFilteredTags();
        if (tags.Count == 0)
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                I18n.Get("value_tag_browser.empty"),
                new Rectangle(list.X + 24, list.Y + 18, list.Width - 48, 44),
                Game1.textColor,
                scale: 1f,
                minScale: 0.58f,
                alignment: UiTextAlignment.Left);
            return;
        }

        int rowY = list.Y + 18;
        Point mouse = Game1.getMousePosition(true);
        foreach (ValueTagDef tag in tags.Skip(scrollOffset).Take(GetVisibleRowCount(list)))
        {
            Rectangle row = new(list.X + 18, rowY, list.Width - 36, RowHeight - 8);
            bool selected = tag.Id.Equals(selectedTagId, StringComparison.OrdinalIgnoreCase);
            bool hover = row.Contains(mouse);
            // Selection outranks hover, so the selected row keeps its blue tint under the mouse.
            Color rowColor = selected ? new Color(213, 232, 250) : hover ? Color.Wheat : Color.White;
            drawTextureBox(b, row.X, row.Y, row.Width, row.Height, rowColor);

            bool unlocked = services.Store.IsValueTagUnlocked(tag.Id);
            bool enabled = services.Store.IsValueTagSwitchEnabled(tag.Id);
            // Multiplying a Color scales every channel, alpha included, so locked tags fade as
            // well as darken.
            Color tagColor = unlocked
                ? GetValueTagColor(services.Store.GetValueTagPrimaryCategory(tag.Id, CosItemCategory.General))
                : Game1.textColor * 0.55f;
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                services.Store.GetValueTagDisplayName(tag.Id),
                new Rectangle(row.X + 14, row.Y + 5, row.Width - 80, 24),
                tagColor,
                scale: 0.88f,
                minScale: 0.52f,
                alignment: UiTextAlignment.Left);

            // Locked takes precedence: the enabled flag picks between the other two status keys
            // only when the tag is unlocked.
            string status = I18n.Get(unlocked
                ? enabled
                    ? "value_tag_browser.status.enabled"
                    : "value_tag_browser.status.disabled"
                : "value_tag_browser.status.locked");
            UiText.DrawBounded(
                b,
                Game1.tinyFont,
                status,
                new Rectangle(row.X + 16, row.Y + 27, row.Width - 82, 16),
                unlocked ? Game1.textColor : Game1.textColor * 0.55f,
                scale: 0.8f,
                minScale: 0.55f,
                alignment: UiTextAlignment.Left);

            // Uses the same rectangle as the toggle click target built in RebuildClickTargets.
            DrawToggle(b, new Rectangle(row.Right - 52, row.Y + 9, 36, 28), unlocked, enabled);
            rowY += RowHeight;
        }
    }

    private void DrawDetail(SpriteBatch b, Rectangle detail)
    {
        // Searches all defined tags, not only the filtered ones, so the detail can show a tag that
        // the current filter hides. The first filtered tag is used only when the id matches
        // nothing, and selectedTagId is not changed by that fallback.
        ValueTagDef? tag = services.Data.ValueTags.Values
            .FirstOrDefault(item => item.Id.Equals(selectedTagId, StringComparison.OrdinalIgnoreCase))
            ?? GetFilteredTags().FirstOrDefault();
        if (tag == null)
        {
            return;
        }

        int y = detail.Y + 24;
        // The title is coloured by category even for locked tags, unlike the list, which dims
        // them.
        Color titleColor = GetValueTagColor(services.Store.GetValueTagPrimaryCategory(tag.Id, CosItemCategory.General));
        UiText.DrawBounded(
            b,
            Game1.dialogueFont,
            services.Store.GetValueTagDisplayName(tag.Id),
            new Rectangle(detail.X + 24, y - 4, detail.Width - 48, 52),
            titleColor,
            scale: 1f,
            minScale: 0.58f,
            alignment: UiTextAlignment.Left);
        y += 56;

        string status = I18n.Get(services.Store.IsValueTagUnlocked(tag.Id)
            ? services.Store.IsValueTagSwitchEnabled(tag.Id)
                ? "value_tag_browser.status.enabled"
                : "value_tag_browser.status.disabled"
            : "value_tag_browser.status.locked");
        // Each section returns the y where the next one starts, so sections stack in order and
        // stop once the panel is full.
        y = DrawDetailSection(b, detail, y, I18n.Get("value_tag_browser.detail.status"), status);
        y = DrawDetailSection(
            b,
            detail,
            y,
            I18n.Get("value_tag_browser.detail.category"),
            string.Join(I18n.Get("ui.list_separator"), tag.Categories.Select(GetCategoryText)));

        string description = services.Store.GetValueTagDescription(tag.Id);
        y = DrawDetailSection(b, detail, y, I18n.Get("value_tag_browser.detail.description"), description);
        y = DrawDetailSection(b, detail, y, I18n.Get("value_tag_browser.detail.effect"), services.Store.GetValueTagEffectText(tag));
        DrawDetailSection(b, detail, y, I18n.Get("value_tag_browser.detail.acquisition"), services.Store.GetValueTagAcquisitionText(tag.Id));
    }

    private int DrawDetailSection(SpriteBatch b, Rectangle detail, int y, string label, string text)
    {
        // Space left above an 8-pixel bottom margin.
        int available = Math.Max(0, detail.Bottom - y - 8);
        if (available <= 0)
        {
            // Returning the bottom edge makes every later section hit this same early exit.
            return detail.Bottom;
        }

        // A section takes at most 74 pixels: a label up to 24 tall, then a body starting 25 below
        // and 27 shorter than the section, limited to 2 lines. Example: with 42 pixels left, the
        // label gets 24 and the body 15.
        int height = Math.Min(74, available);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            label,
            new Rectangle(detail.X + 24, y, detail.Width - 48, Math.Min(24, height)),
            new Color(92, 76, 53),
            scale: 0.82f,
            minScale: 0.55f,
            alignment: UiTextAlignment.Left,
            verticalAlignment: UiTextVerticalAlignment.Top);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            new Rectangle(detail.X + 34, y + 25, detail.Width - 60, Math.Max(1, height - 27)),
            Game1.textColor,
            scale: 0.76f,
            minScale: 0.52f,
            maxLines: 2,
            alignment: UiTextAlignment.Left,
            verticalAlignment: UiTextVerticalAlignment.Top);
        return y + height;
    }

    private string GetCategoryText(CosItemCategory category)
        => I18n.Get($"purchase_app.category.{category.ToString().ToLowerInvariant()}");

    private void DrawToggle(SpriteBatch b, Rectangle rect, bool unlocked, bool enabled)
    {
        bool hover = rect.Contains(Game1.getMousePosition(true));
        Rectangle animated = UiMotion.AnimateBounds(this, rect, hover, 1.025f, 0.98f);
        Color track = !unlocked
            ? new Color(160, 160, 160)
            : enabled
                ? new Color(79, 164, 91)
                : new Color(162, 83, 74);
        b.Draw(Game1.staminaRect, animated, track);
        DrawSimpleBorder(b, animated, new Color(84, 62, 45), 2);
        // The knob is a square 4 pixels inside the track; it sits at the right end only when the
        // tag is both unlocked and enabled, so locked toggles always show it on the left over a
        // grey track.
        int knobSize = animated.Height - 8;
        int knobX = unlocked && enabled ? animated.Right - knobSize - 4 : animated.X + 4;
        b.Draw(Game1.staminaRect, new Rectangle(knobX, animated.Y + 4, knobSize, knobSize), Color.White);
    }

    private void DrawVanillaButton(SpriteBatch b, Rectangle rect, string text, bool hover)
        => DrawVanillaButton(b, rect, text, hover, hover ? Color.Wheat : Color.White);

    private void DrawVanillaButton(SpriteBatch b, Rectangle rect, string text, bool hover, Color tint)
    {
        // The scale animation follows the real mouse position, while the tint chosen by the caller
        // decides the colour.
        bool reactive = rect.Contains(Game1.getMousePosition(true));
        Rectangle animated = UiMotion.AnimateBounds(this, rect, reactive, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        drawTextureBox(b, animated.X, animated.Y, animated.Width, animated.Height, tint);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            new Rectangle(animated.X + 9, animated.Y + 5, animated.Width - 18, animated.Height - 10),
            Game1.textColor,
            scale: 1f,
            minScale: 0.5f,
            alignment: UiTextAlignment.Center);
    }

    private void DrawSimpleBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
    {
        // The strips lie inside the rectangle, so the border does not change its outer size, and
        // the four strips overlap at the corners.
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    private static Color GetValueTagColor(CosItemCategory category)
        => category switch
        {
            CosItemCategory.Vegetable or CosItemCategory.Fruit => new Color(47, 132, 73),
            CosItemCategory.Fish => new Color(44, 111, 169),
            CosItemCategory.Food or CosItemCategory.Artisan => new Color(146, 91, 42),
            CosItemCategory.AnimalProduct => new Color(133, 96, 168),
            CosItemCategory.Mineral or CosItemCategory.Artifact => new Color(56, 126, 132),
            CosItemCategory.Weapon => new Color(152, 59, 54),
            CosItemCategory.Clothing => new Color(186, 92, 148),
            _ => new Color(92, 94, 81),
        };

    private static IEnumerable<string> WrapText(string text, int maxWidth, SpriteFont font)
    {
        // Null, empty or whitespace-only text produces no lines.
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        // RemoveEmptyEntries drops repeated spaces, so the words are rejoined with single spaces.
        string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
        {
            // A single word is wrapped by Game1.parseText, and its output is split on newlines
            // with blank lines dropped.
            foreach (string line in Game1.parseText(text, font, maxWidth).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                yield return line;
            }

            yield break;
        }

        string currentLine = "";
        foreach (string word in parts)
        {
            string candidate = string.IsNullOrWhiteSpace(currentLine) ? word : currentLine + " " + word;
            // Greedy packing: each word is added while the measured line still fits. Example: if
            // "a b" fits but "a b c" does not, "a b" is emitted and "c" starts the next line.
            if (font.MeasureString(candidate).X <= maxWidth)
            {
                currentLine = candidate;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(currentLine))
                {
                    yield return currentLine;
                }

                // A word wider than maxWidth is not broken; it becomes a line of its own that
                // overflows.
                currentLine = word;
            }
        }

        // Emits the last partly filled line, which the loop never yields by itself.
        if (!string.IsNullOrWhiteSpace(currentLine))
        {
            yield return currentLine;
        }
    }
}
