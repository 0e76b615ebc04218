/*
 * Renders and handles input for a scrollable column of store review cards beside a rating summary
 * panel, all placed on a terminal background whose screen origin comes from Rebuild. Rebuild must
 * run before any drawing or hit-testing, because browseBounds and every scaled area derive from
 * the stored background bounds. Card layouts are rebuilt from the viewer's store reviews on every
 * draw, click and scroll instead of being cached. Scroll position is kept only as the scrollbar's
 * fractional value and is turned into pixels against the current content height. Dragging a card
 * and releasing it outside the terminal background asks the review service for a free deletion;
 * meanwhile Draw skips the dragged card and DrawOverlay draws it under the pointer.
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

internal sealed partial class ComprehensiveReviewsPage : IDisposable
{
    /// <summary>
    /// Art coordinates are in source pixels, and every rectangle is multiplied by this factor
    /// before drawing, so the 104-pixel card width becomes 416 screen pixels.
    /// </summary>
    private const int PixelScale = 4;
    private const float TextScale = 1f;
    private const float DetailTextScale = 1.38f;
    private const int CardWidth = 104;
    private const int HeaderHeight = 16;
    private const int TailHeight = 6;
    private const int CardGap = 2;
    /// <summary>
    /// Height of one wrapped body line in source pixels; BuildLayouts sizes each card's middle
    /// section from it.
    /// </summary>
    private const int BodyLineHeight = 10;
    private static readonly Color TextColor = new(150, 66, 4);

    /// <summary>
    /// Areas are given as inclusive corner pixels of the terminal art and converted by
    /// FromInclusive, so BrowseArea's 63..166 spans 104 pixels, exactly CardWidth, and 61..156
    /// gives a 96-pixel-high list window.
    /// </summary>
    private static readonly Rectangle MainBackgroundArea = FromInclusive(61, 59, 176, 157);
    private static readonly Rectangle BrowseArea = FromInclusive(63, 61, 166, 156);
    private static readonly Rectangle ScrollbarMiddleArea = FromInclusive(170, 66, 176, 149);
    private static readonly Rectangle DetailBackgroundArea = FromInclusive(188, 48, 263, 167);
    private static readonly Rectangle OverallScoreArea = FromInclusive(218, 67, 234, 76);
    private static readonly Rectangle BadgeArea = FromInclusive(198, 81, 253, 100);
    private static readonly Rectangle EffectTextArea = FromInclusive(201, 107, 250, 154);
    /// <summary>
    /// Star slots laid out in an arc; DrawRatingPanel fills them in array order, so this order
    /// decides which stars turn solid first.
    /// </summary>
    private static readonly Rectangle[] OverallStarAreas =
    [
        FromInclusive(204, 63, 210, 69),
        FromInclusive(212, 56, 218, 62),
        FromInclusive(223, 53, 229, 59),
        FromInclusive(234, 56, 240, 62),
        FromInclusive(242, 63, 248, 69),
    ];

    private readonly ServiceHub services;
    private readonly Texture2D mainBackgroundTexture;
    private readonly Texture2D headerTexture;
    private readonly Texture2D middleTexture;
    private readonly Texture2D tailTexture;
    private readonly Texture2D solidStarTexture;
    private readonly Texture2D emptyStarTexture;
    private readonly Texture2D detailBackgroundTexture;
    private readonly Texture2D badgeTexture;
    private readonly TerminalTextureScrollbar scrollbar;
    private readonly CosNpcPortraitCache portraits;
    /// <summary>
    /// Assigned by Rebuild; Scale offsets every art area from this origin.
    /// </summary>
    private Rectangle terminalBackgroundBounds;
    private Rectangle browseBounds;
    /// <summary>
    /// Id of the card being dragged, where empty or whitespace means no drag; it is matched against
    /// review ids case-insensitively.
    /// </summary>
    private string draggedReviewId = "";
    /// <summary>
    /// Pointer position relative to the card's top-left at grab time, so the dragged card keeps its
    /// grip point instead of snapping its corner to the cursor.
    /// </summary>
    private Point draggedCardOffset;
    private Point dragPointer;
    /// <summary>
    /// Rebuilt on each DrawRatingPanel call and shown by DrawOverlay only while the mouse is over
    /// the effect text area.
    /// </summary>
    private string detailHoverText = "";
    private bool disposed;

    /// <summary>
    /// Loads every texture up front and builds a vertical scrollbar over ScrollbarMiddleArea; the
    /// scrollbar gets its screen placement later, in Rebuild.
    /// </summary>
    public ComprehensiveReviewsPage(ServiceHub services)
    {
        this.services = services;
        mainBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_background.png");
        headerTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_card_header.png");
        middleTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_card_middle.png");
        tailTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_card_tail.png");
        solidStarTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_star_solid.png");
        emptyStarTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_star_empty.png");
        detailBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_detail_background.png");
        badgeTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/review_badges.png");
        var cap = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_cap.png");
        var middle = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_middle.png");
        var thumb = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_thumb.png");
        scrollbar = new TerminalTextureScrollbar(cap, middle, thumb, ScrollbarMiddleArea, PixelScale, horizontal: false);
        portraits = new CosNpcPortraitCache(services);
    }

    /// <summary>
    /// Until this runs, browseBounds is an empty rectangle, so no card can be grabbed.
    /// </summary>
    public void Rebuild(Rectangle backgroundBounds)
    {
        terminalBackgroundBounds = backgroundBounds;
        browseBounds = Scale(BrowseArea);
        scrollbar.Rebuild(backgroundBounds);
    }

    /// <summary>
    /// The scrollbar takes priority over cards. A card is grabbed only when the press is inside
    /// both the card and the browse window, so scrolled-off parts of cards cannot be picked.
    /// BuildLayouts() with no argument applies the current scroll offset, matching what Draw
    /// showed.
    /// </summary>
    public bool ReceiveLeftClick(int x, int y, bool playSound)
    {
        if (scrollbar.TryBeginDrag(x, y))
        {
            if (playSound) Game1.playSound("shwip");
            return true;
        }

        var layout = BuildLayouts().FirstOrDefault(layout => layout.Bounds.Contains(x, y) && browseBounds.Contains(x, y));
        if (layout is null)
            return false;
        draggedReviewId = layout.Review.Id;
        draggedCardOffset = new Point(x - layout.Bounds.X, y - layout.Bounds.Y);
        dragPointer = new Point(x, y);
        if (playSound) Game1.playSound("smallSelect");
        return true;
    }

    /// <summary>
    /// Only one drag kind is active at a time: the scrollbar drag wins, otherwise an active card
    /// drag just follows the pointer.
    /// </summary>
    public void LeftClickHeld(int x, int y)
    {
        if (scrollbar.IsDragging)
            scrollbar.DragTo(y);
        else if (!string.IsNullOrWhiteSpace(draggedReviewId))
            dragPointer = new Point(x, y);
    }

    /// <summary>
    /// Drag state is cleared before the outcome is decided, so the drag ends even when deletion
    /// fails. Dropping inside the terminal background cancels; dropping outside tries
    /// TryDeleteReviewForFree, and the trashcan sound plays only when it reports success.
    /// </summary>
    public void ReleaseLeftClick(int x, int y)
    {
        if (scrollbar.IsDragging)
        {
            scrollbar.EndDrag();
            return;
        }

        if (string.IsNullOrWhiteSpace(draggedReviewId))
            return;
        var reviewId = draggedReviewId;
        draggedReviewId = "";
        if (!terminalBackgroundBounds.Contains(x, y) && services.Reviews.TryDeleteReviewForFree(reviewId))
            Game1.playSound("trashcan");
        else
            Game1.playSound("cancel");
    }

    /// <summary>
    /// A fixed 72-pixel step is turned into a fraction of the scroll range: with 288 pixels of
    /// overflow each notch moves the value by 0.25. Returns true whenever the mouse is over the
    /// list or scrollbar, even with nothing to scroll, so the wheel event is consumed.
    /// </summary>
    public bool ReceiveScrollWheel(int direction, Point mouse)
    {
        if (!browseBounds.Contains(mouse) && !scrollbar.Contains(mouse.X, mouse.Y)) return false;
        var maxScroll = GetMaxScroll(BuildLayouts(0));
        if (maxScroll <= 0) return true;
        var step = 72f / maxScroll;
        scrollbar.Value += direction < 0 ? step : -step;
        Game1.playSound("shwip");
        return true;
    }

    /// <summary>
    /// Hands the browse area and both button callbacks to the shared scroll-button control.
    /// </summary>
    public CinderboxTerminalScrollButtons.Target GetCinderboxScrollTarget()
        => new(browseBounds, CanScrollByButton, ScrollByButton);

    /// <summary>
    /// At value 0 the list is at its top and upward (negative) buttons disable; at 1 downward ones
    /// do.
    /// </summary>
    private bool CanScrollByButton(int direction)
    {
        if (GetMaxScroll(BuildLayouts(0)) <= 0)
            return false;
        return direction < 0 ? scrollbar.Value > 0f : scrollbar.Value < 1f;
    }

    /// <summary>
    /// Uses the same 72-pixel step as the wheel, but here a negative direction scrolls up. It
    /// reports success only when the value actually moved by more than 0.001, so a press that
    /// leaves the value unchanged returns false.
    /// </summary>
    private bool ScrollByButton(int direction)
    {
        var maxScroll = GetMaxScroll(BuildLayouts(0));
        if (maxScroll <= 0)
            return false;
        var oldValue = scrollbar.Value;
        var step = 72f / maxScroll;
        scrollbar.Value += direction < 0 ? -step : step;
        return Math.Abs(oldValue - scrollbar.Value) > 0.001f;
    }

    /// <summary>
    /// Layouts are built twice: first at offset 0 to measure the total height, then at the derived
    /// pixel offset for the real positions. Cards are clipped to browseBounds, and the dragged card
    /// is left for DrawOverlay.
    /// </summary>
    public void Draw(SpriteBatch b, Point mouse)
    {
        b.Draw(mainBackgroundTexture, Scale(MainBackgroundArea), Color.White);
        b.Draw(detailBackgroundTexture, Scale(DetailBackgroundArea), Color.White);

        var layouts = BuildLayouts(0);
        // For example, 400 pixels of overflow and a value of 0.5 give an offset of 200, shifting
        // every card up 200 pixels.
        var offset = (int)MathF.Round(GetMaxScroll(layouts) * scrollbar.Value);
        foreach (var layout in BuildLayouts(offset))
        {
            if (layout.Review.Id.Equals(draggedReviewId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (layout.Bounds.Intersects(browseBounds))
                DrawCard(b, layout, browseBounds);
        }

        scrollbar.Draw(b);
        DrawRatingPanel(b);
    }

    /// <summary>
    /// Drawn after the main pass and unclipped, so the dragged card can leave the list. Its
    /// offset-0 layout supplies only the size; its position is the pointer minus the grab offset.
    /// </summary>
    public void DrawOverlay(SpriteBatch b, Point mouse)
    {
        if (!string.IsNullOrWhiteSpace(draggedReviewId)
            && BuildLayouts(0).FirstOrDefault(card => card.Review.Id.Equals(draggedReviewId, StringComparison.OrdinalIgnoreCase)) is { } dragged)
        {
            var bounds = new Rectangle(dragPointer.X - draggedCardOffset.X, dragPointer.Y - draggedCardOffset.Y, dragged.Bounds.Width, dragged.Bounds.Height);
            DrawCard(b, dragged with { Bounds = bounds }, null);
        }

        if (!string.IsNullOrWhiteSpace(detailHoverText) && Scale(EffectTextArea).Contains(mouse))
            IClickableMenu.drawHoverText(b, detailHoverText, Game1.smallFont);
    }

    private void DrawRatingPanel(SpriteBatch b)
    {
        // Rounds half away from zero and clamps to 0..5, so 3.5 shows four solid stars and a
        // missing rating shows none.
        var rating = Math.Clamp(
            (int)MathF.Round(services.Reviews.GetDisplayedStoreRating() ?? 0f, MidpointRounding.AwayFromZero),
            0,
            5);
        for (var index = 0; index < OverallStarAreas.Length; index++)
            b.Draw(index < rating ? solidStarTexture : emptyStarTexture, Scale(OverallStarAreas[index]), Color.White);

        // The rate is a fraction shown as a whole percentage, e.g. 0.875 becomes 88%.
        var positiveRate = services.Reviews.GetPositiveReviewRate();
        var rateText = positiveRate.HasValue
            ? $"{MathF.Round(positiveRate.Value * 100f, MidpointRounding.AwayFromZero):0}%"
            : I18n.Get("review.rate.no_data");
        DrawFittedCenteredText(b, rateText, Scale(OverallScoreArea), TextColor, 0.9f, 0.45f);

        // The badge sheet is a horizontal strip of 56x20 frames. Tiers up to 3 use their own
        // frame, tiers 4 and 5 share frame 4, and anything higher uses frame 5.
        var highestRating = services.Reviews.GetHighestStoreRatingTier();
        var badgeFrame = highestRating switch
        {
            <= 3 => highestRating,
            <= 5 => 4,
            _ => 5,
        };
        b.Draw(badgeTexture, Scale(BadgeArea), new Rectangle(badgeFrame * 56, 0, 56, 20), Color.White);

        // The delivery role is shown with its pending label instead of a role name from the
        // employee service.
        var roles = services.Reviews.GetUnlockedEmployeeRoles(includeDelivery: true);
        var roleText = roles.Count == 0
            ? I18n.Get("employee.role.none")
            : string.Join(I18n.Get("ui.list_separator"), roles.Select(role => role.Equals("delivery", StringComparison.OrdinalIgnoreCase)
                ? I18n.Get("employee.role.delivery_pending")
                : services.Employees.GetRoleName(role)));
        detailHoverText = I18n.Get("comprehensive.review.employee_unlock", new { roles = roleText });

        var (good, neutral, bad) = services.Reviews.GetReviewCounts();
        var effectText = I18n.Get("comprehensive.review.effects", new
        {
            good,
            neutral,
            bad,
            positiveRate = positiveRate.HasValue ? $"{MathF.Round(positiveRate.Value * 100f, MidpointRounding.AwayFromZero):0}%" : I18n.Get("review.rate.no_data"),
        });
        DrawWrappedText(b, effectText, Scale(EffectTextArea), TextColor, DetailTextScale);
    }

    /// <summary>
    /// A card stacks header, stretchable middle and tail textures, with the middle height taken
    /// from the layout. With a clip, textures are cropped pixel-exactly, but the title and body
    /// lines are drawn only when they fit entirely inside it. A null clip, used for the dragged
    /// card, draws everything.
    /// </summary>
    private void DrawCard(SpriteBatch b, ReviewCardLayout card, Rectangle? clip)
    {
        var header = new Rectangle(card.Bounds.X, card.Bounds.Y, card.Bounds.Width, HeaderHeight * PixelScale);
        var middle = new Rectangle(header.X, header.Bottom, header.Width, card.MiddleHeight * PixelScale);
        var tail = new Rectangle(middle.X, middle.Bottom, middle.Width, TailHeight * PixelScale);
        DrawTextureClipped(b, headerTexture, header, clip);
        DrawTextureClipped(b, middleTexture, middle, clip);
        DrawTextureClipped(b, tailTexture, tail, clip);

        var portraitArea = Offset(card.Bounds, FromInclusive(3, 0, 18, 15));
        var portrait = portraits.GetPortrait(card.Review.ReviewerNpcName);
        if (portrait is not null)
            DrawTextureClipped(b, portrait, portraitArea, clip);

        var titleArea = Offset(card.Bounds, FromInclusive(27, 2, 56, 11));
        if (clip is null || clip.Value.Contains(titleArea))
            DrawFittedCenteredText(b, card.Review.ReviewerDisplayName, titleArea, TextColor, TextScale, 0.5f);

        // Stars sit at card-local x 58, 67, 76 and onward, 9 source pixels apart, and the review
        // score is rounded and clamped like the overall rating.
        var score = Math.Clamp((int)MathF.Round(card.Review.Score, MidpointRounding.AwayFromZero), 0, 5);
        for (var star = 0; star < 5; star++)
        {
            var area = new Rectangle(
                card.Bounds.X + (58 + star * 9) * PixelScale,
                card.Bounds.Y + 3 * PixelScale,
                7 * PixelScale,
                7 * PixelScale);
            DrawTextureClipped(b, star < score ? solidStarTexture : emptyStarTexture, area, clip);
        }

        // Body text starts one source pixel below the top of the middle section.
        var bodyY = middle.Y + 1 * PixelScale;
        foreach (var line in card.BodyLines)
        {
            var lineBounds = new Rectangle(card.Bounds.X + 22 * PixelScale, bodyY, 74 * PixelScale, BodyLineHeight * PixelScale);
            // Advanced before the clip test, so skipped lines still take up their space and later
            // lines stay aligned.
            bodyY += BodyLineHeight * PixelScale;
            if (clip is not null && !clip.Value.Contains(lineBounds))
                continue;
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                line,
                lineBounds,
                TextColor,
                maxScale: TextScale,
                minScale: 0.48f,
                alignment: UiTextAlignment.Left,
                verticalAlignment: UiTextVerticalAlignment.Top);
        }
    }

    /// <summary>
    /// With the default -1, it first calls BuildLayouts(0) to find the pixel offset; that inner
    /// call passes 0, so the recursion stops there. Reviews are newest first by CreatedUtcTicks,
    /// with ties broken by day and then time of day. Cards are stacked from the browse top minus
    /// the offset, with CardGap between them.
    /// </summary>
    private List<ReviewCardLayout> BuildLayouts(int scrollOffset = -1)
    {
        var offset = scrollOffset >= 0 ? scrollOffset : (int)MathF.Round(GetMaxScroll(BuildLayouts(0)) * scrollbar.Value);
        var layouts = new List<ReviewCardLayout>();
        var reviews = services.ProgressScopes.GetForViewer()
            .StoreReviews
            .OrderByDescending(entry => entry.CreatedUtcTicks)
            .ThenByDescending(entry => entry.Day)
            .ThenByDescending(entry => entry.TimeOfDay);
        var y = browseBounds.Y - offset;
        foreach (var review in reviews)
        {
            var lines = WrapText(services.Reviews.FormatReviewBody(review), 74 * PixelScale, TextScale);
            // The middle is at least 12 source pixels: one line gives 12 and three lines give 32,
            // so a one-line card is (16+12+6)*4 = 136 screen pixels tall.
            var middleHeight = Math.Max(12, lines.Count * BodyLineHeight + 2);
            var cardHeight = (HeaderHeight + middleHeight + TailHeight) * PixelScale;
            var bounds = new Rectangle(browseBounds.X, y, CardWidth * PixelScale, cardHeight);
            layouts.Add(new ReviewCardLayout(review, bounds, middleHeight, lines));
            y += cardHeight + CardGap * PixelScale;
        }

        return layouts;
    }

    /// <summary>
    /// Content height is the last card's bottom measured from the browse top, so this expects
    /// offset-0 layouts. The result is how far content exceeds the 384-pixel window, or 0 when it
    /// fits or the list is empty.
    /// </summary>
    private int GetMaxScroll(IReadOnlyList<ReviewCardLayout> layouts)
    {
        if (layouts.Count == 0)
            return 0;
        var contentHeight = layouts[^1].Bounds.Bottom - browseBounds.Y;
        return Math.Max(0, contentHeight - browseBounds.Height);
    }

    /// <summary>
    /// The width is divided by the scale so wrapping matches the drawn size. Carriage returns,
    /// blank lines and edge whitespace are dropped, and an empty body still yields one empty line,
    /// so the card keeps its minimum middle height.
    /// </summary>
    private List<string> WrapText(string text, int width, float scale)
    {
        var wrappedWidth = Math.Max(1, (int)MathF.Floor(width / scale));
        var wrapped = Game1.parseText(text, Game1.smallFont, wrappedWidth);
        return wrapped
            .Replace("\r", "", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .DefaultIfEmpty("")
            .ToList();
    }

    /// <summary>
    /// Lets UiText shrink the effect text from the given scale down to 0.46, with at most four
    /// lines and vertical centering.
    /// </summary>
    private void DrawWrappedText(SpriteBatch b, string text, Rectangle bounds, Color color, float scale)
    {
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            bounds,
            color,
            maxScale: scale,
            minScale: 0.46f,
            alignment: UiTextAlignment.Left,
            verticalAlignment: UiTextVerticalAlignment.Center,
            maxLines: 4);
    }

    /// <summary>
    /// Maps the visible part of the destination back to source texels using the ratio of texture
    /// size to destination size, so a clipped card shows the matching slice instead of a squashed
    /// whole texture. For example, a 16-texel texture drawn 64 pixels tall with its top 20 pixels
    /// cut starts at source row floor(20*0.25) = 5. Source sizes are kept at least 1 and within the
    /// texture.
    /// </summary>
    private static void DrawTextureClipped(SpriteBatch b, Texture2D texture, Rectangle destination, Rectangle? clip)
    {
        var visible = clip is null ? destination : Rectangle.Intersect(destination, clip.Value);
        if (visible.Width <= 0 || visible.Height <= 0)
            return;
        var scaleX = texture.Width / (float)destination.Width;
        var scaleY = texture.Height / (float)destination.Height;
        var sourceX = Math.Clamp((int)MathF.Floor((visible.X - destination.X) * scaleX), 0, texture.Width - 1);
        var sourceY = Math.Clamp((int)MathF.Floor((visible.Y - destination.Y) * scaleY), 0, texture.Height - 1);
        var sourceWidth = Math.Max(1, Math.Min(texture.Width - sourceX, (int)MathF.Ceiling(visible.Width * scaleX)));
        var sourceHeight = Math.Max(1, Math.Min(texture.Height - sourceY, (int)MathF.Ceiling(visible.Height * scaleY)));
        b.Draw(texture, visible, new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), Color.White);
    }

    /// <summary>
    /// Converts source-pixel terminal art coordinates into screen coordinates relative to the
    /// terminal origin.
    /// </summary>
    private Rectangle Scale(Rectangle source)
        => new(
            terminalBackgroundBounds.X + source.X * PixelScale,
            terminalBackgroundBounds.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);

    /// <summary>
    /// Same conversion as Scale, but relative to a card's top-left, for the card-local art
    /// positions.
    /// </summary>
    private static Rectangle Offset(Rectangle cardBounds, Rectangle local)
        => new(
            cardBounds.X + local.X * PixelScale,
            cardBounds.Y + local.Y * PixelScale,
            local.Width * PixelScale,
            local.Height * PixelScale);

    private static void DrawFittedCenteredText(SpriteBatch b, string text, Rectangle bounds, Color color, float maxScale, float minScale)
    {
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            bounds,
            color,
            maxScale: maxScale,
            minScale: minScale,
            alignment: UiTextAlignment.Center,
            verticalAlignment: UiTextVerticalAlignment.Center);
    }

    /// <summary>
    /// Guarded so repeated calls dispose the portrait cache only once.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        portraits.Dispose();
    }

    /// <summary>
    /// Bounds are in screen pixels while MiddleHeight is in source pixels; DrawOverlay uses `with`
    /// to move a copy to the pointer.
    /// </summary>
    private sealed record ReviewCardLayout(StoreReviewState Review, Rectangle Bounds, int MiddleHeight, List<string> BodyLines);

    /// <summary>
    /// Both edges are included, so 204..210 gives a width of 7, matching the 7-pixel star art.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
        => new(left, top, right - left + 1, bottom - top + 1);
}
