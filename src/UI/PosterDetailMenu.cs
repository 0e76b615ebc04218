/*
 * Shows a full-screen menu with a poster's art in a frame on the left and, on the right, a panel
 * with its slogan, mechanics, rarity, duration, effect text, customer traffic previews, trigger
 * conditions and content text, plus a close button. The constructor computes the outer rectangles
 * once from a scale based on the UI viewport. Each draw rebuilds the inner rectangles and stacks
 * text by adding the height each text helper returns to a running y cursor. The frame and poster
 * textures load lazily on the first draw and stay cached, and a failure flag stops a failed load
 * from being retried every frame. When opened for a rack, the conditions gain met/unmet badges and
 * a remaining-days line appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class PosterDetailMenu : IClickableMenu
{
    private const string PosterFrameAsset = "assets/posters/poster_frame.png";
    /// <summary>
    /// The art is inset 32 on every side of the frame: 32 + 512 + 32 = 576 wide and 32 + 768 + 32 =
    /// 832 tall, which gives artRect's offsets in the constructor.
    /// </summary>
    private const int BaseFrameWidth = 576;
    private const int BaseFrameHeight = 832;
    private const int BaseArtWidth = 512;
    private const int BaseArtHeight = 768;
    /// <summary>
    /// Frame width, gap and panel width add up to 576 + 24 + 500 = 1100, the unscaled total width
    /// the constructor divides by.
    /// </summary>
    private const int BaseRightPanelWidth = 500;
    private const int BaseGap = 24;

    private readonly ServiceHub services;
    private readonly PosterDef? poster;
    private readonly PosterRackState? rack;
    private readonly float layoutScale;
    private readonly Rectangle frameRect;
    private readonly Rectangle artRect;
    private readonly Rectangle infoPanel;
    private readonly ClickableComponent closeButton;
    /// <summary>
    /// Cached after the first successful load and reused by every later draw.
    /// </summary>
    private Texture2D? frameTexture;
    private Texture2D? posterTexture;
    /// <summary>
    /// Set when a load throws, so the getter returns null from then on instead of retrying each
    /// frame.
    /// </summary>
    private bool frameLoadFailed;
    private bool posterLoadFailed;
    /// <summary>
    /// True only for a texture built from an uploaded photo file, which cleanupBeforeExit must
    /// dispose; asset-loaded textures are left to the content loader that produced them.
    /// </summary>
    private bool ownsPosterTexture;

    /// <summary>
    /// A null poster is allowed and makes draw show the empty-rack message instead of the info
    /// panel.
    /// </summary>
    public PosterDetailMenu(ServiceHub services, PosterDef? poster)
        : this(services, poster, null)
    {
    }

    /// <summary>A rack's poster, with its remaining days and the met or unmet state of each condition.</summary>
    public PosterDetailMenu(ServiceHub services, PosterRackState rack)
        : this(services, services.Data.Posters.GetValueOrDefault(rack.PosterId), rack)
    {
    }

    /// <summary>
    /// Both public constructors end here. The layout is fixed for the menu's lifetime, so a
    /// viewport resize after opening does not move anything.
    /// </summary>
    private PosterDetailMenu(ServiceHub services, PosterDef? poster, PosterRackState? rack)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.poster = poster;
        this.rack = rack;
        const int margin = 40;
        // Example at a 1280x720 viewport: widthScale = 1200 / 1100 ≈ 1.09 and heightScale = 640 /
        // 832 ≈ 0.769, so layoutScale ≈ 0.769. That gives a 443x640 frame, an 18 gap and a 385
        // panel, so the total width is 846, x = 217 and y = 40.
        float widthScale = (Game1.uiViewport.Width - margin * 2f) / 1100f;
        float heightScale = (Game1.uiViewport.Height - margin * 2f) / BaseFrameHeight;
        // The scale never exceeds 1, so large screens keep the base size. It never drops below
        // 0.45, even when the viewport would need less.
        layoutScale = MathHelper.Clamp(MathF.Min(1f, MathF.Min(widthScale, heightScale)), 0.45f, 1f);
        int frameWidth = Scale(BaseFrameWidth, layoutScale);
        int frameHeight = Scale(BaseFrameHeight, layoutScale);
        int gap = Scale(BaseGap, layoutScale);
        int rightPanelWidth = Scale(BaseRightPanelWidth, layoutScale);
        int totalWidth = frameWidth + gap + rightPanelWidth;
        int x = (Game1.uiViewport.Width - totalWidth) / 2;
        int y = (Game1.uiViewport.Height - frameHeight) / 2;
        frameRect = new Rectangle(x, y, frameWidth, frameHeight);
        artRect = new Rectangle(
            x + Scale(32, layoutScale),
            y + Scale(32, layoutScale),
            Scale(BaseArtWidth, layoutScale),
            Scale(BaseArtHeight, layoutScale));
        // The panel starts one gap to the right of the frame and shares its top and height, so its
        // bottom lines up with the frame's bottom.
        infoPanel = new Rectangle(x + frameWidth + gap, y, rightPanelWidth, frameHeight);
        // Anchored to the panel's bottom-right corner: 128 in from the right with a width of 104
        // leaves a 24 margin, and 62 up from the bottom with a height of 44 leaves an 18 margin.
        closeButton = new ClickableComponent(
            new Rectangle(
                infoPanel.Right - Scale(128, layoutScale),
                infoPanel.Bottom - Scale(62, layoutScale),
                Scale(104, layoutScale),
                Scale(44, layoutScale)),
            "close");
    }

    /// <summary>
    /// Only the close button reacts here. Clicks anywhere else, including on the art, do nothing.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (!closeButton.bounds.Contains(x, y))
        {
            return;
        }

        if (playSound)
        {
            Game1.playSound("smallSelect");
        }

        Game1.exitActiveMenu();
    }

    /// <summary>
    /// The order sets the layering: frame and art first, then the text panel, then the button, with
    /// the mouse cursor drawn last so it sits on top.
    /// </summary>
    public override void draw(SpriteBatch b)
    {
        DrawPosterFrame(b);

        if (poster is null)
        {
            DrawEmpty(b);
        }
        else
        {
            DrawPosterInfo(b, poster);
        }

        DrawButton(b, closeButton.bounds, I18n.Get("ui.close"), closeButton.bounds.Contains(Game1.getMousePosition(true)));
        drawMouse(b, false);
    }

    /// <summary>
    /// Disposes only a texture this menu created from a photo file. The field and flag are cleared
    /// either way, so a second cleanup call cannot dispose the texture twice.
    /// </summary>
    protected override void cleanupBeforeExit()
    {
        if (ownsPosterTexture && posterTexture is not null)
        {
            posterTexture.Dispose();
        }

        posterTexture = null;
        ownsPosterTexture = false;
        base.cleanupBeforeExit();
    }

    /// <summary>
    /// If the frame asset fails, a plain texture box stands in for it. The art is stretched to
    /// artRect whatever its source size, and is skipped when no texture is available.
    /// </summary>
    private void DrawPosterFrame(SpriteBatch b)
    {
        var frame = GetFrameTexture();
        if (frame is null)
        {
            drawTextureBox(b, frameRect.X, frameRect.Y, frameRect.Width, frameRect.Height, Color.White);
        }
        else
        {
            b.Draw(frame, frameRect, frame.Bounds, Color.White);
        }

        var poster = GetPosterTexture();
        if (poster is not null)
        {
            b.Draw(poster, artRect, poster.Bounds, Color.White);
        }
    }

    private void DrawPosterInfo(SpriteBatch b, PosterDef poster)
    {
        float scale = layoutScale;
        // The slogan box is inset 70 on each side and is 84 tall. The detail box starts 18 below
        // it and takes the panel's remaining height, so the two together fill the panel exactly.
        var sloganRect = new Rectangle(
            infoPanel.X + Scale(70, scale),
            infoPanel.Y,
            infoPanel.Width - Scale(140, scale),
            Scale(84, scale));
        var detailRect = new Rectangle(
            infoPanel.X,
            sloganRect.Bottom + Scale(18, scale),
            infoPanel.Width,
            infoPanel.Height - sloganRect.Height - Scale(18, scale));
        drawTextureBox(b, sloganRect.X, sloganRect.Y, sloganRect.Width, sloganRect.Height, Color.White);
        drawTextureBox(b, detailRect.X, detailRect.Y, detailRect.Width, detailRect.Height, Color.White);

        int x = detailRect.X + Scale(28, scale);
        int y = detailRect.Y + Scale(26, scale);
        int width = detailRect.Width - Scale(56, scale);
        // Tracks the layout scale so the slogan shrinks together with the boxes.
        float titleScale = 0.72f * scale;

        DrawCenteredText(
            b,
            Game1.dialogueFont,
            I18n.Get(poster.SloganKey),
            sloganRect,
            titleScale,
            PosterService.GetRarityColor(poster.Rarity));

        var mechanicIds = services.Effects.GetPosterMechanicIds(poster);
        // An empty mechanic list shows the "none" text. Otherwise names are joined with " / ", and
        // any id missing from the data shows the unknown label (see GetMechanicName).
        string mechanicText = mechanicIds.Count == 0
            ? I18n.Get("poster.mechanic.none")
            : string.Join(" / ", mechanicIds.Select(GetMechanicName));
        string rarityText = I18n.Get(services.Posters.GetRarityKey(poster.Rarity));
        // Infinite-duration posters use a text key without a days value.
        string infoText = poster.InfiniteDuration
            ? I18n.Get("poster.info.infinite", new { mechanics = mechanicText, rarity = rarityText })
            : I18n.Get("poster.info", new { mechanics = mechanicText, days = poster.DurationDays, rarity = rarityText });
        // Each section adds the height it actually used to y, so the next section starts right
        // below it.
        y += DrawWrappedText(
            b,
            infoText,
            new Rectangle(x, y, width, Scale(54, scale)),
            0.7f * scale,
            Game1.textColor * 0.86f);

        y += Scale(12, scale);
        DrawSectionTitle(b, I18n.Get("poster.section.effect"), new Rectangle(x, y, width, Scale(28, scale)), scale);
        y += Scale(30, scale);
        y += DrawRichWrappedText(
            b,
            I18n.Get(poster.EffectDescriptionKey),
            new Rectangle(x, y, width, Scale(155, scale)),
            0.76f * scale,
            new Color(88, 68, 43));

        var trafficPreviews = services.Effects.GetPosterCustomerTrafficPreviews(poster);
        foreach (var preview in trafficPreviews)
        {
            // Dynamic previews pass the base amount, quantity, per-unit amount and total to the
            // localized text, while fixed previews pass only the total.
            string sourceText = preview.IsDynamic
                ? I18n.Get(
                    "poster.traffic.preview.dynamic",
                    new
                    {
                        baseAmount = preview.BaseAmount,
                        quantity = preview.Quantity,
                        perUnit = preview.AmountPerUnit,
                        total = preview.Amount
                    })
                : I18n.Get("poster.traffic.preview.fixed", new { total = preview.Amount });
            y += DrawWrappedText(
                b,
                sourceText,
                new Rectangle(x, y, width, Scale(38, scale)),
                0.7f * scale,
                new Color(46, 105, 58));
        }

        y += Scale(14, scale);
        DrawSectionTitle(b, I18n.Get("poster.section.conditions"), new Rectangle(x, y, width, Scale(28, scale)), scale);
        y += Scale(30, scale);
        // The flag says whether a rack is present, which is what selects between the two display
        // modes below.
        foreach (var condition in services.Posters.GetTriggerConditionStatuses(poster, rack is not null))
        {
            // With no rack there is no live state to report, so only the condition text is drawn,
            // at full width.
            if (rack is null)
            {
                y += DrawWrappedText(
                    b,
                    I18n.Get(condition.TextKey),
                    new Rectangle(x, y, width, Scale(52, scale)),
                    0.72f * scale,
                    Game1.textColor * 0.9f);
                continue;
            }

            string conditionState = I18n.Get(condition.IsMet ? "poster.condition.met" : "poster.condition.unmet");
            var conditionColor = condition.IsMet ? new Color(42, 130, 62) : new Color(176, 50, 42);
            // The met/unmet badge sits at the line's left edge and is limited to one line. The
            // condition text after it is indented by 34 scaled units.
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                conditionState,
                new Rectangle(x, y, (int)(52f * scale), (int)(28f * scale)),
                conditionColor,
                0.92f * scale,
                grow: 0.5f,
                horizontalAlignment: UiTextAlignment.Center,
                verticalAlignment: UiTextVerticalAlignment.Center,
                maxLines: 1,
                showOverflowTooltip: false);
            y += DrawWrappedText(
                b,
                I18n.Get(condition.TextKey),
                new Rectangle(
                    x + Scale(34, scale),
                    y,
                    width - Scale(34, scale),
                    Scale(52, scale)),
                0.72f * scale,
                Game1.textColor * 0.9f);
        }

        if (rack is not null)
        {
            y += Scale(8, scale);
            string remainingText = poster.InfiniteDuration
                ? I18n.Get("poster.rack.remaining.infinite")
                : I18n.Get("poster.rack.remaining", new { days = Math.Max(0, rack.RemainingDays) });
            y += DrawWrappedText(
                b,
                remainingText,
                new Rectangle(x, y, width, Scale(34, scale)),
                0.7f * scale,
                new Color(46, 105, 58));
        }

        y += Scale(12, scale);
        DrawSectionTitle(b, I18n.Get("poster.section.content"), new Rectangle(x, y, width, Scale(28, scale)), scale);
        y += Scale(28, scale);
        // The content text gets all the space left down to 16 above the close button. Its returned
        // height is unused because nothing follows. If earlier sections have already pushed y past
        // that point, the height is zero or negative and nothing is drawn.
        DrawWrappedText(
            b,
            I18n.Get(poster.ContentKey),
            new Rectangle(x, y, width, closeButton.bounds.Y - y - Scale(16, scale)),
            0.64f * scale,
            Game1.textColor * 0.72f);
    }

    /// <summary>
    /// Used when the poster id did not resolve. The frame and any art are still drawn by
    /// DrawPosterFrame.
    /// </summary>
    private void DrawEmpty(SpriteBatch b)
    {
        float scale = layoutScale;
        drawTextureBox(b, infoPanel.X, infoPanel.Y, infoPanel.Width, infoPanel.Height, Color.White);
        DrawWrappedText(
            b,
            I18n.Get("poster.rack.empty"),
            new Rectangle(infoPanel.X + Scale(32, scale), infoPanel.Y + Scale(48, scale), infoPanel.Width - Scale(64, scale), Scale(110, scale)),
            0.86f * scale,
            Game1.textColor);
    }

    private void DrawSectionTitle(SpriteBatch b, string text, Rectangle rect, float scale)
    {
        DrawCenteredText(b, Game1.smallFont, text, rect, 0.82f * scale, new Color(54, 81, 88));
    }

    private void DrawCenteredText(SpriteBatch b, SpriteFont font, string text, Rectangle rect, float scale, Color color)
    {
        UiText.DrawBounded(
            b,
            font,
            text,
            rect,
            color,
            scale,
            grow: 0.5f,
            horizontalAlignment: UiTextAlignment.Center,
            verticalAlignment: UiTextVerticalAlignment.Center);
    }

    /// <summary>
    /// Shared by the mechanic summary line and the {mechanic:id} tags in rich text, so an unknown
    /// id shows the same fallback label in both places.
    /// </summary>
    private string GetMechanicName(string mechanicId)
    {
        return services.Data.Mechanics.TryGetValue(mechanicId, out var mechanic)
            ? I18n.Get(mechanic.NameKey)
            : I18n.Get("poster.mechanic.unknown");
    }

    /// <summary>
    /// Returns the vertical space used so callers can advance their y cursor. For example, at scale
    /// 1 a 54-tall rect allows 54 / 24 = 2 lines.
    /// </summary>
    private int DrawWrappedText(
        SpriteBatch b,
        string text,
        Rectangle rect,
        float scale,
        Color color)
    {
        if (string.IsNullOrWhiteSpace(text) || rect.Height <= 0)
        {
            return 0;
        }

        int maxLines = Math.Max(1, rect.Height / Math.Max(1, Scale(BaseGap, layoutScale)));
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            rect,
            color,
            scale,
            grow: 0.5f,
            horizontalAlignment: UiTextAlignment.Left,
            verticalAlignment: UiTextVerticalAlignment.Top,
            maxLines: maxLines);
        // parseText wraps at unscaled font width, so the width is divided by the draw scale before
        // wrapping and the result is scaled back up. The 0.1 floor keeps the division finite.
        float drawScale = UiText.GetScaledScale(scale);
        var size = Game1.smallFont.MeasureString(
            Game1.parseText(text, Game1.smallFont, Math.Max(1, (int)(rect.Width / Math.Max(0.1f, drawScale))))) * drawScale;
        // The result is the measured height plus 4, kept between one scaled gap and the rect
        // height. For example, a measured 40 at scale 1 gives 44, which fits under a 54 limit.
        return Math.Min(rect.Height, Math.Max(Scale(BaseGap, layoutScale), (int)MathF.Ceiling(size.Y) + Scale(4, layoutScale)));
    }

    /// <summary>
    /// Lays out text one character at a time so colored segments can change mid-line. Wrapping
    /// therefore happens at any character, not only at spaces.
    /// </summary>
    private int DrawRichWrappedText(
        SpriteBatch b,
        string text,
        Rectangle rect,
        float scale,
        Color defaultColor)
    {
        if (string.IsNullOrWhiteSpace(text) || rect.Height <= 0)
        {
            return 0;
        }

        float drawScale = UiText.GetScaledScale(scale);
        var segments = ParseRichText(text, defaultColor);
        float x = rect.X;
        float y = rect.Y;
        float lineHeight = Game1.smallFont.LineSpacing * drawScale;
        float bottom = rect.Bottom;

        foreach (var segment in segments)
        {
            string segmentText = segment.Text;
            for (int i = 0; i < segmentText.Length; i++)
            {
                char character = segmentText[i];
                if (character == '\r')
                {
                    continue;
                }

                // A newline in the text forces a line break. Carriage returns were skipped above,
                // so CRLF counts as a single break.
                if (character == '\n')
                {
                    x = rect.X;
                    y += lineHeight;
                    continue;
                }

                string symbol = character.ToString();
                var size = Game1.smallFont.MeasureString(symbol) * drawScale;
                // The x > rect.X check means a character wider than the whole rect is still drawn
                // alone on its line instead of wrapping forever.
                if (x > rect.X && x + size.X > rect.Right)
                {
                    x = rect.X;
                    y += lineHeight;
                }

                // Once the next line would cross the bottom, drawing stops and the full rect
                // height is reported as used.
                if (y + lineHeight > bottom)
                {
                    return rect.Height;
                }

                b.DrawString(Game1.smallFont, symbol, new Vector2(x, y), segment.Color, 0f, Vector2.Zero, drawScale, SpriteEffects.None, 1f);
                x += size.X;
            }
        }

        // y - rect.Y + lineHeight is the height of every line started so far, padded by 4 and
        // clamped the same way as in DrawWrappedText.
        return Math.Min(rect.Height, Math.Max(Scale(BaseGap, layoutScale), (int)MathF.Ceiling(y - rect.Y + lineHeight) + Scale(4, layoutScale)));
    }

    private readonly struct RichTextSegment
    {
        public RichTextSegment(string text, Color color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; }

        public Color Color { get; }
    }

    /// <summary>
    /// Recognizes two tags, case-insensitively: {color:RRGGBB|text} and {mechanic:id}. For example,
    /// "Boost {color:#FF8800|sales}!" becomes "Boost " in the default color, "sales" in orange and
    /// "!" in the default color.
    /// </summary>
    private List<RichTextSegment> ParseRichText(string text, Color defaultColor)
    {
        var segments = new List<RichTextSegment>();
        int index = 0;
        while (index < text.Length)
        {
            int tagStart = text.IndexOf('{', index);
            if (tagStart < 0)
            {
                segments.Add(new RichTextSegment(text[index..], defaultColor));
                break;
            }

            if (tagStart > index)
            {
                segments.Add(new RichTextSegment(text[index..tagStart], defaultColor));
            }

            // The 7 below is the length of "{color:". The tag is accepted only when a '|' comes
            // after the brace, a '}' comes after that '|', and the hex parses.
            if (text.IndexOf("{color:", tagStart, StringComparison.OrdinalIgnoreCase) == tagStart)
            {
                int separator = text.IndexOf('|', tagStart);
                int close = text.IndexOf('}', tagStart);
                if (separator > tagStart && close > separator
                    && TryParseHexColor(text[(tagStart + 7)..separator], out var color))
                {
                    segments.Add(new RichTextSegment(text[(separator + 1)..close], color));
                    index = close + 1;
                    continue;
                }
            }
            else if (text.IndexOf("{mechanic:", tagStart, StringComparison.OrdinalIgnoreCase) == tagStart)
            {
                int close = text.IndexOf('}', tagStart);
                if (close > tagStart)
                {
                    string mechanicId = text[(tagStart + 10)..close];
                    segments.Add(new RichTextSegment(GetMechanicName(mechanicId), new Color(42, 112, 170)));
                    index = close + 1;
                    continue;
                }
            }

            // A brace that does not begin a valid tag is kept as a literal "{". Scanning resumes
            // right after it, so the rest of a malformed tag prints as plain text.
            segments.Add(new RichTextSegment("{", defaultColor));
            index = tagStart + 1;
        }

        return segments;
    }

    /// <summary>
    /// Accepts exactly six hex digits, with surrounding whitespace and an optional leading '#'
    /// removed. For example, "#FF8800" gives rgb 0xFF8800, which is (255, 136, 0). On failure the
    /// caller treats the tag as plain text.
    /// </summary>
    private static bool TryParseHexColor(string raw, out Color color)
    {
        color = Color.White;
        string value = raw.Trim().TrimStart('#');
        if (value.Length != 6
            || !int.TryParse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int rgb))
        {
            return false;
        }

        color = new Color((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        return true;
    }

    /// <summary>
    /// Returns null after a failed load, which makes DrawPosterFrame fall back to the texture box.
    /// </summary>
    private Texture2D? GetFrameTexture()
    {
        if (frameTexture is not null || frameLoadFailed)
        {
            return frameTexture;
        }

        try
        {
            frameTexture = services.Helper.ModContent.Load<Texture2D>(PosterFrameAsset);
        }
        catch (Exception)
        {
            frameLoadFailed = true;
        }

        return frameTexture;
    }

    /// <summary>
    /// Checks sources in order: an uploaded photo file, then the poster's detail asset. If a photo
    /// is registered but no path comes back, no art is shown rather than the default asset. A blank
    /// asset name returns null without setting the failure flag, so that check repeats each frame.
    /// Any exception sets the flag.
    /// </summary>
    private Texture2D? GetPosterTexture()
    {
        if (posterTexture is not null || posterLoadFailed || poster is null)
        {
            return posterTexture;
        }

        try
        {
            if (services.Photos.TryGetUploadedPosterPhotoPath(poster.Id, out string photoPath))
            {
                // The stream is only needed while the texture is decoded, so it is closed when
                // this block ends.
                using var stream = File.OpenRead(photoPath);
                posterTexture = Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
                ownsPosterTexture = true;
                return posterTexture;
            }

            if (services.Photos.HasUploadedPosterPhoto(poster.Id))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(poster.DetailTextureAsset))
            {
                return null;
            }

            posterTexture = services.Helper.ModContent.Load<Texture2D>(poster.DetailTextureAsset);
            ownsPosterTexture = false;
        }
        catch (Exception)
        {
            posterLoadFailed = true;
        }

        return posterTexture;
    }

    /// <summary>
    /// The drawn rectangle comes from UiMotion.AnimateBounds, so it can differ from
    /// closeButton.bounds, which is still what hover and clicks test against. Hovering tints the
    /// box wheat.
    /// </summary>
    private void DrawButton(SpriteBatch b, Rectangle rect, string text, bool hover)
    {
        var drawRect = UiMotion.AnimateBounds(this, rect, hover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        drawTextureBox(b, drawRect.X, drawRect.Y, drawRect.Width, drawRect.Height, hover ? Color.Wheat : Color.White);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            new Rectangle(drawRect.X + 8, drawRect.Y + 5, drawRect.Width - 16, drawRect.Height - 10),
            Game1.textColor,
            layoutScale,
            grow: 0.5f,
            horizontalAlignment: UiTextAlignment.Center,
            verticalAlignment: UiTextVerticalAlignment.Center,
            maxLines: 1);
    }

    /// <summary>
    /// Rounds to the nearest pixel and never returns less than 1, so no size or offset collapses to
    /// zero. For example, Scale(32, 0.45) = 14, while Scale(1, 0.45) rounds to 0 and is raised to
    /// 1.
    /// </summary>
    private static int Scale(int value, float scale)
    {
        return Math.Max(1, (int)MathF.Round(value * scale));
    }
}
