/*
 * Shows a full-screen terminal screen that lists business licenses as two-column cards in a
 * scrollable strip, shows the selected license's rewards and conditions, and buys or claims it
 * through services.Store. Every layout rectangle is written in background-texture pixels and
 * turned into screen rectangles by scaling with PixelScale from a frame centred on the UI
 * viewport. RebuildBounds recomputes every hit rectangle and the visible-card list; it runs at the
 * start of each click, wheel and draw call, and again after selection, scrolling or a purchase
 * changes state, so hit tests and drawing agree. The selection is kept as a license id and looked
 * up again whenever it is needed.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.UI
{
    /// <summary>
    /// Business license terminal app.
    /// </summary>
    public sealed class BusinessLicenseMenu : IClickableMenu
    {
        /// <summary>
        /// Each texture pixel is drawn as a 4x4 block of screen pixels; all background-space
        /// rectangles are multiplied by this.
        /// </summary>
        private const int PixelScale = 4;
        private const int LicenseCardWidth = 50;
        private const int LicenseCardHeight = 34;
        private const int LicenseCardGap = 5;
        private const int CardsPerRow = 2;
        /// <summary>
        /// Vertical pitch of one card row (34 + 5 = 39), so the wheel and the scroll buttons always
        /// move by whole rows.
        /// </summary>
        private const int ScrollStep = LicenseCardHeight + LicenseCardGap;
        private const int TypeIconWidth = 34;
        private const int TypeIconHeight = 18;
        /// <summary>
        /// The type-icon sheet is read as a grid 10 frames wide, each frame 34x18 pixels, filled
        /// row by row.
        /// </summary>
        private const int TypeIconColumns = 10;
        /// <summary>
        /// Passed as both the base and the minimum scale, so detail lines are drawn at one fixed
        /// size.
        /// </summary>
        private const float DetailTextScale = 1.008f;
        /// <summary>
        /// Top-left of the background inside the frame, in frame-texture pixels; at scale 4 that is
        /// 192 px right and 212 px down from the frame corner.
        /// </summary>
        private static readonly Point BackgroundOffset = new(48, 53);
        private static readonly Color TerminalTextColor = new(150, 71, 58);
        private static readonly Color ConditionMetColor = new(98, 112, 71);
        private static readonly Color ConditionMissingColor = new(172, 50, 50);

        /// <summary>
        /// These five areas are in background-texture pixels; FromInclusive takes both corners as
        /// inclusive, so CloseArea 249..264 becomes a 16x16 rectangle at (249, 6).
        /// </summary>
        private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
        private static readonly Rectangle BackArea = FromInclusive(7, 5, 22, 20);
        private static readonly Rectangle LicenseScrollArea = new(11, 54, 105, 112);
        private static readonly Rectangle EmptyDetailArea = new(139, 53, 115, 106);
        /// <summary>
        /// Card-local coordinates, measured against a 50x34 card and mapped onto the card's
        /// current, possibly animated, screen rectangle.
        /// </summary>
        private static readonly Rectangle CardNameLocalArea = new(9, 17, 31, 10);
        private static readonly Rectangle CardUnlockedMarkArea = new(34, 18, 16, 16);
        /// <summary>
        /// Detail-panel-local coordinates, measured against the 115x106 size of EmptyDetailArea and
        /// mapped onto the panel's screen rectangle by ScaleLocal.
        /// </summary>
        private static readonly Rectangle RewardOneArea = FromInclusive(5, 2, 74, 13);
        private static readonly Rectangle RewardTwoArea = FromInclusive(5, 15, 74, 26);
        private static readonly Rectangle RewardThreeArea = FromInclusive(5, 28, 108, 39);
        private static readonly Rectangle TypeIconArea = new(76, 10, 34, 18);
        private static readonly Rectangle ConditionOneArea = FromInclusive(3, 61, 70, 72);
        private static readonly Rectangle ConditionTwoArea = FromInclusive(3, 78, 70, 89);
        private static readonly Rectangle PurchaseButtonArea = FromInclusive(73, 67, 111, 90);
        private static readonly Rectangle StatusArea = new(0, 94, 115, 12);

        private readonly ServiceHub services;
        private readonly CinderboxTerminalScrollButtons scrollButtons;
        private readonly Rectangle viewport;
        private readonly Texture2D frameTexture;
        private readonly Texture2D backgroundTexture;
        private readonly Texture2D cardTexture;
        private readonly Texture2D cardHoverTexture;
        private readonly Texture2D emptyDetailTexture;
        private readonly Texture2D detailTexture;
        private readonly Texture2D statusUnlockedTexture;
        private readonly Texture2D statusLockedTexture;
        private readonly Texture2D unlockedMarkTexture;
        private readonly Texture2D typeIconsTexture;
        private readonly Texture2D closeButtonTexture;
        private readonly Texture2D backButtonTexture;
        /// <summary>
        /// Cards whose unscaled rectangle touches the scroll area, paired with their screen
        /// rectangles; filled by RebuildBounds and read by both click handling and drawing.
        /// </summary>
        private readonly List<LicenseCardBounds> visibleCards = new();

        /// <summary>
        /// Scroll offset in unscaled background pixels, kept within 0..GetMaxScroll by SetScroll.
        /// </summary>
        private int scrollPixels;
        private Rectangle closeBounds;
        private Rectangle backBounds;
        private Rectangle scrollBounds;
        private Rectangle purchaseButtonBounds;
        /// <summary>
        /// Empty means nothing is selected; otherwise it is compared with license ids ignoring
        /// case.
        /// </summary>
        private string selectedLicenseId = "";
        /// <summary>
        /// Cleared at the start of each draw, set by DrawFittedText when the mouse is over a drawn
        /// detail line, and shown at the end of draw so the tooltip sits above everything else.
        /// </summary>
        private string detailHoverText = "";

        public BusinessLicenseMenu(ServiceHub services)
            : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
        {
            this.services = services;
            // The dimming overlay uses the viewport size captured here, while frame placement
            // reads Game1.uiViewport afresh on each call.
            viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
            frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
            backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_background.png");
            cardTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_card.png");
            cardHoverTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_card_hover.png");
            emptyDetailTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_detail_empty.png");
            detailTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_detail.png");
            statusUnlockedTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_status_unlocked.png");
            statusLockedTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_status_locked.png");
            unlockedMarkTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_unlocked_mark.png");
            typeIconsTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_type_icons.png");
            closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
            backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
            scrollButtons = new CinderboxTerminalScrollButtons(services);
            // Run last because bounds depend on the loaded textures' sizes and on scrollButtons
            // already existing.
            RebuildBounds();
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            // Bounds are rebuilt before hit testing so they match the current viewport, scroll
            // offset and license list.
            RebuildBounds();
            // Scroll buttons get the click first; when they consume it, nothing else is tested.
            if (scrollButtons.ReceiveLeftClick(x, y, playSound)) return;
            if (closeBounds.Contains(x, y))
            {
                if (playSound) Game1.playSound("bigDeSelect");
                Game1.activeClickableMenu = null;
                return;
            }

            if (backBounds.Contains(x, y))
            {
                if (playSound) Game1.playSound("shwip");
                Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
                return;
            }

            // A click on a card only selects it and returns, so a card click never also triggers a
            // purchase.
            foreach (LicenseCardBounds card in visibleCards)
            {
                if (!card.Bounds.Contains(x, y)) continue;
                selectedLicenseId = card.License.Id;
                if (playSound) Game1.playSound("smallSelect");
                RebuildBounds();
                return;
            }

            // With no selection, a click outside the cards and buttons does nothing.
            BusinessLicenseDef? selected = GetSelectedLicense();
            if (selected is null) return;
            // The purchase button reacts when the license is for sale or when a free license
            // choice is pending, and is ignored once the license is already unlocked.
            if (selected.CanPurchase || services.Store.HasPendingFreeBusinessLicenseChoice())
            {
                if (!purchaseButtonBounds.Contains(x, y) || services.Store.IsBusinessLicenseUnlocked(selected.Id))
                    return;

                // The store returns a localization key for both success and failure; it becomes
                // the HUD message, shown as a quest-style notice on success or an error otherwise.
                bool purchased = services.Store.TryPurchaseBusinessLicense(selected.Id, out string messageKey);
                Game1.playSound(purchased ? "purchase" : "cancel");
                Game1.addHUDMessage(new HUDMessage(I18n.Get(messageKey), purchased ? HUDMessage.newQuest_type : HUDMessage.error_type));
                // Rebuilt because a purchase can change unlock state and the store's license data.
                RebuildBounds();
            }
        }

        public override void receiveScrollWheelAction(int direction)
        {
            RebuildBounds();
            // The wheel only acts while the mouse is over the card strip.
            if (!scrollBounds.Contains(Game1.getMousePosition(true))) return;
            int before = scrollPixels;
            // A positive direction (wheel up) moves one row toward the top; SetScroll clamps, so
            // at either end the value may not change.
            SetScroll(scrollPixels + (direction > 0 ? -ScrollStep : ScrollStep));
            // No sound or rebuild when clamping left the offset where it was.
            if (before == scrollPixels) return;
            Game1.playSound("shwip");
            RebuildBounds();
        }

        public override void draw(SpriteBatch b)
        {
            RebuildBounds();
            // Dims the whole game screen to 72 percent black behind the terminal.
            b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);
            Rectangle frame = GetFrameDestination();
            Rectangle background = GetBackgroundDestination(frame);
            Point mouse = Game1.getMousePosition(true);
            detailHoverText = "";

            b.Draw(backgroundTexture, background, Color.White);
            // The frame is drawn after the background so it lies over the background's edges.
            b.Draw(frameTexture, frame, Color.White);

            DrawLicenseCards(b, background, mouse);
            DrawDetailPanel(b, background);

            DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse), SpriteEffects.None);
            DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse), SpriteEffects.None);
            TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
            TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
            BusinessLicenseDef? selected = GetSelectedLicense();
            if (selected is not null)
            {
                bool unlocked = services.Store.IsBusinessLicenseUnlocked(selected.Id);
                // Same rule as receiveLeftClick: purchasable only when not yet unlocked and either
                // for sale or a free choice is pending.
                bool canPurchase = !unlocked && (selected.CanPurchase || services.Store.HasPendingFreeBusinessLicenseChoice());
                // The last argument picks a status note for the tooltip: already unlocked, not for
                // sale, or none when the button is usable.
                TerminalTooltip.Queue(services, purchaseButtonBounds, "terminal.tooltip.confirm.title", "terminal.tooltip.license.description",
                    null,
                    unlocked ? "license.purchase.already" : canPurchase ? null : "license.purchase.not_for_sale");
            }

            scrollButtons.Draw(b, mouse);
            DrawDetailHoverText(b);
            drawMouse(b);
        }

        private void RebuildBounds()
        {
            visibleCards.Clear();
            Rectangle background = GetBackgroundDestination(GetFrameDestination());
            closeBounds = ScaleFromBackground(background, CloseArea);
            backBounds = ScaleFromBackground(background, BackArea);
            scrollBounds = ScaleFromBackground(background, LicenseScrollArea);
            Rectangle detailDestination = ScaleFromBackground(background, EmptyDetailArea);
            purchaseButtonBounds = ScaleLocal(detailDestination, PurchaseButtonArea, EmptyDetailArea.Width, EmptyDetailArea.Height);
            // The scroll buttons get callbacks into this menu, so their enabled state and
            // scrolling use the same clamped offset as the wheel.
            scrollButtons.Rebuild(GetFrameDestination(), new CinderboxTerminalScrollButtons.Target(scrollBounds, CanScroll, ScrollByButton));

            IReadOnlyList<BusinessLicenseDef> licenses = services.Store.GetBusinessLicenses();
            // Re-clamps the offset in case the number of licenses has changed since the last
            // rebuild.
            SetScroll(scrollPixels);
            for (int i = 0; i < licenses.Count; i++)
            {
                Rectangle rawBounds = GetCardRawRect(i);
                // Culling uses unscaled coordinates; a card that only partly overlaps the strip is
                // still kept with its full rectangle.
                if (!LicenseScrollArea.Intersects(rawBounds))
                    continue;
                visibleCards.Add(new LicenseCardBounds(licenses[i], ScaleFromBackground(background, rawBounds)));
            }
        }

        private void DrawLicenseCards(SpriteBatch b, Rectangle background, Point mouse)
        {
            foreach (LicenseCardBounds card in visibleCards)
            {
                // A card uses the highlighted texture when hovered or selected, but only hovering
                // drives the grow/shrink animation.
                bool selected = card.License.Id.Equals(selectedLicenseId, StringComparison.OrdinalIgnoreCase);
                bool hovered = card.Bounds.Contains(mouse);
                Texture2D texture = hovered || selected ? cardHoverTexture : cardTexture;
                Rectangle animated = UiMotion.AnimateBounds(this, card.Bounds, hovered, 1.018f, 0.985f);
                b.Draw(texture, animated, Color.White);
                // The name area is mapped onto the animated rectangle, so the text follows the
                // card's hover scaling.
                Rectangle cardNameArea = ScaleLocal(animated, CardNameLocalArea, LicenseCardWidth, LicenseCardHeight);
                Color licenseColor = GetLicenseColor(GetLicenseCategory(card.License));
                DrawCenteredText(b, I18n.Get(card.License.DisplayNameKey), cardNameArea, Game1.smallFont, licenseColor, 0.92f, 0.54f);

                if (services.Store.IsBusinessLicenseUnlocked(card.License.Id))
                {
                    b.Draw(unlockedMarkTexture, ScaleLocal(animated, CardUnlockedMarkArea, LicenseCardWidth, LicenseCardHeight), Color.White);
                }
            }
        }

        private void DrawDetailPanel(SpriteBatch b, Rectangle background)
        {
            // With no selection only the empty panel is drawn; otherwise the panel carries text
            // lines, a type icon and a locked or unlocked status strip.
            Rectangle detailDestination = ScaleFromBackground(background, EmptyDetailArea);
            BusinessLicenseDef? license = GetSelectedLicense();
            if (license is null)
            {
                b.Draw(emptyDetailTexture, detailDestination, Color.White);
                return;
            }

            b.Draw(detailTexture, detailDestination, Color.White);
            IReadOnlyList<LicenseDetailTextLine> textLines = BuildDetailTextLines(detailDestination, license);
            foreach (LicenseDetailTextLine line in textLines)
                DrawFittedText(b, line.Text, line.Bounds, Game1.smallFont, line.Color);

            DrawTypeIcon(b, detailDestination, license);

            bool unlocked = services.Store.IsBusinessLicenseUnlocked(license.Id);
            b.Draw(unlocked ? statusUnlockedTexture : statusLockedTexture,
                ScaleLocal(detailDestination, StatusArea, EmptyDetailArea.Width, EmptyDetailArea.Height), Color.White);
        }

        /// <summary>
        /// Rewards 1 and 2 are always added, even when their text is missing; reward 3 is added
        /// only when its key exists and its text isn't blank.
        /// </summary>
        private IReadOnlyList<LicenseDetailTextLine> BuildDetailTextLines(Rectangle detailDestination, BusinessLicenseDef license)
        {
            var textLines = new List<LicenseDetailTextLine>(2)
            {
                new(I18n.Get($"license.{license.Id}.reward.1"), ScaleLocal(detailDestination, RewardOneArea, EmptyDetailArea.Width, EmptyDetailArea.Height), TerminalTextColor),
                new(I18n.Get($"license.{license.Id}.reward.2"), ScaleLocal(detailDestination, RewardTwoArea, EmptyDetailArea.Width, EmptyDetailArea.Height), TerminalTextColor),
            };

            string rewardKey = $"license.{license.Id}.reward.3";
            if (I18n.Has(rewardKey))
            {
                string reward = I18n.Get(rewardKey);
                if (!string.IsNullOrWhiteSpace(reward))
                    textLines.Add(new(reward, ScaleLocal(detailDestination, RewardThreeArea, EmptyDetailArea.Width, EmptyDetailArea.Height), TerminalTextColor));
            }

            bool unlocked = services.Store.IsBusinessLicenseUnlocked(license.Id);
            bool hasFreeBusinessLicense = services.Store.HasPendingFreeBusinessLicenseChoice();
            // The money condition counts as met when a free choice is pending, when the license
            // isn't for sale, or when the player's money reaches the cost, with a negative cost
            // treated as 0.
            bool conditionMet = hasFreeBusinessLicense
                || !license.CanPurchase
                || Game1.player.Money >= Math.Max(0, license.MoneyCost);
            // An unlocked license always shows the condition as met, even if the player could no
            // longer afford it.
            Color conditionColor = unlocked || conditionMet ? ConditionMetColor : ConditionMissingColor;
            // Picks the first line's wording in priority order: free choice, then the money cost,
            // then the special-condition text.
            string moneyLine = hasFreeBusinessLicense
                ? I18n.Get("license.condition.free_choice")
                : license.CanPurchase
                ? I18n.Get("license.condition.money", new { value = license.MoneyCost })
                : I18n.Get("license.condition.special");
            textLines.Add(new LicenseDetailTextLine(moneyLine,
                ScaleLocal(detailDestination, ConditionOneArea, EmptyDetailArea.Width, EmptyDetailArea.Height),
                conditionColor));
            // The second condition is per-license text and is always drawn in the met color.
            textLines.Add(new LicenseDetailTextLine(I18n.Get($"license.{license.Id}.condition.2"),
                ScaleLocal(detailDestination, ConditionTwoArea, EmptyDetailArea.Width, EmptyDetailArea.Height),
                ConditionMetColor));

            return textLines;
        }

        private void DrawTypeIcon(SpriteBatch b, Rectangle detailDestination, BusinessLicenseDef license)
        {
            int frameIndex = GetTypeIconIndex(license);
            // Example: index 13 gives column 3, row 1, so the source rectangle is (102, 18, 34,
            // 18).
            int column = frameIndex % TypeIconColumns;
            int row = frameIndex / TypeIconColumns;
            Rectangle source = new(column * TypeIconWidth, row * TypeIconHeight, TypeIconWidth, TypeIconHeight);
            // An index past the sheet's edge falls back to the first frame instead of sampling
            // outside the texture.
            if (source.Right > typeIconsTexture.Width || source.Bottom > typeIconsTexture.Height)
                source = new Rectangle(0, 0, TypeIconWidth, TypeIconHeight);
            b.Draw(typeIconsTexture, ScaleLocal(detailDestination, TypeIconArea, EmptyDetailArea.Width, EmptyDetailArea.Height), source, Color.White);
        }

        private BusinessLicenseDef? GetSelectedLicense()
        {
            if (string.IsNullOrWhiteSpace(selectedLicenseId))
                return null;
            // Returns null when the stored id no longer matches any license, so callers treat that
            // the same as no selection.
            return services.Store.GetBusinessLicenses().FirstOrDefault(license =>
                license.Id.Equals(selectedLicenseId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cards fill two columns left to right, then rows downward; index 3 gives row 1, column 1,
        /// so the rectangle is at x = 11 + 55 = 66 and y = 54 + 39 - scrollPixels.
        /// </summary>
        private Rectangle GetCardRawRect(int index)
        {
            int row = index / CardsPerRow;
            int column = index % CardsPerRow;
            return new Rectangle(
                LicenseScrollArea.X + column * (LicenseCardWidth + LicenseCardGap),
                LicenseScrollArea.Y + row * ScrollStep - scrollPixels,
                LicenseCardWidth,
                LicenseCardHeight);
        }

        private void SetScroll(int value)
        {
            scrollPixels = Math.Clamp(value, 0, GetMaxScroll());
        }

        /// <summary>
        /// Content height is the rows times 34 plus 5 between rows, minus the 112-pixel strip; for
        /// 7 licenses that is 4 rows, 151 px, and a maximum of 39, while 0 licenses count as one
        /// row and give 0.
        /// </summary>
        private int GetMaxScroll()
        {
            int licenseCount = services.Store.GetBusinessLicenses().Count;
            int rowCount = Math.Max(1, (int)Math.Ceiling(licenseCount / (double)CardsPerRow));
            int contentHeight = rowCount * LicenseCardHeight + Math.Max(0, rowCount - 1) * LicenseCardGap;
            return Math.Max(0, contentHeight - LicenseScrollArea.Height);
        }

        /// <summary>
        /// A negative direction asks about scrolling up, any other value about scrolling down.
        /// </summary>
        private bool CanScroll(int direction)
        {
            return direction < 0 ? scrollPixels > 0 : scrollPixels < GetMaxScroll();
        }

        /// <summary>
        /// Moves by whole rows, rebuilds only when the offset actually changed, and reports whether
        /// it moved.
        /// </summary>
        private bool ScrollByButton(int direction)
        {
            int before = scrollPixels;
            SetScroll(scrollPixels + direction * ScrollStep);
            if (before != scrollPixels) RebuildBounds();
            return before != scrollPixels;
        }

        /// <summary>
        /// The first entry in Categories that parses as a CosItemCategory, ignoring case, wins;
        /// with none parsable the card uses General.
        /// </summary>
        private CosItemCategory GetLicenseCategory(BusinessLicenseDef license)
        {
            foreach (string category in license.Categories)
            {
                if (Enum.TryParse(category, true, out CosItemCategory parsed))
                    return parsed;
            }

            return CosItemCategory.General;
        }

        private int GetTypeIconIndex(BusinessLicenseDef license)
        {
            // Negative frame indexes are clamped to the first icon.
            return Math.Max(0, license.IconFrameIndex);
        }

        private Rectangle GetFrameDestination()
        {
            // The frame is drawn at four times its texture size and centred on the UI viewport; an
            // odd leftover is rounded down by integer division.
            int width = frameTexture.Width * PixelScale;
            int height = frameTexture.Height * PixelScale;
            return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
        }

        private Rectangle GetBackgroundDestination(Rectangle frame)
        {
            return new Rectangle(
                frame.X + BackgroundOffset.X * PixelScale,
                frame.Y + BackgroundOffset.Y * PixelScale,
                backgroundTexture.Width * PixelScale,
                backgroundTexture.Height * PixelScale);
        }

        /// <summary>
        /// Maps a background-pixel rectangle to screen space by scaling position and size by 4 and
        /// offsetting by the background's screen corner.
        /// </summary>
        private Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
        {
            return new Rectangle(
                background.X + source.X * PixelScale,
                background.Y + source.Y * PixelScale,
                source.Width * PixelScale,
                source.Height * PixelScale);
        }

        private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered, SpriteEffects effects)
        {
            // The texture holds two side-by-side states: the left half is normal and the right
            // half is hovered.
            int stateWidth = texture.Width / 2;
            Rectangle source = new(hovered ? stateWidth : 0, 0, stateWidth, texture.Height);
            Rectangle animated = UiMotion.AnimateBounds(this, destination, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
            b.Draw(texture, animated, source, Color.White, 0f, Vector2.Zero, effects, 1f);
        }

        private void DrawCenteredText(SpriteBatch b, string text, Rectangle destination, SpriteFont font, Color color, float baseScale, float minScale)
        {
            UiText.DrawBounded(b, font, text, destination, color, baseScale, minScale,
                UiTextAlignment.Center, UiTextVerticalAlignment.Center);
        }

        private void DrawFittedText(SpriteBatch b, string text, Rectangle destination, SpriteFont font, Color color)
        {
            // The rectangle and mouse test decide whether this line's full text becomes the hover
            // tooltip; the tooltip is set only when DrawBounded reports the text as drawn.
            bool drawn = UiText.DrawBounded(b, font, text, destination, color,
                DetailTextScale, DetailTextScale, UiTextAlignment.Left, UiTextVerticalAlignment.Bottom, maximumLines: 2);

            if (drawn && destination.Contains(Game1.getMousePosition(true)))
                detailHoverText = text;
        }

        private void DrawDetailHoverText(SpriteBatch b)
        {
            if (string.IsNullOrWhiteSpace(detailHoverText)) return;
            drawHoverText(b, detailHoverText, Game1.smallFont);
        }

        /// <summary>
        /// Maps a rectangle from a sourceWidth x sourceHeight local space onto destination
        /// proportionally, rounding each value and keeping sizes at least 1. Example: a 460x424
        /// panel gives scale 4, so RewardOneArea (5, 2, 70, 12) lands at offset (20, 8) with size
        /// 280x48.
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
        /// Colors card names by category; Vegetable and Fruit share one color, Mineral and Artifact
        /// share another, and any other category gets the default green.
        /// </summary>
        private static Color GetLicenseColor(CosItemCategory category)
        {
            return category switch
            {
                CosItemCategory.Vegetable or CosItemCategory.Fruit => new Color(35, 142, 88),
                CosItemCategory.Fish => new Color(42, 117, 184),
                CosItemCategory.Artisan => new Color(153, 99, 42),
                CosItemCategory.Food => new Color(179, 69, 64),
                CosItemCategory.Weapon => new Color(126, 72, 167),
                CosItemCategory.Clothing => new Color(186, 92, 148),
                CosItemCategory.Mineral or CosItemCategory.Artifact => new Color(34, 132, 138),
                CosItemCategory.AnimalProduct => new Color(180, 117, 44),
                _ => new Color(74, 116, 74),
            };
        }

        /// <summary>
        /// Converts inclusive corner coordinates to a Rectangle; (7, 5)..(22, 20) becomes width 16
        /// and height 16.
        /// </summary>
        private static Rectangle FromInclusive(int left, int top, int right, int bottom)
        {
            return new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }

        /// <summary>
        /// Pairs a license with its screen rectangle for one rebuild; the detail line record pairs
        /// text with its target area and color.
        /// </summary>
        private readonly record struct LicenseCardBounds(BusinessLicenseDef License, Rectangle Bounds);
        private readonly record struct LicenseDetailTextLine(string Text, Rectangle Bounds, Color Color);
    }
}
