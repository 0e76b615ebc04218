/*
 * Shows a full-screen menu that lists value tags as a scrollable grid of cards, with paged
 * category tabs for filtering, and lets the player switch an unlocked tag on or off through a
 * yes/no dialogue. RefreshSnapshot pulls categories, the current page, the filtered tags and
 * precomputed tooltip layouts from the store. It does this only when a revision built from save
 * and progress state changes, or when a caller forces it. RebuildView turns that snapshot into
 * screen rectangles for tabs, cards, click targets and scroll buttons. update polls the revision
 * every 15 ticks, while clicks, wheel and paging change selection or scroll and then refresh or
 * rebuild. All layout is written in background-texture pixels and multiplied by PixelScale,
 * anchored to a frame centred on the UI viewport.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class MarketingManualMenu : IClickableMenu
{
    /// <summary>
    /// Every texture-space coordinate is multiplied by this to get screen pixels, for the frame,
    /// the background and every hit area.
    /// </summary>
    private const int PixelScale = 4;
    private const int CategorySlots = 4;
    /// <summary>
    /// Slot 0 always holds the "all" tab, so each page shows three categories; with 7 categories
    /// the last page is (7-1)/3 = 2, and the pages hold 3, 3 and 1.
    /// </summary>
    private const int CategoryPageSize = CategorySlots - 1;
    private const int TagColumns = 5;
    private const int TagCardWidth = 38;
    private const int TagCardHeight = 24;
    private const int TagCardGap = 3;
    /// <summary>
    /// One row pitch, 24 + 3 = 27 texture pixels, so wheel and button scrolling move by whole rows.
    /// </summary>
    private const int TagScrollStep = TagCardHeight + TagCardGap;
    /// <summary>
    /// A normal 152x96 card grows to 164x104 on hover (164.16 and 103.68 rounded).
    /// </summary>
    private const float TagHoverScale = 1.08f;

    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color TerminalTextColor = new(150, 71, 58);
    /// <summary>
    /// The areas below are given as inclusive corners in background-texture pixels; this one
    /// becomes a 16x16 rectangle.
    /// </summary>
    private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly Rectangle BackArea = FromInclusive(7, 5, 22, 20);
    /// <summary>
    /// 202 wide and 95 tall, which is exactly five 38-pixel cards with four 3-pixel gaps (5*38 +
    /// 4*3 = 202).
    /// </summary>
    private static readonly Rectangle TagScrollArea = FromInclusive(36, 62, 237, 156);
    /// <summary>
    /// Card-local coordinates relative to an unscaled 38x24 card; ScaleLocalFromTag maps them onto
    /// a drawn card.
    /// </summary>
    private static readonly Rectangle TagCardTextArea = FromInclusive(2, 2, 35, 21);
    /// <summary>
    /// The "all" tab, 23x14; the other tab slots are offset from it by GetCategoryArea.
    /// </summary>
    private static readonly Rectangle FirstCategoryArea = FromInclusive(60, 33, 82, 46);
    private static readonly Rectangle CategoryPrevArea = FromInclusive(39, 36, 45, 44);
    private static readonly Rectangle CategoryNextArea = FromInclusive(228, 36, 234, 44);
    /// <summary>
    /// Passed to the tooltip value lookup when there is no item-specific data to supply.
    /// </summary>
    private static readonly Dictionary<string, string> EmptyValueTagData = new(StringComparer.OrdinalIgnoreCase);

    private readonly ServiceHub services;
    private readonly CinderboxTerminalScrollButtons scrollButtons;
    /// <summary>
    /// Rebuilt by RebuildClickTargets; receiveLeftClick acts on the first entry whose bounds
    /// contain the click, so list order decides overlaps.
    /// </summary>
    private readonly List<ClickableComponent> clickTargets = [];
    private readonly List<CategoryTabView> categoryTabs = [];
    private readonly List<TagCardView> tagCards = [];
    /// <summary>
    /// Filled for each filtered tag in RefreshSnapshot, so draw never wraps or measures tooltip
    /// text itself.
    /// </summary>
    private readonly Dictionary<string, TagTooltipLayout> tooltipLayouts = new(StringComparer.OrdinalIgnoreCase);
    private Rectangle viewport;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backgroundTexture;
    private readonly Texture2D tagCardTexture;
    private readonly Texture2D leftButtonTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    /// <summary>
    /// Null until the first refresh; compared by value with the freshly computed revision.
    /// </summary>
    private MarketingSnapshotRevision? snapshotRevision;
    /// <summary>
    /// Starts at zero, so the first update polls right away.
    /// </summary>
    private int nextSnapshotRefreshTick;
    /// <summary>
    /// Cached by RebuildView and shared by draw and hit-testing, so what is drawn matches what is
    /// clickable.
    /// </summary>
    private Rectangle backgroundBounds;
    private Rectangle tagClipBounds;
    private CosItemCategory? selectedCategory;
    private int categoryPage;
    /// <summary>
    /// Measured in texture pixels, not screen pixels, and kept within 0..GetMaxTagScroll().
    /// </summary>
    private int tagScrollPixels;
    private Rectangle closeBounds;
    private Rectangle backBounds;
    private IReadOnlyList<CosItemCategory> allCategories = [];
    private IReadOnlyList<CosItemCategory> visibleCategories = [];
    private IReadOnlyList<ValueTagDef> filteredTags = [];
    /// <summary>
    /// Cleared at the start of each draw, set by DrawTagCards and read by DrawHoveredTagTooltip in
    /// the same frame.
    /// </summary>
    private ValueTagDef? hoveredTag;

    /// <summary>
    /// The menu covers the whole UI viewport; the layout depends on texture sizes, so every texture
    /// must be loaded before the first refresh.
    /// </summary>
    public MarketingManualMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, showUpperRightCloseButton: true)
    {
        this.services = services;
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/marketing_manual_background.png");
        tagCardTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/marketing_tag_card.png");
        leftButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_left.png");
        closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        scrollButtons = new CinderboxTerminalScrollButtons(services);
        // Forced, so a full snapshot and layout exist before the first update or draw.
        RefreshSnapshot(true);
    }

    public override void update(GameTime time)
    {
        base.update(time);
        // Throttles polling to once per 15 ticks; the refresh it calls rebuilds only when the
        // revision has changed.
        if (Game1.ticks < nextSnapshotRefreshTick)
        {
            return;
        }

        nextSnapshotRefreshTick = Game1.ticks + 15;
        RefreshSnapshot(false);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Brings the targets up to date before hit-testing, so a click never lands on a layout
        // built from stale state.
        RefreshSnapshot(false);

        // The scroll buttons get the click first; only unhandled clicks reach the named targets.
        if (scrollButtons.ReceiveLeftClick(x, y, playSound))
        {
            return;
        }

        foreach (var target in clickTargets)
        {
            if (!target.bounds.Contains(x, y))
                continue;

            if (target.name == "close")
            {
                if (playSound) Game1.playSound("bigDeSelect");
                Game1.activeClickableMenu = null;
                return;
            }

            if (target.name == "back")
            {
                if (playSound) Game1.playSound("shwip");
                Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
                return;
            }

            if (target.name.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                PromptValueTagStateChange(target.name["tag:".Length..], playSound);
                return;
            }

            if (target.name == "categoryPrev")
            {
                ChangeCategoryPage(-1);
                return;
            }

            if (target.name == "categoryNext")
            {
                ChangeCategoryPage(1);
                return;
            }

            // Handled before the generic "category:" branch; clearing the selection and resetting
            // scroll need a forced refresh because the selected category is not part of the
            // revision.
            if (target.name == "category:all")
            {
                selectedCategory = null;
                SetTagScroll(0);
                RefreshSnapshot(true);
                Game1.playSound("shwip");
                return;
            }

            // The names come from the enum's ToString in RebuildClickTargets, so they parse back;
            // if parsing fails, the loop goes on to later targets.
            if (target.name.StartsWith("category:", StringComparison.OrdinalIgnoreCase) &&
                Enum.TryParse(target.name["category:".Length..], out CosItemCategory category))
            {
                selectedCategory = category;
                SetTagScroll(0);
                RefreshSnapshot(true);
                Game1.playSound("shwip");
                return;
            }
        }

    }

    /// <summary>
    /// Acts only while the mouse is over the tag area; a positive direction scrolls one row toward
    /// the top, and the sound plays only when clamping let the scroll move.
    /// </summary>
    public override void receiveScrollWheelAction(int direction)
    {
        // Computed the same way RebuildView computes backgroundBounds, from the centred frame and
        // the texture sizes.
        var background = GetBackgroundDestination(GetFrameDestination());
        var scrollArea = ScaleFromBackground(background, TagScrollArea);
        if (!scrollArea.Contains(Game1.getMousePosition(true)))
            return;

        int previous = tagScrollPixels;
        SetTagScroll(tagScrollPixels + (direction > 0 ? -TagScrollStep : TagScrollStep));
        if (previous != tagScrollPixels)
            Game1.playSound("shwip");
    }

    /// <summary>
    /// Order sets layering: the dimmed overlay, the background, the frame over it, then tabs, cards
    /// and buttons, then the hovered tooltip, with the cursor last so it sits on top.
    /// </summary>
    public override void draw(SpriteBatch b)
    {
        // Reset each frame, so a tag no longer under the mouse shows no tooltip.
        hoveredTag = null;
        b.Draw(
            Game1.staminaRect,
            viewport,
            Color.Black * 0.72f);

        var frame = GetFrameDestination();
        var background = backgroundBounds;
        var mouse = Game1.getMousePosition(true);

        b.Draw(backgroundTexture, background, Color.White);
        b.Draw(frameTexture, frame, Color.White);

        DrawCategoryTabs(b, background, mouse);

        DrawTagCards(b, background, mouse);

        DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse));
        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse));
        TerminalTooltip.Queue(
            services,
            backBounds,
            "terminal.tooltip.back.title",
            "terminal.tooltip.back.description");
        TerminalTooltip.Queue(
            services,
            closeBounds,
            "terminal.tooltip.close.title",
            "terminal.tooltip.close.description");
        scrollButtons.Draw(b, mouse);

        DrawHoveredTagTooltip(b);
        drawMouse(b, false);
    }

    /// <summary>
    /// Only geometry depends on the viewport, so resizing rebuilds the view but leaves the snapshot
    /// lists as they are.
    /// </summary>
    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds)
    {
        base.gameWindowSizeChanged(oldBounds, newBounds);
        width = Game1.uiViewport.Width;
        height = Game1.uiViewport.Height;
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        RebuildView();
    }

    /// <summary>
    /// Unless forced, returns early while the revision is unchanged; otherwise it rebuilds
    /// categories, the page, tags and tooltips, then the view that depends on them.
    /// </summary>
    private void RefreshSnapshot(bool force)
    {
        var currentRevision = GetSnapshotRevision();
        if (!force && snapshotRevision == currentRevision)
            return;

        snapshotRevision = currentRevision;
        allCategories = BuildAllCategories();
        // With no categories, (0-1)/3 truncates to 0, so the page range stays 0..0.
        int maxPage = Math.Max(0, (allCategories.Count - 1) / CategoryPageSize);
        // Keeps the current page valid if the category count shrank since the last refresh.
        categoryPage = Math.Clamp(categoryPage, 0, maxPage);
        visibleCategories = allCategories
            .Skip(categoryPage * CategoryPageSize)
            .Take(CategoryPageSize)
            .ToList();
        filteredTags = BuildFilteredTags();
        tooltipLayouts.Clear();
        foreach (var tag in filteredTags)
            tooltipLayouts[tag.Id] = BuildTooltipLayout(tag);
        RebuildView();
    }

    /// <summary>
    /// Folds the persistence revision and the unlocked-tag, enabled-tag and enabled-mechanic ids,
    /// in enumeration order, into one hash, and pairs it with the tag definition count. Ids are
    /// hashed case-insensitively, so a change of casing alone leaves the hash the same.
    /// </summary>
    private MarketingSnapshotRevision GetSnapshotRevision()
    {
        var save = services.Save.Current;
        var progress = services.ProgressScopes.GetForViewer(null);
        var state = new HashCode();
        state.Add(save.PersistenceRevision);
        foreach (string id in progress.UnlockedValueTagIds)
            state.Add(id, StringComparer.OrdinalIgnoreCase);
        foreach (string id in progress.EnabledValueTagIds)
            state.Add(id, StringComparer.OrdinalIgnoreCase);
        foreach (string id in progress.EnabledMechanicIds)
            state.Add(id, StringComparer.OrdinalIgnoreCase);

        return new MarketingSnapshotRevision(
            save.PersistenceRevision,
            services.Data.ValueTags.Count,
            state.ToHashCode());
    }

    /// <summary>
    /// Record struct equality compares all three fields, which is what RefreshSnapshot relies on.
    /// </summary>
    private readonly record struct MarketingSnapshotRevision(
        long PersistenceRevision,
        int TagDefinitionCount,
        int StateHash);

    /// <summary>
    /// Turns the snapshot into screen layout: it clamps scroll, places the tabs and the cards near
    /// the view, then rebuilds click targets and scroll buttons.
    /// </summary>
    private void RebuildView()
    {
        // Clamped first because the tag count may have shrunk, and GetTagCardRawRect reads
        // tagScrollPixels.
        tagScrollPixels = Math.Clamp(tagScrollPixels, 0, GetMaxTagScroll());
        backgroundBounds = GetBackgroundDestination(GetFrameDestination());
        tagClipBounds = ScaleFromBackground(backgroundBounds, TagScrollArea);

        categoryTabs.Clear();
        // The "all" tab always takes slot 0, so category tabs use slots 1 to 3.
        categoryTabs.Add(CreateCategoryTab(null, FirstCategoryArea, I18n.Get("value_tag_browser.filter.all")));
        for (int slot = 0; slot < visibleCategories.Count; slot++)
        {
            var category = visibleCategories[slot];
            categoryTabs.Add(CreateCategoryTab(category, GetCategoryArea(slot + 1), GetCategoryText(category)));
        }

        tagCards.Clear();
        for (int index = 0; index < filteredTags.Count; index++)
        {
            var raw = GetTagCardRawRect(index);
            // Culls in texture space; cards only partly inside the area are kept and clipped at
            // draw time.
            if (!TagScrollArea.Intersects(raw))
                continue;

            var tag = filteredTags[index];
            var destination = ScaleFromBackground(backgroundBounds, raw);
            // The enlarged hover rectangle gets its own text layout, so hovering needs no layout
            // work during draw.
            var hoverDestination = ScaleAroundCenter(destination, TagHoverScale);
            tagCards.Add(new TagCardView(
                tag,
                destination,
                hoverDestination,
                CreateTagTextLayout(tag, destination),
                CreateTagTextLayout(tag, hoverDestination)));
        }

        RebuildClickTargets();
        // The scroll buttons call back into CanScrollTags and ScrollTagsByButton, which move the
        // same tagScrollPixels as the wheel does.
        scrollButtons.Rebuild(GetFrameDestination(), new CinderboxTerminalScrollButtons.Target(
            tagClipBounds,
            CanScrollTags,
            ScrollTagsByButton));
    }

    /// <summary>
    /// Holds raw texture-space bounds, which are scaled against the background whenever they are
    /// drawn or hit-tested.
    /// </summary>
    private readonly record struct CategoryTabView(
        CosItemCategory? Category,
        Rectangle RawBounds,
        CenteredTextLayout Text);

    private CategoryTabView CreateCategoryTab(CosItemCategory? category, Rectangle raw, string text)
    {
        var destination = ScaleFromBackground(backgroundBounds, raw);
        return new CategoryTabView(category, raw, CreateCenteredTextLayout(text, destination, 0.62f, 0.34f));
    }

    /// <summary>
    /// Visible is true only when the text area lies wholly inside the tag clip, so cards partly
    /// scrolled out show no name.
    /// </summary>
    private readonly record struct TagTextLayout(
        Rectangle Destination,
        bool Visible,
        CenteredTextLayout Text);

    private readonly record struct TagCardView(
        ValueTagDef Tag,
        Rectangle Destination,
        Rectangle HoverDestination,
        TagTextLayout NormalText,
        TagTextLayout HoverText);

    private readonly record struct CenteredTextLayout(
        string Display,
        float Scale);

    private readonly record struct TagUsageStats(int Count, int Revenue);

    /// <summary>
    /// Maps the card-local text area onto the given card rectangle, so the hover layout grows with
    /// the card; it reads tagClipBounds, so RebuildView must set that first.
    /// </summary>
    private TagTextLayout CreateTagTextLayout(ValueTagDef tag, Rectangle cardDestination)
    {
        var destination = ScaleLocalFromTag(cardDestination, TagCardTextArea);
        string name = services.Store.GetValueTagDisplayName(tag.Id);
        return new TagTextLayout(
            destination,
            ContainsWhole(tagClipBounds, destination),
            CreateCenteredTextLayout(name, destination, 1.10f, 0.68f));
    }

    private CenteredTextLayout CreateCenteredTextLayout(string text, Rectangle destination, float baseScale, float minScale)
    {
        _ = destination;
        return new CenteredTextLayout(text, baseScale);
    }

    /// <summary>
    /// Height is precomputed from the same padding and line counts that DrawHoveredTagTooltip steps
    /// through.
    /// </summary>
    private readonly record struct TagTooltipLayout(
        Color TagColor,
        string Name,
        string Value,
        Vector2 NameSize,
        string[] AcquisitionLines,
        string[] StatsLines,
        int Height);

    /// <summary>
    /// The value text falls back to the tag's effect text when the tooltip value is blank. Text
    /// wraps at 320 pixels, which is the 352-pixel tooltip minus 16 pixels of padding on each side.
    /// </summary>
    private TagTooltipLayout BuildTooltipLayout(ValueTagDef tag)
    {
        var tagColor = GetValueTagColor(services.Store.GetValueTagPrimaryCategory(tag.Id));
        string name = services.Store.GetValueTagDisplayName(tag.Id);
        string value = services.Store.GetValueTagTooltipValueText(tag.Id, EmptyValueTagData);
        if (string.IsNullOrWhiteSpace(value))
            value = services.Store.GetValueTagEffectText(tag);
        string acquisition = services.Store.GetValueTagAcquisitionText(tag.Id);
        var stats = GetValueTagUsageStats(tag.Id);
        string statsText = I18n.Get("marketing_manual.tooltip.stats", new
        {
            count = stats.Count,
            revenue = stats.Revenue
        });
        // RemoveEmptyEntries drops blank lines, so empty text adds no lines and no height.
        string[] acquisitionLines = Game1.parseText(acquisition, Game1.smallFont, 320)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string[] statsLines = Game1.parseText(statsText, Game1.smallFont, 320)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        int lineHeight = Game1.smallFont.LineSpacing;
        // The 14, 8 and 6 match the offsets used when drawing, and 18 is bottom padding. With a
        // line spacing of 20, two acquisition lines and one stats line this gives
        // 14+20+8+40+6+20+18 = 126.
        int height = 14
            + lineHeight
            + 8
            + acquisitionLines.Length * lineHeight
            + 6
            + statsLines.Length * lineHeight
            + 18;

        return new TagTooltipLayout(
            tagColor,
            name,
            value,
            Game1.smallFont.MeasureString(name),
            acquisitionLines,
            statsLines,
            height);
    }

    /// <summary>
    /// Order matters because dispatch takes the first match. Category targets start at index 1
    /// because the "all" tab already has its own target. Tags are clickable only when the card lies
    /// wholly inside the clip, using its unhovered rectangle.
    /// </summary>
    private void RebuildClickTargets()
    {
        clickTargets.Clear();
        var background = backgroundBounds;
        closeBounds = ScaleFromBackground(background, CloseArea);
        backBounds = ScaleFromBackground(background, BackArea);
        clickTargets.Add(new ClickableComponent(closeBounds, "close"));
        clickTargets.Add(new ClickableComponent(backBounds, "back"));
        clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, CategoryPrevArea), "categoryPrev"));
        clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, CategoryNextArea), "categoryNext"));
        clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, FirstCategoryArea), "category:all"));

        for (int index = 1; index < categoryTabs.Count; index++)
        {
            var tab = categoryTabs[index];
            clickTargets.Add(new ClickableComponent(
                ScaleFromBackground(background, tab.RawBounds),
                $"category:{tab.Category}"));
        }

        foreach (var card in tagCards)
        {
            if (ContainsWhole(tagClipBounds, card.Destination))
                clickTargets.Add(new ClickableComponent(card.Destination, "tag:" + card.Tag.Id));
        }
    }

    /// <summary>
    /// Both arrows are always drawn; ChangeCategoryPage simply ignores presses past either end.
    /// </summary>
    private void DrawCategoryTabs(SpriteBatch b, Rectangle background, Point mouse)
    {
        DrawArrowButton(b, background, CategoryPrevArea, mouse, false);
        DrawArrowButton(b, background, CategoryNextArea, mouse, true);
        TerminalTooltip.Queue(
            services,
            ScaleFromBackground(background, CategoryPrevArea),
            "terminal.tooltip.previous.title",
            "terminal.tooltip.previous.description");
        TerminalTooltip.Queue(
            services,
            ScaleFromBackground(background, CategoryNextArea),
            "terminal.tooltip.next.title",
            "terminal.tooltip.next.description");

        foreach (var tab in categoryTabs)
        {
            // Nullable equality highlights the "all" tab (null category) when no category is
            // selected.
            DrawCategoryText(b, background, tab, selectedCategory == tab.Category);
            TerminalTooltip.QueueText(
                services,
                ScaleFromBackground(background, tab.RawBounds),
                tab.Text.Display,
                I18n.Get("terminal.tooltip.category.description"));
        }
    }

    /// <summary>
    /// Hover needs the mouse inside both the card and the clip, so parts scrolled out of view do
    /// not react.
    /// </summary>
    private void DrawTagCards(SpriteBatch b, Rectangle background, Point mouse)
    {
        foreach (var card in tagCards)
        {
            bool isHovered = card.Destination.Contains(mouse) && tagClipBounds.Contains(mouse);
            if (isHovered)
                hoveredTag = card.Tag;

            var destination = isHovered ? card.HoverDestination : card.Destination;
            DrawTwoStateTextureClipped(b, tagCardTexture, destination, tagClipBounds, isHovered);
            DrawTagText(b, isHovered ? card.HoverText : card.NormalText);
        }
    }

    /// <summary>
    /// Unknown or locked tags get a cancel sound and nothing else. The callback captures
    /// currentlyEnabled as it was when the prompt opened and sets the tag to its opposite only on
    /// "Yes", then forces a refresh so the cards and tooltips show the new state.
    /// </summary>
    private void PromptValueTagStateChange(string tagId, bool playSound)
    {
        if (!services.Data.ValueTags.ContainsKey(tagId) || !services.Store.IsValueTagUnlocked(tagId))
        {
            if (playSound)
                Game1.playSound("cancel");
            return;
        }

        bool currentlyEnabled = services.Store.IsValueTagSwitchEnabled(tagId);
        string name = services.Store.GetValueTagDisplayName(tagId);
        string question = I18n.Get(
            currentlyEnabled ? "marketing_manual.confirm.disable" : "marketing_manual.confirm.enable",
            new { value = name });

        if (playSound)
            Game1.playSound("smallSelect");

        Game1.currentLocation.createQuestionDialogue(
            question,
            Game1.currentLocation.createYesNoResponses(),
            (_, answer) =>
            {
                if (!answer.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                    return;

                bool changed = services.Store.SetValueTagEnabled(tagId, !currentlyEnabled);
                Game1.playSound(changed ? "drumkit6" : "cancel");
                RefreshSnapshot(true);
            });
    }

    /// <summary>
    /// Draws nothing for cards whose text area is clipped, matching which cards have click targets.
    /// </summary>
    private void DrawTagText(SpriteBatch b, TagTextLayout tagText)
    {
        if (!tagText.Visible)
        {
            return;
        }

        var text = tagText.Text;
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text.Display,
            tagText.Destination,
            TerminalTextColor,
            text.Scale,
            0.5f,
            UiTextAlignment.Center);
    }

    /// <summary>
    /// Places the tooltip 32 pixels right of and below the mouse, pulled in to keep a 16-pixel
    /// margin from the right and bottom edges. With a 1280-wide viewport and the mouse at x 1200, X
    /// = min(1232, 1280-352-16) = 912. The left and top clamps come last, so they win on a viewport
    /// too small for the box.
    /// </summary>
    private void DrawHoveredTagTooltip(SpriteBatch b)
    {
        var hoveredTag = this.hoveredTag;
        if (hoveredTag == null)
            return;

        if (!tooltipLayouts.TryGetValue(hoveredTag.Id, out var layout))
            return;

        int lineHeight = Game1.smallFont.LineSpacing;
        int width = 352;
        int height = layout.Height;
        var mouse = Game1.getMousePosition(true);
        var bounds = new Rectangle(
            Math.Min(mouse.X + 32, Game1.uiViewport.Width - width - 16),
            Math.Min(mouse.Y + 32, Game1.uiViewport.Height - height - 16),
            width,
            height);
        if (bounds.X < 16)
            bounds.X = 16;
        if (bounds.Y < 16)
            bounds.Y = 16;

        drawTextureBox(b, bounds.X, bounds.Y, bounds.Width, bounds.Height, Color.White);

        var name = layout.Name;
        var value = layout.Value;
        var acquisitionLines = layout.AcquisitionLines;
        var statsLines = layout.StatsLines;

        var pos = new Vector2(bounds.X + 16, bounds.Y + 14);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            name,
            new Rectangle((int)pos.X, (int)pos.Y, bounds.Width - 32, lineHeight),
            layout.TagColor,
            0.76f,
            0.5f,
            UiTextAlignment.Left);
        // The value sits on the name's line, shifted right by the name width measured in
        // BuildTooltipLayout.
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            value,
            new Rectangle((int)pos.X + (int)layout.NameSize.X, (int)pos.Y, bounds.Width - 32 - (int)layout.NameSize.X, lineHeight),
            TerminalTextColor,
            0.76f,
            0.5f,
            UiTextAlignment.Left);

        pos.Y += lineHeight + 8;
        foreach (string line in acquisitionLines)
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                line,
                new Rectangle((int)pos.X, (int)pos.Y, bounds.Width - 32, lineHeight),
                Game1.textColor,
                0.72f,
                0.5f,
                UiTextAlignment.Left);
            pos.Y += lineHeight;
        }

        pos.Y += 6;
        foreach (string line in statsLines)
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                line,
                new Rectangle((int)pos.X, (int)pos.Y, bounds.Width - 32, lineHeight),
                new Color(92, 76, 53),
                0.72f,
                0.5f,
                UiTextAlignment.Left);
            pos.Y += lineHeight;
        }
    }

    /// <summary>
    /// The texture holds two frames side by side, normal on the left and hovered on the right; the
    /// next arrow reuses the same texture mirrored.
    /// </summary>
    private void DrawArrowButton(SpriteBatch b, Rectangle background, Rectangle rawRect, Point mouse, bool flipHorizontal)
    {
        var destination = ScaleFromBackground(background, rawRect);
        bool hovered = destination.Contains(mouse);
        int segmentWidth = leftButtonTexture.Width / 2;
        var source = new Rectangle(
            hovered ? segmentWidth : 0,
            0,
            segmentWidth,
            leftButtonTexture.Height);
        b.Draw(
            leftButtonTexture,
            UiMotion.AnimateBounds(this, destination, hovered),
            source,
            Color.White,
            0f,
            Vector2.Zero,
            flipHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None,
            1f);
    }

    private void DrawCategoryText(SpriteBatch b, Rectangle background, CategoryTabView tab, bool selected)
    {
        var destination = ScaleFromBackground(background, tab.RawBounds);
        var text = tab.Text;
        var color = selected ? new Color(118, 53, 42) : TerminalTextColor;
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text.Display,
            destination,
            color,
            text.Scale,
            0.5f,
            UiTextAlignment.Center,
            UiTextVerticalAlignment.Center,
            1,
            true);
    }

    /// <summary>
    /// Uses the same two-frame convention: the source is the left half, or the right half when
    /// hovered.
    /// </summary>
    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered)
    {
        int segmentWidth = texture.Width / 2;
        var source = new Rectangle(hovered ? segmentWidth : 0, 0, segmentWidth, texture.Height);
        b.Draw(texture, UiMotion.AnimateBounds(this, destination, hovered), source, Color.White);
    }

    private void DrawTwoStateTextureClipped(SpriteBatch b, Texture2D texture, Rectangle destination, Rectangle clip, bool hovered)
    {
        int segmentWidth = texture.Width / 2;
        var source = new Rectangle(hovered ? segmentWidth : 0, 0, segmentWidth, texture.Height);
        DrawTextureClipped(
            b,
            texture,
            UiMotion.AnimateBounds(this, destination, hovered),
            clip,
            Color.White,
            source);
    }

    /// <summary>
    /// Draws only the part of destination inside clip by mapping that part back to the matching
    /// source region. With a 152-pixel-wide destination and a 38-pixel source, the ratio is 0.25,
    /// so a visible edge 40 pixels in starts 10 source pixels in.
    /// </summary>
    private void DrawTextureClipped(
        SpriteBatch b,
        Texture2D texture,
        Rectangle destination,
        Rectangle clip,
        Color color,
        Rectangle? sourceOverride = null)
    {
        var visible = Rectangle.Intersect(destination, clip);
        if (visible.Width <= 0 || visible.Height <= 0)
            return;

        var source = sourceOverride ?? new Rectangle(0, 0, texture.Width, texture.Height);
        // Destination has a positive size here, because an empty intersection has already
        // returned.
        float sourceScaleX = source.Width / (float)destination.Width;
        float sourceScaleY = source.Height / (float)destination.Height;
        var relative = new Rectangle(
            source.X + (int)MathF.Round((visible.X - destination.X) * sourceScaleX),
            source.Y + (int)MathF.Round((visible.Y - destination.Y) * sourceScaleY),
            Math.Max(1, (int)MathF.Round(visible.Width * sourceScaleX)),
            Math.Max(1, (int)MathF.Round(visible.Height * sourceScaleY)));

        // Rounding can push the region past the source edge; these trims keep it within the source
        // rectangle.
        if (relative.Right > source.Right)
            relative.Width = source.Right - relative.X;
        if (relative.Bottom > source.Bottom)
            relative.Height = source.Bottom - relative.Y;
        if (relative.Width <= 0 || relative.Height <= 0)
            return;

        b.Draw(texture, visible, relative, color);
    }

    /// <summary>
    /// Centred on the UI viewport using integer division, so an odd leftover pixel goes to the
    /// right and bottom.
    /// </summary>
    private Rectangle GetFrameDestination()
    {
        int width = frameTexture.Width * PixelScale;
        int height = frameTexture.Height * PixelScale;
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }

    /// <summary>
    /// The background sits (48, 53) texture pixels inside the frame, which is (192, 212) on screen.
    /// </summary>
    private Rectangle GetBackgroundDestination(Rectangle frame)
    {
        return new Rectangle(
            frame.X + BackgroundOffset.X * PixelScale,
            frame.Y + BackgroundOffset.Y * PixelScale,
            backgroundTexture.Width * PixelScale,
            backgroundTexture.Height * PixelScale);
    }

    /// <summary>
    /// For example, CloseArea (249, 6, 16x16) lands 996 pixels right and 24 pixels down from the
    /// background, at 64x64.
    /// </summary>
    private Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
    {
        return new Rectangle(
            background.X + source.X * PixelScale,
            background.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    /// <summary>
    /// Scales by the drawn card's size relative to 38x24. A 152x96 card gives a ratio of 4, so the
    /// text area (2, 2, 34x20) becomes an offset of (8, 8) and a size of 136x80.
    /// </summary>
    private Rectangle ScaleLocalFromTag(Rectangle tagDestination, Rectangle local)
    {
        float scaleX = tagDestination.Width / (float)TagCardWidth;
        float scaleY = tagDestination.Height / (float)TagCardHeight;
        return new Rectangle(
            tagDestination.X + (int)MathF.Round(local.X * scaleX),
            tagDestination.Y + (int)MathF.Round(local.Y * scaleY),
            (int)MathF.Round(local.Width * scaleX),
            (int)MathF.Round(local.Height * scaleY));
    }

    /// <summary>
    /// The grid is row-major with five columns. Index 7 is row 1, column 2, at x = 36 + 2*41 = 118
    /// and y = 62 + 27 minus the scroll.
    /// </summary>
    private Rectangle GetTagCardRawRect(int index)
    {
        int row = index / TagColumns;
        int column = index % TagColumns;
        int x = TagScrollArea.X + column * (TagCardWidth + TagCardGap);
        int y = TagScrollArea.Y + row * TagScrollStep - tagScrollPixels;
        return new Rectangle(x, y, TagCardWidth, TagCardHeight);
    }

    /// <summary>
    /// Slots are 23 + 21 = 44 texture pixels apart, so slot 1 starts at x 104.
    /// </summary>
    private Rectangle GetCategoryArea(int slot)
    {
        return new Rectangle(
            FirstCategoryArea.X + slot * (FirstCategoryArea.Width + 21),
            FirstCategoryArea.Y,
            FirstCategoryArea.Width,
            FirstCategoryArea.Height);
    }

    /// <summary>
    /// Tags with no categories count as General. The result is distinct and sorted by enum order,
    /// and it pages the tabs.
    /// </summary>
    private IReadOnlyList<CosItemCategory> BuildAllCategories()
    {
        return services.Store.GetValueTagCatalog()
            .SelectMany(tag => tag.Categories.Length == 0
                ? [CosItemCategory.General]
                : tag.Categories)
            .Distinct()
            .OrderBy(category => category)
            .ToList();
    }

    /// <summary>
    /// Sorted by each tag's first category (General if none), then by localized name under the
    /// current culture.
    /// </summary>
    private IReadOnlyList<ValueTagDef> BuildFilteredTags()
    {
        return services.Store.GetValueTagCatalog(selectedCategory)
            .OrderBy(tag => tag.Categories.FirstOrDefault(CosItemCategory.General))
            .ThenBy(tag => I18n.Get(tag.DisplayNameKey), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Presses at either end are ignored silently, with no sound or rebuild; a real page change
    /// forces a refresh so the visible categories are re-sliced.
    /// </summary>
    private void ChangeCategoryPage(int delta)
    {
        int maxPage = Math.Max(0, (allCategories.Count - 1) / CategoryPageSize);
        int newPage = Math.Clamp(categoryPage + delta, 0, maxPage);
        if (newPage == categoryPage)
        {
            return;
        }

        categoryPage = newPage;
        Game1.playSound("shwip");
        RefreshSnapshot(true);
    }

    /// <summary>
    /// Always rebuilds, because which cards exist and where they sit depend on the scroll.
    /// </summary>
    private void SetTagScroll(int value)
    {
        tagScrollPixels = Math.Clamp(value, 0, GetMaxTagScroll());
        RebuildView();
    }

    /// <summary>
    /// 12 tags make 3 rows: 3*24 + 2*3 = 78, which fits in 95, so the maximum is 0. 20 tags make 4
    /// rows, 105 pixels, so the maximum is 10. An empty list still counts one row.
    /// </summary>
    private int GetMaxTagScroll()
    {
        int count = filteredTags.Count;
        int rows = Math.Max(1, (int)Math.Ceiling(count / (double)TagColumns));
        int contentHeight = rows * TagCardHeight + Math.Max(0, rows - 1) * TagCardGap;
        return Math.Max(0, contentHeight - TagScrollArea.Height);
    }

    /// <summary>
    /// A direction of zero or more means scrolling toward the bottom.
    /// </summary>
    private bool CanScrollTags(int direction)
    {
        return direction >= 0 ? tagScrollPixels < GetMaxTagScroll() : tagScrollPixels > 0;
    }

    /// <summary>
    /// Returns whether the scroll actually moved, so the button code can tell when it is at an end.
    /// </summary>
    private bool ScrollTagsByButton(int direction)
    {
        int previous = tagScrollPixels;
        SetTagScroll(tagScrollPixels + direction * TagScrollStep);
        return previous != tagScrollPixels;
    }

    /// <summary>
    /// Builds the key from the lower-cased enum name, so AnimalProduct becomes
    /// "purchase_app.category.animalproduct".
    /// </summary>
    private string GetCategoryText(CosItemCategory category)
    {
        string key = "purchase_app.category." + category.ToString().ToLowerInvariant();
        return I18n.Get(key);
    }

    private TagUsageStats GetValueTagUsageStats(string tagId)
    {
        _ = tagId;
        return new TagUsageStats(0, 0);
    }

    /// <summary>
    /// Maps a tag's primary category to its tooltip name colour; paired categories share a colour,
    /// and any unlisted category, General included, gets the last default.
    /// </summary>
    private static Color GetValueTagColor(CosItemCategory category)
    {
        return category switch
        {
            CosItemCategory.Vegetable or CosItemCategory.Fruit => new Color(47, 132, 73),
            CosItemCategory.Fish => new Color(44, 111, 169),
            CosItemCategory.Food or CosItemCategory.Artisan => new Color(146, 91, 42),
            CosItemCategory.AnimalProduct => new Color(133, 96, 168),
            CosItemCategory.Mineral or CosItemCategory.Artifact => new Color(56, 126, 132),
            CosItemCategory.Weapon => new Color(152, 59, 54),
            CosItemCategory.Clothing => new Color(186, 92, 148),
            _ => new Color(92, 94, 81)
        };
    }

    /// <summary>
    /// Keeps the centre fixed; halving the width and height uses integer division, so odd sizes
    /// shift by up to one pixel.
    /// </summary>
    private static Rectangle ScaleAroundCenter(Rectangle rectangle, float scale)
    {
        int width = (int)MathF.Round(rectangle.Width * scale);
        int height = (int)MathF.Round(rectangle.Height * scale);
        return new Rectangle(
            rectangle.Center.X - width / 2,
            rectangle.Center.Y - height / 2,
            width,
            height);
    }

    /// <summary>
    /// Converts inclusive corners to a width and height; (249, 6)-(264, 21) gives 16x16.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Right and Bottom are exclusive edges, so inner may touch outer's edges and still count as
    /// contained.
    /// </summary>
    private static bool ContainsWhole(Rectangle outer, Rectangle inner)
    {
        return inner.X >= outer.X && inner.Y >= outer.Y && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;
    }
}
