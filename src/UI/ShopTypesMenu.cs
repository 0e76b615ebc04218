/*
 * Draws a full-screen overlay for one store location showing its shop-type cards, the progress of
 * each shop combination and the in-store customer probabilities. The constructor resolves the
 * location and computes every layout rectangle once from the UI viewport. Each frame, draw fetches
 * the day's profile snapshot from the services, shares it between the active-types and combination
 * sections, and lets the customer section query its own pool. The close button handles left
 * clicks, and the scroll wheel moves scrollOffset, which only DrawCombinations reads.
 * DrawCombinations ends and restarts the caller's SpriteBatch, so it must run inside an open
 * Begin/End pair, as draw provides.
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

namespace CommercializationOfStardewValley.UI
{
    public sealed class ShopTypesMenu : IClickableMenu
    {
        /// <summary>
        /// Vertical step between combination rows, which are drawn 118 tall, leaving an 8 pixel
        /// gap. The scroll handler also uses it to work out how many rows fit.
        /// </summary>
        private const int CombinationRowHeight = 126;
        /// <summary>
        /// Upper bound for a customer row; rows shrink below it when a column would otherwise
        /// overflow, and each is drawn 6 pixels shorter than its slot.
        /// </summary>
        private const int CustomerProbabilityRowHeight = 46;
        private readonly ServiceHub services;
        /// <summary>
        /// Resolved once in the constructor; every service lookup in this menu is keyed by it.
        /// </summary>
        private readonly string locationName;
        /// <summary>
        /// When true, the top row lists only shop types with a positive level that the service
        /// reports active for this location.
        /// </summary>
        private readonly bool activeOnly;
        private readonly Rectangle panel;
        private readonly Rectangle activeArea;
        private readonly Rectangle combinationArea;
        private readonly Rectangle customerProbabilityArea;
        private readonly ClickableTextureComponent closeButton;
        /// <summary>
        /// Index of the first combination row drawn, kept between 0 and the maximum set by
        /// receiveScrollWheelAction.
        /// </summary>
        private int scrollOffset;

        public ShopTypesMenu(ServiceHub services, string? locationName = null, bool activeOnly = false)
            : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
        {
            this.services = services;
            // A null, empty or whitespace argument falls back to the current location's name, then
            // the first store branch's location, then "Farm"; any other value is trimmed.
            this.locationName = string.IsNullOrWhiteSpace(locationName)
                ? Game1.currentLocation?.NameOrUniqueName ?? services.Save.Current.StoreBranches.FirstOrDefault()?.LocationName ?? "Farm"
                : locationName.Trim();
            this.activeOnly = activeOnly;
            // The panel is capped at 1080x800 and keeps a 32 pixel margin on each side of smaller
            // viewports; e.g. a 1280x720 viewport gives a 1080x656 panel at (100, 32).
            int width = Math.Min(1080, Game1.uiViewport.Width - 64);
            int height = Math.Min(800, Game1.uiViewport.Height - 64);
            this.panel = new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
            // Starts 108 pixels below the panel top so the title (at +18) and subtitle (at +68)
            // fit above it.
            this.activeArea = new Rectangle(this.panel.X + 36, this.panel.Y + 108, this.panel.Width - 72, 116);
            // Active types and combination progress answer different questions. Keep
            // the wide "currently in effect" row at the top, a 3:2 layout below it.
            int contentWidth = this.panel.Width - 72;
            // Space below the active row, minus 48 for the section headings and 28 for the bottom
            // margin; for an 800 tall panel, activeArea.Bottom is panel.Y + 224, so lowerHeight =
            // 800 - 224 - 76 = 500.
            int lowerHeight = this.panel.Bottom - this.activeArea.Bottom - 76;
            const int columnGap = 24;
            // For a 1080 wide panel, contentWidth is 1008, so combinations get (1008 - 24) * 3 / 5
            // = 590 and customers get the remaining 1008 - 24 - 590 = 394.
            int combinationWidth = (contentWidth - columnGap) * 3 / 5;
            this.combinationArea = new Rectangle(
                this.panel.X + 36,
                this.activeArea.Bottom + 48,
                combinationWidth,
                lowerHeight);
            this.customerProbabilityArea = new Rectangle(
                this.combinationArea.Right + columnGap,
                this.combinationArea.Y,
                contentWidth - columnGap - combinationWidth,
                lowerHeight);
            // The 12x12 cursor-sheet sprite at scale 4 matches the 48x48 bounds.
            this.closeButton = new ClickableTextureComponent(
                new Rectangle(this.panel.Right - 56, this.panel.Y + 16, 48, 48),
                Game1.mouseCursors,
                new Rectangle(337, 494, 12, 12),
                4f);
        }

        /// <summary>
        /// Only the close button reacts; clicks anywhere else are ignored.
        /// </summary>
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (!this.closeButton.containsPoint(x, y))
                return;
            if (playSound)
                Game1.playSound("bigDeSelect");
            Game1.exitActiveMenu();
        }

        public override void receiveScrollWheelAction(int direction)
        {
            // visibleRows rounds down, e.g. 500 / 126 = 3, so ten combinations give a maxOffset of
            // 7. A negative direction scrolls down the list, and the sound plays even when
            // clamping leaves the offset unchanged.
            int visibleRows = Math.Max(1, this.combinationArea.Height / CombinationRowHeight);
            int maxOffset = Math.Max(0, this.services.Data.ShopCombinations.Count - visibleRows);
            this.scrollOffset = Math.Clamp(this.scrollOffset + (direction < 0 ? 1 : -1), 0, maxOffset);
            Game1.playSound("shiny4");
        }

        /// <summary>
        /// Draw order sets layering: background, panel box, texts and sections, close button, and
        /// the mouse last so the cursor stays on top. The snapshot is fetched every frame.
        /// </summary>
        public override void draw(SpriteBatch b)
        {
            this.drawBackground(b);
            drawTextureBox(b, this.panel.X, this.panel.Y, this.panel.Width, this.panel.Height, Color.White);
            ShopProfileSnapshotState snapshot = this.services.ShopProfiles.GetDailySnapshot(this.locationName);
            UiText.DrawBounded(b, Game1.dialogueFont, I18n.Get("shop_profile.title", new { shop = this.services.Store.GetBranchDisplayName(this.locationName) }),
                new Rectangle(this.panel.X + 40, this.panel.Y + 18, this.panel.Width - 116, 48), Game1.textColor, minScale: 0.62f);
            // The customer count shown here comes from the same "InStore" pool that
            // DrawCustomerProbabilities lists.
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shop_profile.subtitle", new
            {
                day = snapshot.Day,
                customers = this.services.ShopProfiles.GetCustomerPool(this.locationName, "InStore").Count
            }), new Rectangle(this.panel.X + 42, this.panel.Y + 68, this.panel.Width - 84, 30), Game1.textColor * 0.72f, minScale: 0.62f);
            this.DrawActiveTypes(b, snapshot);
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shop_profile.combinations"),
                new Rectangle(this.combinationArea.X, this.combinationArea.Y - 38, this.combinationArea.Width, 30),
                new Color(101, 70, 42), minScale: 0.62f);
            this.DrawCombinations(b, snapshot);
            this.DrawCustomerProbabilities(b);
            this.DrawAnimatedCloseButton(b);
            this.drawMouse(b);
        }

        private void DrawAnimatedCloseButton(SpriteBatch b)
        {
            // The animated bounds are swapped in only for drawing and then restored, so
            // receiveLeftClick still tests the unscaled rectangle. Hover is also judged against
            // the base bounds.
            Rectangle baseBounds = this.closeButton.bounds;
            Point mouse = Game1.getMousePosition(true);
            this.closeButton.bounds = UiMotion.AnimateBounds(this, baseBounds, baseBounds.Contains(mouse), UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
            this.closeButton.draw(b);
            this.closeButton.bounds = baseBounds;
        }

        private void DrawCustomerProbabilities(SpriteBatch b)
        {
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shop_profile.customer_probabilities"),
                new Rectangle(this.customerProbabilityArea.X, this.customerProbabilityArea.Y - 38, this.customerProbabilityArea.Width, 30),
                new Color(101, 70, 42), minScale: 0.62f);
            IReadOnlyList<CustomerPoolEntryState> customers = this.services.ShopProfiles.GetCustomerPool(this.locationName, "InStore");
            if (customers.Count == 0)
            {
                this.DrawFittedText(b, I18n.Get("customer_pool.empty"), new Vector2(this.customerProbabilityArea.X + 8, this.customerProbabilityArea.Y + 18),
                    this.customerProbabilityArea.Width - 16, 0.8f, 0.58f, Game1.textColor * 0.62f);
                return;
            }

            // Customers fill at most two columns, and rows shrink to fit. With a 500 tall area,
            // rowsPerColumn is 10: 14 customers give 2 columns of 7 rows at min(46, 71) = 46,
            // while 30 customers give 2 columns of 15 rows at 500 / 15 = 33.
            int rowsPerColumn = Math.Max(1, this.customerProbabilityArea.Height / CustomerProbabilityRowHeight);
            int columns = customers.Count > rowsPerColumn ? 2 : 1;
            int rowsPerDisplayColumn = (customers.Count + columns - 1) / columns;
            int rowHeight = Math.Min(CustomerProbabilityRowHeight, Math.Max(1, this.customerProbabilityArea.Height / rowsPerDisplayColumn));
            // The 8 pixel gap sits only between columns; for a 394 wide area with two columns,
            // each is (394 - 8) / 2 = 193.
            int columnWidth = (this.customerProbabilityArea.Width - 8 * (columns - 1)) / columns;
            for (int index = 0; index < customers.Count; index++)
            {
                // Column-major fill: the first rowsPerDisplayColumn entries go down the left
                // column before the right one starts.
                int column = index / rowsPerDisplayColumn;
                int row = index % rowsPerDisplayColumn;
                Rectangle rect = new(
                    this.customerProbabilityArea.X + column * (columnWidth + 8),
                    this.customerProbabilityArea.Y + row * rowHeight,
                    columnWidth,
                    Math.Max(1, rowHeight - 6));
                this.DrawCustomerProbability(b, rect, customers[index]);
            }
        }

        private void DrawCustomerProbability(SpriteBatch b, Rectangle rect, CustomerPoolEntryState entry)
        {
            b.Draw(Game1.staminaRect, rect, new Color(228, 242, 222));
            DrawBorder(b, rect, new Color(72, 124, 74), 2);
            // Probability is treated as a fraction, so 0.125 is formatted as "12.5".
            string percent = I18n.Get("customer_pool.probability", new { value = (entry.Probability * 100f).ToString("0.0") });
            // The percentage is measured at its 0.7 draw scale and right-aligned in a slot of
            // exactly that width; the name gets the rest of the row minus padding.
            Vector2 percentSize = Game1.smallFont.MeasureString(percent) * 0.7f;
            UiText.DrawBounded(b, Game1.smallFont, percent,
                new Rectangle(rect.Right - 8 - (int)MathF.Ceiling(percentSize.X), rect.Y + 4, (int)MathF.Ceiling(percentSize.X), rect.Height - 8),
                new Color(35, 105, 82), 0.7f, 0.5f, UiTextAlignment.Right);
            this.DrawFittedText(b, I18n.Get(entry.DisplayNameKey), new Vector2(rect.X + 8, rect.Y + 8),
                Math.Max(1, rect.Width - 24 - (int)MathF.Ceiling(percentSize.X)), 0.74f, 0.52f, Game1.textColor);
        }

        private void DrawActiveTypes(SpriteBatch b, ShopProfileSnapshotState snapshot)
        {
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shop_profile.active_types"),
                new Rectangle(this.activeArea.X, this.activeArea.Y - 34, this.activeArea.Width, 28),
                new Color(101, 70, 42), minScale: 0.62f);
            // Pairs every defined shop type with its snapshot state by case-insensitive id, using
            // a fresh state for that id when the snapshot has none. Because && binds tighter than
            // ||, the filter reads !activeOnly || (Level > 0 && active).
            List<(ShopTypeDef Definition, ShopTypeLevelState State)> types = this.services.Data.ShopTypes.Values
                .Select(def => (def, state: snapshot.ShopTypes.FirstOrDefault(state => state.ShopTypeId.Equals(def.Id, StringComparison.OrdinalIgnoreCase)) ?? new ShopTypeLevelState { ShopTypeId = def.Id }))
                .Where(entry => !this.activeOnly || entry.state.Level > 0 && this.services.ShopProfiles.IsShopTypeActive(this.locationName, entry.def.Id))
                .ToList();
            if (types.Count == 0)
            {
                UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shop_profile.active.empty"),
                    new Rectangle(this.activeArea.X + 8, this.activeArea.Y + 12, this.activeArea.Width - 16, 48),
                    Game1.textColor * 0.58f, minScale: 0.58f);
                return;
            }

            // Cards share the width evenly, clamped to 138..210. With a 1008 wide area, 4 types
            // give (1008 - 36) / 4 = 243, capped to 210; 8 types give (1008 - 84) / 8 = 115,
            // raised to 138.
            int cardWidth = Math.Min(210, Math.Max(138, (this.activeArea.Width - 12 * Math.Max(0, types.Count - 1)) / Math.Max(1, types.Count)));
            int x = this.activeArea.X;
            int y = this.activeArea.Y;
            foreach ((ShopTypeDef def, ShopTypeLevelState state) in types)
            {
                Rectangle rect = new(x, y, cardWidth, 76);
                // Same test as the activeOnly filter; in unfiltered mode, cards failing it are
                // drawn greyed with the inactive label.
                bool active = state.Level > 0 && this.services.ShopProfiles.IsShopTypeActive(this.locationName, def.Id);
                b.Draw(Game1.staminaRect, rect, active ? new Color(228, 242, 222) : new Color(205, 199, 190) * 0.6f);
                DrawBorder(b, rect, active ? new Color(72, 124, 74) : new Color(130, 118, 104), 2);
                this.DrawFittedText(b, I18n.Get(def.DisplayNameKey), new Vector2(rect.X + 12, rect.Y + 10), rect.Width - 24, 0.82f, 0.58f,
                    active ? Game1.textColor : Game1.textColor * 0.55f);
                string stateText = active ? I18n.Get("shop_profile.level_short", new { level = state.Level }) : I18n.Get("shop_profile.inactive");
                this.DrawFittedText(b, stateText, new Vector2(rect.X + 12, rect.Y + 42), rect.Width - 24, 0.7f, 0.55f,
                    active ? new Color(38, 112, 66) : Color.DarkRed * 0.7f);
                x += cardWidth + 12;
                // Wraps when the next card would cross the right edge; the next row is 84 lower,
                // which is the 76 card height plus 8.
                if (x + cardWidth > this.activeArea.Right)
                {
                    x = this.activeArea.X;
                    y += 84;
                }
            }
        }

        private void DrawCombinations(SpriteBatch b, ShopProfileSnapshotState snapshot)
        {
            // Restart the batch with scissor clipping for the rows, then restore the
            // previous draw state so later menu components are unaffected.
            Rectangle previousScissor = b.GraphicsDevice.ScissorRectangle;
            RasterizerState previousRasterizer = b.GraphicsDevice.RasterizerState;
            RasterizerState rowClip = new() { ScissorTestEnable = true };
            b.End();
            // The scissor rectangle is only honoured while the rasterizer state has
            // ScissorTestEnable, which is why the batch must be restarted rather than just setting
            // the rectangle.
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, rowClip);
            b.GraphicsDevice.ScissorRectangle = this.combinationArea;
            List<ShopCombinationDef> combinations = this.services.Data.ShopCombinations.Values.ToList();
            int y = this.combinationArea.Y;
            // Stops once a row would start below the area; a row that starts inside but extends
            // past the bottom is cut off by the scissor.
            for (int index = this.scrollOffset; index < combinations.Count && y < this.combinationArea.Bottom; index++)
            {
                Rectangle rect = new(this.combinationArea.X, y, this.combinationArea.Width, 118);
                this.DrawCombinationRow(b, rect, combinations[index], snapshot);
                y += CombinationRowHeight;
            }
            b.End();
            // Reopens the batch so the close button and mouse drawn afterwards in draw still have
            // an active batch, with the previous rasterizer and scissor back in place.
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, previousRasterizer);
            b.GraphicsDevice.ScissorRectangle = previousScissor;
        }

        private void DrawCombinationRow(SpriteBatch b, Rectangle rect, ShopCombinationDef combination, ShopProfileSnapshotState snapshot)
        {
            ShopCombinationLevelState state = snapshot.Combinations
                .FirstOrDefault(candidate => candidate.CombinationId.Equals(combination.Id, StringComparison.OrdinalIgnoreCase))
                ?? new ShopCombinationLevelState { CombinationId = combination.Id };
            // A combination counts as active only with a positive rank and when the service
            // reports it visible for this location.
            bool active = state.Rank > 0 && this.services.ShopProfiles.IsCombinationVisible(combination.Id, this.locationName);
            b.Draw(Game1.staminaRect, rect, active ? new Color(236, 247, 235) : new Color(225, 219, 207) * 0.62f);
            DrawBorder(b, rect, active ? new Color(63, 125, 78) : new Color(139, 122, 99), 2);
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get(combination.DisplayNameKey), new Rectangle(rect.X + 16, rect.Y + 6, rect.Width - 150, 34),
                active ? Game1.textColor : Game1.textColor * 0.7f, minScale: 0.58f);
            string rankText = active ? I18n.Get("shop_profile.rank", new { rank = state.Rank }) : I18n.Get("shop_profile.inactive");
            UiText.DrawBounded(b, Game1.smallFont, rankText, new Rectangle(rect.Right - 132, rect.Y + 7, 116, 32),
                active ? new Color(35, 105, 82) : Color.DarkRed * 0.75f, 0.82f, 0.54f, UiTextAlignment.Right);

            // displayedRank is the next rank to reach, capped at MaxRank and at least 1. With
            // MaxRank 3 and LevelsPerRank 2: rank 0 needs level 2 for rank 1, rank 1 needs level 4
            // for rank 2, and rank 3 stays at rank 3, needing 6. LevelsPerRank at or below zero is
            // treated as 1.
            int displayedRank = Math.Min(combination.MaxRank, Math.Max(1, state.Rank + 1));
            int requiredComponentLevel = Math.Max(1, combination.LevelsPerRank) * displayedRank;
            int x = rect.X + 16;
            // Component chips run left to right on one line with no wrapping; both loops share x,
            // so combination components follow the shop-type components.
            foreach (string typeId in combination.ComponentShopTypeIds)
            {
                // Unknown type ids still get a chip, labelled with the raw id.
                this.services.Data.ShopTypes.TryGetValue(typeId, out ShopTypeDef? typeDef);
                int componentLevel = this.services.ShopProfiles.GetShopTypeLevel(this.locationName, typeId);
                string componentText = I18n.Get("shop_profile.component_progress", new
                {
                    name = typeDef is null ? typeId : I18n.Get(typeDef.DisplayNameKey),
                    current = componentLevel,
                    required = requiredComponentLevel
                });
                // Chip width comes from the text at full scale plus 24, clamped to 118..210, while
                // the text itself is drawn at 0.68 and may shrink to 0.5.
                int componentWidth = Math.Min(210, Math.Max(118, (int)Game1.smallFont.MeasureString(componentText).X + 24));
                Rectangle componentRect = new(x, rect.Y + 42, componentWidth, 32);
                bool componentMet = componentLevel >= requiredComponentLevel;
                b.Draw(Game1.staminaRect, componentRect, componentMet ? new Color(176, 220, 168) : new Color(192, 184, 170) * 0.72f);
                UiText.DrawBounded(b, Game1.smallFont, componentText, new Rectangle(componentRect.X + 8, componentRect.Y + 3, componentRect.Width - 16, componentRect.Height - 6),
                    componentMet ? new Color(37, 103, 57) : Game1.textColor * 0.62f, 0.68f, 0.5f);
                x += componentWidth + 8;
            }

            // A nested combination counts as its rank times its own LevelsPerRank, checked against
            // the same required level; e.g. rank 2 with LevelsPerRank 3 counts as level 6.
            // Components that are not visible count as 0.
            foreach (string componentId in combination.ComponentCombinationIds)
            {
                this.services.Data.ShopCombinations.TryGetValue(componentId, out ShopCombinationDef? componentDef);
                bool componentVisible = this.services.ShopProfiles.IsCombinationVisible(componentId, this.locationName);
                int componentCombinationRank = componentVisible
                    ? snapshot.Combinations.FirstOrDefault(candidate => candidate.CombinationId.Equals(componentId, StringComparison.OrdinalIgnoreCase))?.Rank ?? 0
                    : 0;
                int componentEquivalentLevel = componentCombinationRank * Math.Max(1, componentDef?.LevelsPerRank ?? 1);
                string componentText = I18n.Get("shop_profile.component_progress", new
                {
                    name = componentDef is null ? componentId : I18n.Get(componentDef.DisplayNameKey),
                    current = componentEquivalentLevel,
                    required = requiredComponentLevel
                });
                int componentWidth = Math.Min(210, Math.Max(118, (int)Game1.smallFont.MeasureString(componentText).X + 24));
                Rectangle componentRect = new(x, rect.Y + 42, componentWidth, 32);
                bool componentMet = componentEquivalentLevel >= requiredComponentLevel;
                b.Draw(Game1.staminaRect, componentRect, componentMet ? new Color(176, 220, 168) : new Color(192, 184, 170) * 0.72f);
                UiText.DrawBounded(b, Game1.smallFont, componentText, new Rectangle(componentRect.X + 8, componentRect.Y + 3, componentRect.Width - 16, componentRect.Height - 6),
                    componentMet ? new Color(37, 103, 57) : Game1.textColor * 0.62f, 0.68f, 0.5f);
                x += componentWidth + 8;
            }

            string detail;
            // Three cases: no rank effects shows the plain description, a maxed active combination
            // shows its current effect, and anything else shows the next rank's effect.
            if (combination.RankEffectKeys.Length == 0)
            {
                detail = I18n.Get(combination.DescriptionKey);
            }
            else if (active && state.Rank >= combination.MaxRank)
            {
                string currentEffect = combination.RankEffectKeys.Length == 0
                    ? ""
                    : I18n.Get(combination.RankEffectKeys[Math.Min(combination.RankEffectKeys.Length, state.Rank) - 1]);
                detail = I18n.Get("shop_profile.combination.max", new { effect = currentEffect });
            }
            else
            {
                // For an active combination, Rank used as a zero-based index selects the effect of
                // the following rank (rank 1 reads key 1); an inactive one reads key 0. The index
                // is clamped to the last key.
                int effectIndex = Math.Clamp(active ? state.Rank : 0, 0, Math.Max(0, combination.RankEffectKeys.Length - 1));
                string nextEffect = combination.RankEffectKeys.Length == 0
                    ? ""
                    : I18n.Get(combination.RankEffectKeys[effectIndex]);
                detail = I18n.Get("shop_profile.combination.next", new { rank = displayedRank, effect = nextEffect });
            }
            this.DrawFittedText(b, detail, new Vector2(rect.X + 16, rect.Bottom - 30), rect.Width - 32, 0.7f, 0.54f,
                active ? new Color(55, 92, 76) : Game1.textColor * 0.58f);
        }

        /// <summary>
        /// Draws four strips of the given thickness inside rect, so the border does not enlarge the
        /// filled area.
        /// </summary>
        private static void DrawBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
        {
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        /// <summary>
        /// Draws into a fixed 32 pixel tall box, top-left aligned, with the width kept at least 1.
        /// </summary>
        private void DrawFittedText(SpriteBatch b, string text, Vector2 position, int maxWidth, float scale, float minScale, Color color)
        {
            UiText.DrawBounded(b, Game1.smallFont, text,
                new Rectangle((int)position.X, (int)position.Y, Math.Max(1, maxWidth), 32),
                color, scale, minScale, UiTextAlignment.Left, UiTextVerticalAlignment.Top);
        }

    }
}
