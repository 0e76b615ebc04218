/*
 * Shows a full-screen terminal page that offers up to three supplier shops, each drawn as a card
 * with a name, an optional specialty item icon, an introduction and a positive-review cost. The
 * player can unlock a shop by clicking the confirm area on its card. All layout rectangles are
 * kept in unscaled texture pixels and are turned into screen rectangles by multiplying by the
 * pixel scale and adding the background's position. RefreshCards fills the card list and the close
 * and back bounds, which both draw and receiveLeftClick then read. A confirm click asks the store
 * to unlock that shop, shows a HUD message and rebuilds the cards so the list follows the store's
 * new offers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;
using CosRectangle = Microsoft.Xna.Framework.Rectangle;

namespace CommercializationOfStardewValley.UI;

/// <summary>锚点随屏幕居中。</summary>
public sealed class FindShopsMenu : IClickableMenu
{
    /// <summary>
    /// Each texture pixel covers a 4x4 block of screen pixels, and every texture-space rectangle
    /// below is multiplied by this value.
    /// </summary>
    private const int PixelScale = 4;
    /// <summary>
    /// Caps the number of cards even when the store returns more offers.
    /// </summary>
    private const int CardsPerDay = 3;
    /// <summary>
    /// Card width and height equal FirstCardArea's size and serve as the source space that
    /// ScaleLocal maps the card-local areas from.
    /// </summary>
    private const int CardWidth = 78;
    private const int CardHeight = 118;
    /// <summary>
    /// Cards sit side by side, so slot n starts at background X 12 + n * 85.
    /// </summary>
    private const int CardGap = 7;
    /// <summary>全屏背景在框纹理内的原图偏移。</summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color TerminalTextColor = new(150, 71, 58);
    /// <summary>
    /// The inclusive corners 249..264 and 6..21 give a 16x16 background-pixel box, which is 64x64
    /// on screen.
    /// </summary>
    private static readonly CosRectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly CosRectangle BackArea = FromInclusive(7, 5, 22, 20);
    private static readonly CosRectangle PositiveReviewCountArea = FromInclusive(77, 31, 138, 44);
    /// <summary>
    /// This is given as position and size rather than inclusive corners, and its 78x118 size
    /// matches CardWidth and CardHeight.
    /// </summary>
    private static readonly CosRectangle FirstCardArea = new(12, 49, 78, 118);
    /// <summary>
    /// The offset is relative to a card's top-left in background pixels; OffsetRect adds it to the
    /// card area before scaling.
    /// </summary>
    private static readonly CosRectangle ConfirmLocalArea = FromInclusive(6, 91, 44, 109);
    /// <summary>
    /// These four areas are in card-texture pixels and are placed with ScaleLocal against each
    /// card's screen bounds.
    /// </summary>
    private static readonly CosRectangle NameLocalArea = FromInclusive(18, 11, 59, 24);
    private static readonly CosRectangle ItemIconLocalArea = FromInclusive(30, 47, 45, 62);
    private static readonly CosRectangle IntroLocalArea = FromInclusive(7, 68, 70, 89);
    private static readonly CosRectangle CostLocalArea = FromInclusive(64, 96, 73, 105);
    /// <summary>没有可显示的商店时，在此区域居中显示该文本。</summary>
    private static readonly CosRectangle EmptyTextArea = FromInclusive(24, 78, 247, 122);

    private readonly ServiceHub services;
    /// <summary>
    /// Captured once in the constructor and used only for the dimming overlay.
    /// </summary>
    private readonly Rectangle viewport;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backgroundTexture;
    private readonly Texture2D cardTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    /// <summary>
    /// Rebuilt from scratch by RefreshCards, which runs only in the constructor and after a confirm
    /// click.
    /// </summary>
    private readonly List<CardView> cards = [];
    /// <summary>
    /// These bounds are computed in RefreshCards, so they hold the layout of the last refresh.
    /// </summary>
    private Rectangle closeBounds;
    private Rectangle backBounds;

    /// <summary>
    /// The textures must load before RefreshCards runs, because the frame, background and button
    /// positions come from their sizes.
    /// </summary>
    public FindShopsMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, showUpperRightCloseButton: true)
    {
        this.services = services;
        this.viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        this.frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        this.backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/find_shops_background.png");
        this.cardTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/find_shop_card.png");
        this.closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        this.backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        this.RefreshCards();
    }

    /// <summary>
    /// Hit tests run in a fixed order (close, then back, then each card's confirm area), and the
    /// first match handles the click and returns.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (this.closeBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("bigDeSelect");
            }
            Game1.activeClickableMenu = null;
            return;
        }

        if (this.backBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("shwip");
            }
            // Back swaps the whole active menu for the desktop menu instead of closing this one.
            Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(this.services);
            return;
        }

        foreach (var card in this.cards)
        {
            if (card.ConfirmBounds.Contains(x, y))
            {
                // The store returns a translation key in reason for both success and failure, and
                // the shop's display name fills its ShopName token.
                if (this.services.Store.TryUnlockSupplierShopWithPositiveReviews(card.Shop.Id, out string reason))
                {
                    Game1.playSound("newArtifact");
                    Game1.addHUDMessage(new HUDMessage(I18n.Get(reason, new { ShopName = card.DisplayName }), HUDMessage.newQuest_type));
                }
                else
                {
                    Game1.playSound("cancel");
                    Game1.addHUDMessage(new HUDMessage(I18n.Get(reason, new { ShopName = card.DisplayName }), HUDMessage.error_type));
                }
                // Runs after both outcomes so the cards show whatever offers the store now
                // returns.
                this.RefreshCards();
                return;
            }
        }
    }

    /// <summary>
    /// Draw order sets the layering: the dim overlay first, then the background, then the frame
    /// over it, then the text, cards and buttons, with the cursor last.
    /// </summary>
    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, this.viewport, Color.Black * 0.72f);
        Rectangle frame = this.GetFrameDestination();
        Rectangle background = this.GetBackgroundDestination(frame);
        // The mouse position is read in UI coordinates, the same space as closeBounds, backBounds
        // and the card bounds.
        Point mouse = Game1.getMousePosition(true);
        b.Draw(this.backgroundTexture, background, Color.White);
        b.Draw(this.frameTexture, frame, Color.White);
        this.DrawPositiveReviewCount(b, background);
        this.DrawCards(b, background);
        this.DrawTwoStateTexture(b, this.backButtonTexture, this.backBounds, this.backBounds.Contains(mouse));
        this.DrawTwoStateTexture(b, this.closeButtonTexture, this.closeBounds, this.closeBounds.Contains(mouse));
        // Tooltips are queued every frame for each button and confirm area; the tooltip code
        // decides whether the mouse is over them.
        TerminalTooltip.Queue(this.services, this.backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
        TerminalTooltip.Queue(this.services, this.closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
        foreach (var card in this.cards)
        {
            TerminalTooltip.Queue(this.services, card.ConfirmBounds, "terminal.tooltip.unlock.title", "terminal.tooltip.unlock.description");
        }
        this.drawMouse(b);
    }

    private void RefreshCards()
    {
        this.cards.Clear();
        Rectangle background = this.GetBackgroundDestination(this.GetFrameDestination());
        this.closeBounds = this.ScaleFromBackground(background, CloseArea);
        this.backBounds = this.ScaleFromBackground(background, BackArea);
        IReadOnlyList<SupplierShopDef> offers = this.services.Store.GetFindShopOffers();
        // Both conditions bound the loop, so two offers give two cards and five offers give three.
        for (int slot = 0; slot < offers.Count && slot < CardsPerDay; slot++)
        {
            Rectangle local = this.GetCardArea(slot);
            Rectangle card = this.ScaleFromBackground(background, local);
            Rectangle confirm = this.ScaleFromBackground(background, OffsetRect(local, ConfirmLocalArea));
            SupplierShopDef offer = offers[slot];
            this.cards.Add(new CardView(
                offer,
                card,
                confirm,
                I18n.Get(offer.DisplayNameKey),
                string.IsNullOrWhiteSpace(offer.IntroductionKey) ? "" : I18n.Get(offer.IntroductionKey),
                this.services.Store.GetSupplierShopSpecialtyItem(offer),
                this.services.Store.GetSupplierShopPositiveReviewRequirement(offer)));
        }
    }

    private void DrawPositiveReviewCount(SpriteBatch b, Rectangle background)
    {
        // The count is clamped below at zero before display, so -3 is shown as 0.
        int count = this.services.ProgressScopes.GetForViewer().PositiveReviewCount;
        this.DrawBottomLeftText(
            b,
            Math.Max(0, count).ToString(CultureInfo.InvariantCulture),
            this.ScaleFromBackground(background, PositiveReviewCountArea),
            Game1.smallFont,
            TerminalTextColor,
            1.38f,
            0.84f);
    }

    private void DrawCards(SpriteBatch b, Rectangle background)
    {
        // With no cards, one message is centred in EmptyTextArea and no card art is drawn.
        if (this.cards.Count == 0)
        {
            this.DrawWrappedText(
                b,
                I18n.Get("find_shops.empty"),
                this.ScaleFromBackground(background, EmptyTextArea),
                Game1.smallFont,
                TerminalTextColor,
                1.14f,
                2);
            return;
        }

        foreach (var card in this.cards)
        {
            this.DrawCard(b, card);
        }
    }

    private void DrawCard(SpriteBatch b, CardView card)
    {
        b.Draw(this.cardTexture, card.Bounds, Color.White);
        this.DrawCenteredText(
            b,
            card.DisplayName,
            ScaleLocal(card.Bounds, NameLocalArea, CardWidth, CardHeight),
            Game1.smallFont,
            TerminalTextColor,
            1.11f,
            0.57f);
        // The icon is drawn only when the store returned a specialty item for this shop.
        if (card.SpecialtyItem is { } item)
        {
            Rectangle iconDestination = ScaleLocal(card.Bounds, ItemIconLocalArea, CardWidth, CardHeight);
            VanillaItemIcon.Draw(b, item, new Vector2(iconDestination.X, iconDestination.Y), 1f, true, 0.86f);
        }
        this.DrawWrappedText(
            b,
            card.Introduction,
            ScaleLocal(card.Bounds, IntroLocalArea, CardWidth, CardHeight),
            Game1.smallFont,
            TerminalTextColor,
            0.78f,
            2);
        this.DrawBottomLeftText(
            b,
            card.UnlockCost.ToString(CultureInfo.InvariantCulture),
            ScaleLocal(card.Bounds, CostLocalArea, CardWidth, CardHeight),
            Game1.smallFont,
            TerminalTextColor,
            1.08f,
            0.63f);
    }

    /// <summary>
    /// Centres the frame's scaled size in the UI viewport; for example, a 100-pixel-wide texture
    /// becomes 400 pixels and on a 1280-wide viewport sits at X (1280 - 400) / 2 = 440, with
    /// integer division flooring any odd remainder.
    /// </summary>
    private Rectangle GetFrameDestination()
    {
        int width = this.frameTexture.Width * PixelScale;
        int height = this.frameTexture.Height * PixelScale;
        return new Rectangle(
            (Game1.uiViewport.Width - width) / 2,
            (Game1.uiViewport.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// The background is placed 48*4 = 192 pixels right of and 53*4 = 212 pixels below the frame's
    /// corner, and is drawn at its own scaled size.
    /// </summary>
    private Rectangle GetBackgroundDestination(Rectangle frame)
    {
        return new Rectangle(
            frame.X + BackgroundOffset.X * PixelScale,
            frame.Y + BackgroundOffset.Y * PixelScale,
            this.backgroundTexture.Width * PixelScale,
            this.backgroundTexture.Height * PixelScale);
    }

    /// <summary>
    /// Example: CloseArea (249, 6, 16, 16) maps to background.X + 996, background.Y + 24, at a size
    /// of 64x64.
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
    /// The texture holds two equal states side by side, normal on the left and hovered on the
    /// right; the source rectangle picks one, and UiMotion scales the destination for hover and
    /// press feedback.
    /// </summary>
    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered, SpriteEffects effects = SpriteEffects.None)
    {
        int stateWidth = texture.Width / 2;
        var source = new Rectangle(hovered ? stateWidth : 0, 0, stateWidth, texture.Height);
        Rectangle animated = UiMotion.AnimateBounds(this, destination, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        b.Draw(
            texture,
            animated,
            source,
            Color.White,
            0f,
            Vector2.Zero,
            effects,
            1f);
    }

    /// <summary>
    /// Centres the text in destination, starting at baseScale and going no smaller than minScale.
    /// </summary>
    private void DrawCenteredText(
        SpriteBatch b,
        string text,
        Rectangle destination,
        SpriteFont font,
        Color color,
        float baseScale,
        float minScale)
    {
        UiText.DrawBounded(
            b,
            font,
            text,
            destination,
            color,
            baseScale,
            minScale,
            UiTextAlignment.Center);
    }

    /// <summary>
    /// Anchors the text to the bottom-left of destination, as used for the review count and the
    /// card cost.
    /// </summary>
    private void DrawBottomLeftText(
        SpriteBatch b,
        string text,
        Rectangle destination,
        SpriteFont font,
        Color color,
        float baseScale,
        float minScale)
    {
        UiText.DrawBounded(
            b,
            font,
            text,
            destination,
            color,
            baseScale,
            minScale,
            UiTextAlignment.Left,
            UiTextVerticalAlignment.Bottom);
    }

    /// <summary>
    /// Centres the text both ways, up to maxLines lines, with a fixed lowest scale of 0.51.
    /// </summary>
    private void DrawWrappedText(
        SpriteBatch b,
        string text,
        Rectangle destination,
        SpriteFont font,
        Color color,
        float scale,
        int maxLines)
    {
        UiText.DrawBounded(
            b,
            font,
            text,
            destination,
            color,
            scale,
            0.51f,
            UiTextAlignment.Center,
            UiTextVerticalAlignment.Center,
            maxLines);
    }

    /// <summary>
    /// Works in background pixels; slot 2 starts at X 12 + 2 * 85 = 182 at the same Y and size as
    /// the first card.
    /// </summary>
    private Rectangle GetCardArea(int slot)
    {
        return new Rectangle(
            FirstCardArea.X + slot * (CardWidth + CardGap),
            FirstCardArea.Y,
            FirstCardArea.Width,
            FirstCardArea.Height);
    }

    /// <summary>
    /// Maps a rectangle from a sourceWidth x sourceHeight space into destination. A 312x472 card
    /// gives scale 4, so NameLocalArea (18, 11, 42, 14) becomes an offset of +72, +44 and a size of
    /// 168x56, with width and height rounded and kept at least 1.
    /// </summary>
    private static Rectangle ScaleLocal(Rectangle destination, Rectangle local, int sourceWidth, int sourceHeight)
    {
        float scaleX = destination.Width / (float)sourceWidth;
        float scaleY = destination.Height / (float)sourceHeight;
        return new Rectangle(
            destination.X + (int)MathF.Round(local.X * scaleX),
            destination.Y + (int)MathF.Round(local.Y * scaleY),
            Math.Max(1, (int)MathF.Round(local.Width * scaleX)),
            Math.Max(1, (int)MathF.Round(local.Height * scaleY)));
    }

    /// <summary>
    /// Adds origin's position to local and keeps local's size unchanged, with no scaling.
    /// </summary>
    private static Rectangle OffsetRect(Rectangle origin, Rectangle local)
    {
        return new Rectangle(origin.X + local.X, origin.Y + local.Y, local.Width, local.Height);
    }

    /// <summary>
    /// Turns inclusive pixel corners into position and size; for example, (249, 6, 264, 21) gives
    /// width 16 and height 16.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Holds everything draw needs for a card, resolved once at refresh so that drawing makes no
    /// store or translation calls; UnlockCost is the shop's positive-review requirement.
    /// </summary>
    private readonly record struct CardView(
        SupplierShopDef Shop,
        Rectangle Bounds,
        Rectangle ConfirmBounds,
        string DisplayName,
        string Introduction,
        CosItemDef? SpecialtyItem,
        int UnlockCost);
}
