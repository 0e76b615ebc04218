/*
 * Draws a heads-up display of shop-type cards, shop-combination cards and a customer-pool card for
 * indoor store locations, plus a tooltip for the card under the mouse. Draw checks ShouldDraw,
 * loads six textures into static fields if they are not cached, and asks ShopProfiles for the
 * location's daily snapshot. BuildEntries then turns qualifying shop types, visible combinations
 * and a leading customer-pool entry into HudEntry records. Draw lays these out as columns at the
 * left of the safe area and records the hovered card's bounds, which DrawTooltip uses to place its
 * progress bar and nine-slice panel. All art is placed from raw-pixel coordinates multiplied by
 * PixelScale, and InvalidateContentCaches forces the cached textures to reload on the next Draw.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// Draws the team-provided shop-type HUD directly with fixed pixel scales.
/// </summary>
public static class ShopTypeHud
{
    /// <summary>
    /// Asset paths passed to LocalizedUiTexture.Load; each result is cached in the matching static
    /// texture field below.
    /// </summary>
    private const string IconAtlasAsset = "assets/ui/hud/shop_type_icons.png";
    private const string SecondaryIconAtlasAsset = "assets/ui/hud/shop_type_icons_secondary.png";
    private const string LabelAsset = "assets/ui/hud/shop_type_label.png";
    private const string TooltipAsset = "assets/ui/hud/shop_type_tooltip.png";
    private const string ProgressAsset = "assets/ui/hud/shop_type_progress.png";
    private const string CustomerPoolIconAsset = "assets/ui/hud/customer_pool_icon.png";
    /// <summary>
    /// Each raw art pixel becomes 4 screen pixels, so IconSize is 64, LabelWidth 64, LabelHeight 52
    /// and CardWidth 128 screen pixels.
    /// </summary>
    private const int PixelScale = 4;
    private const int IconRawSize = 16;
    private const int IconSize = IconRawSize * PixelScale;
    private const int LabelRawWidth = 16;
    private const int LabelRawHeight = 13;
    private const int LabelWidth = LabelRawWidth * PixelScale;
    private const int LabelHeight = LabelRawHeight * PixelScale;
    private const int CardWidth = IconSize + LabelWidth;
    private const int CardHeight = IconSize;
    /// <summary>
    /// Screen-pixel spacing: 8 between rows, 12 between columns, and a 16-pixel margin kept from
    /// the safe-area edges.
    /// </summary>
    private const int CardGap = PixelScale * 2;
    private const int ColumnGap = PixelScale * 3;
    private const int SafeMargin = PixelScale * 4;
    private const int TooltipGap = PixelScale * 4;
    /// <summary>
    /// The tooltip is 448 pixels wide with 28 of padding; TooltipCorner is 40, which is ten raw
    /// pixels and matches the 10x10 source slices used by DrawNineSlice.
    /// </summary>
    private const int TooltipWidth = PixelScale * 112;
    private const int TooltipPadding = PixelScale * 7;
    private const int TooltipCorner = PixelScale * 10;
    private const int TooltipSectionGap = PixelScale * 3;
    /// <summary>
    /// The progress art is 112x7 raw pixels with 3-pixel caps; at 4x the bar is 448x28, the same
    /// width as the tooltip panel.
    /// </summary>
    private const int ProgressRawWidth = 112;
    private const int ProgressRawHeight = 7;
    private const int ProgressCapRawWidth = 3;
    private const int ProgressWidth = ProgressRawWidth * PixelScale;
    private const int ProgressHeight = ProgressRawHeight * PixelScale;
    private const int ProgressGap = PixelScale;
    /// <summary>
    /// Text scales applied to Game1.smallFont for card labels, tooltip headings, body text and
    /// effect lines.
    /// </summary>
    private const float LabelNameScale = 0.62f;
    private const float LabelLevelScale = 0.58f;
    private const float HeaderScale = 1f;
    private const float SectionScale = 0.86f;
    private const float BodyScale = 0.92f;
    private const float EffectScale = 0.88f;
    /// <summary>
    /// The main fill colour of the progress bar and the darker colour painted on the lowest row of
    /// the fill shape.
    /// </summary>
    private static readonly Color ProgressFillColor = new(255, 190, 63);
    private static readonly Color ProgressFillBottomColor = new(220, 123, 5);

    /// <summary>
    /// Maps a shop type id, case-insensitively, to an atlas and a frame index; frame n is read from
    /// x = n * 16 in that atlas. Ids not listed here, such as mineral_shop, get Secondary frame 4
    /// from the fallback in BuildEntries.
    /// </summary>
    private static readonly Dictionary<string, ShopIconRef> BaseIconFrames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vegetable_shop"] = new(ShopIconAtlas.Primary, 0),
        ["fruit_shop"] = new(ShopIconAtlas.Primary, 1),
        ["forage_shop"] = new(ShopIconAtlas.Primary, 2),
        ["seafood_shop"] = new(ShopIconAtlas.Primary, 3),
        ["antique_shop"] = new(ShopIconAtlas.Primary, 4),
        ["grocery_shop"] = new(ShopIconAtlas.Secondary, 0),
        ["weapon_shop"] = new(ShopIconAtlas.Secondary, 1),
        ["artisan_shop"] = new(ShopIconAtlas.Secondary, 2),
        ["food_shop"] = new(ShopIconAtlas.Secondary, 3),
        ["flower_shop"] = new(ShopIconAtlas.Secondary, 4),
        ["book_shop"] = new(ShopIconAtlas.Secondary, 4),
        ["clothing_shop"] = new(ShopIconAtlas.Secondary, 4)
    };

    /// <summary>
    /// Maps a customer-pool SourceId to a localization key; sources not listed fall back to the
    /// pool entry's own DisplayNameKey in BuildTooltipRows.
    /// </summary>
    private static readonly Dictionary<string, string> CustomerPoolLabelKeys = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ["grocery_shop"] = "customer_pool.label.browser",
        ["vegetable_shop"] = "customer_pool.label.vegetable",
        ["fruit_shop"] = "customer_pool.label.fruit",
        ["forage_shop"] = "customer_pool.label.forage",
        ["seafood_shop"] = "customer_pool.label.seafood",
        ["antique_shop"] = "customer_pool.label.antique",
        ["mineral_shop"] = "customer_pool.label.mineral",
        ["flower_shop"] = "customer_pool.label.flower",
        ["weapon_shop"] = "customer_pool.label.weapon",
        ["artisan_shop"] = "customer_pool.label.artisan",
        ["food_shop"] = "customer_pool.label.food",
        ["book_shop"] = "customer_pool.label.book",
        ["clothing_shop"] = "customer_pool.label.clothing",
        ["produce_shop"] = "customer_pool.label.produce",
        ["selected_produce_shop"] = "customer_pool.label.selected_produce",
        ["curio_shop"] = "customer_pool.label.curio"
    };

    /// <summary>
    /// Text colour for each customer-pool tooltip line, keyed by SourceId; sources not listed are
    /// drawn white.
    /// </summary>
    private static readonly Dictionary<string, Color> CustomerPoolColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["grocery_shop"] = new(213, 181, 85),
        ["vegetable_shop"] = new(102, 171, 76),
        ["fruit_shop"] = new(220, 88, 85),
        ["forage_shop"] = new(221, 169, 66),
        ["seafood_shop"] = new(75, 153, 207),
        ["antique_shop"] = new(166, 111, 73),
        ["mineral_shop"] = new(182, 111, 211),
        ["flower_shop"] = new(223, 125, 175),
        ["weapon_shop"] = new(190, 94, 79),
        ["artisan_shop"] = new(202, 143, 85),
        ["food_shop"] = new(237, 145, 75),
        ["book_shop"] = new(91, 133, 190),
        ["clothing_shop"] = new(188, 112, 187),
        ["produce_shop"] = new(113, 157, 80),
        ["selected_produce_shop"] = new(212, 145, 82),
        ["curio_shop"] = new(176, 116, 155)
    };

    /// <summary>
    /// Cached textures; null means not yet loaded. LoadTextures refills them, and they are cleared
    /// by InvalidateContentCaches or when any one of them is found disposed.
    /// </summary>
    private static Texture2D? iconAtlasTexture;
    private static Texture2D? secondaryIconAtlasTexture;
    private static Texture2D? labelTexture;
    private static Texture2D? tooltipTexture;
    private static Texture2D? progressTexture;
    private static Texture2D? customerPoolIconTexture;

    /// <summary>Draws active shop-type cards in columns along the left edge of the safe area.</summary>
    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        // Nothing is drawn when the HUD should be hidden or there is no current location.
        if (!ShouldDraw(services) || Game1.currentLocation is null)
            return;

        // Textures must be loaded before DrawCard and DrawTooltip run, since those use the cached
        // fields with the null-forgiving operator.
        LoadTextures(services);

        var snapshot = services.ShopProfiles.GetDailySnapshot(Game1.currentLocation.NameOrUniqueName);
        var entries = BuildEntries(services, snapshot, Game1.currentLocation.NameOrUniqueName);
        // BuildEntries adds the customer-pool entry only when another card exists, so an empty
        // list means no shop type or combination qualifies here.
        if (entries.Count == 0)
            return;

        var safeArea = Utility.getSafeArea();
        // Layout example: a safe area 720 tall gives contentHeight 688 and rowStep 72; adding
        // CardGap to the numerator allows for the last row having no trailing gap, so
        // rowsPerColumn is 696 / 72 = 9. With 12 entries, columnCount is (12 + 8) / 9 = 2.
        var contentHeight = safeArea.Height - SafeMargin * 2;
        var rowStep = IconSize + CardGap;
        // Math.Max keeps at least one row per column, so the divisions and modulo by rowsPerColumn
        // never divide by zero on a very short safe area.
        var rowsPerColumn = Math.Max(1, (contentHeight + CardGap) / rowStep);
        var columnCount = (entries.Count + rowsPerColumn - 1) / rowsPerColumn;
        var visibleRows = Math.Min(entries.Count, rowsPerColumn);
        // Height of the tallest column; in the 9-row example this is 9 * 64 + 8 * 8 = 640.
        var contentContainerHeight = visibleRows * IconSize + Math.Max(0, visibleRows - 1) * CardGap;
        var blockWidth = columnCount * CardWidth + Math.Max(0, columnCount - 1) * ColumnGap;
        var blockX = safeArea.X + SafeMargin;
        // The block is centred vertically but never starts closer than SafeMargin to the top; for
        // 720 and 640 the offset is max(16, 40) = 40.
        var blockY = safeArea.Y + Math.Max(SafeMargin, (safeArea.Height - contentContainerHeight) / 2);

        var mouse = Game1.getMousePosition(true);
        // Passed down as the time value for the marquee text in cards and the tooltip header.
        var now = services.WorldSimulationClock.TotalMilliseconds;
        HudEntry? hovered = null;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Cards fill each column top to bottom before moving right; with 9 rows per column,
            // index 10 lands in column 1, row 1.
            var column = index / rowsPerColumn;
            var row = index % rowsPerColumn;
            var iconBounds = new Rectangle(
                blockX + column * (CardWidth + ColumnGap),
                blockY + row * rowStep,
                IconSize,
                IconSize);
            // Every card is drawn before the hover test, so the hovered card is drawn like the
            // others.
            DrawCard(b, entry, iconBounds, now);
            if (!iconBounds.Contains(mouse))
                continue;

            // IconBounds is written only for the hovered entry; DrawTooltip uses its centre to
            // place the panel vertically.
            entry.IconBounds = iconBounds;
            hovered = entry;
        }

        // The tooltip is drawn after every card so it sits on top, and its preferred X starts just
        // right of the whole card block.
        if (hovered is not null)
            DrawTooltip(b, hovered, safeArea, blockX + blockWidth + TooltipGap, services, now);
    }

    /// <summary>Drops cached UI textures after a content pack loads or reloads.</summary>
    public static void InvalidateContentCaches()
    {
        // Clearing every field makes the next LoadTextures call load all six textures again.
        iconAtlasTexture = null;
        secondaryIconAtlasTexture = null;
        labelTexture = null;
        tooltipTexture = null;
        progressTexture = null;
        customerPoolIconTexture = null;
    }

    private static bool ShouldDraw(ServiceHub services)
    {
        // Hidden while the HUD is off, while any menu is open, or with no location.
        if (!Game1.IsHudDrawn || Game1.activeClickableMenu is not null || Game1.currentLocation is null)
            return false;
        // Outdoor locations never show the HUD.
        if (Game1.currentLocation.IsOutdoors)
            return false;
        // Shown in the planned store location, or in any location with at least one saved shelf
        // whose location name matches case-insensitively.
        return services.Store.IsCurrentLocationPlannedStore()
            || services.Save.Current.Shelves.Any(shelf =>
                shelf.LocationName.Equals(
                    Game1.currentLocation.NameOrUniqueName,
                    StringComparison.OrdinalIgnoreCase));
    }

    private static void LoadTextures(ServiceHub services)
    {
        // If any cached texture has been disposed, all six are dropped and reloaded together
        // rather than one at a time.
        if (iconAtlasTexture?.IsDisposed == true
            || secondaryIconAtlasTexture?.IsDisposed == true
            || labelTexture?.IsDisposed == true
            || tooltipTexture?.IsDisposed == true
            || progressTexture?.IsDisposed == true
            || customerPoolIconTexture?.IsDisposed == true)
            InvalidateContentCaches();

        // The ??= operator loads only textures that are still null.
        iconAtlasTexture ??= LocalizedUiTexture.Load(services, IconAtlasAsset);
        secondaryIconAtlasTexture ??= LocalizedUiTexture.Load(services, SecondaryIconAtlasAsset);
        labelTexture ??= LocalizedUiTexture.Load(services, LabelAsset);
        tooltipTexture ??= LocalizedUiTexture.Load(services, TooltipAsset);
        progressTexture ??= LocalizedUiTexture.Load(services, ProgressAsset);
        customerPoolIconTexture ??= LocalizedUiTexture.Load(services, CustomerPoolIconAsset);
    }

    private static List<HudEntry> BuildEntries(
        ServiceHub services,
        ShopProfileSnapshotState snapshot,
        string locationName)
    {
        // Entries are added as shop types in dictionary order, then combinations, and the
        // customer-pool entry is finally inserted at index 0.
        var entries = new List<HudEntry>();
        foreach (var definition in services.Data.ShopTypes.Values)
        {
            // The snapshot state is matched to the definition by id, case-insensitively, taking
            // the first match.
            var state = snapshot.ShopTypes.FirstOrDefault(candidate => candidate.ShopTypeId.Equals(
                definition.Id,
                StringComparison.OrdinalIgnoreCase));
            // Shop types with no snapshot state, a level of zero or below, or not active at this
            // location get no card.
            if (state is null
                || state.Level <= 0
                || !services.ShopProfiles.IsShopTypeActive(locationName, definition.Id))
            {
                continue;
            }

            // Ids missing from BaseIconFrames use Secondary frame 4.
            var iconRef = BaseIconFrames.GetValueOrDefault(
                definition.Id,
                new ShopIconRef(ShopIconAtlas.Secondary, 4));
            entries.Add(new HudEntry
            {
                Id = definition.Id,
                Name = I18n.Get(definition.DisplayNameKey),
                HeaderName = BuildShopTypeHeader(definition, snapshot),
                Description = I18n.Get(definition.DescriptionKey, new { Level = state.Level, MaxLevel = state.Level }),
                Level = state.Level,
                Progress = Math.Clamp(state.ProgressValue, 0, 100),
                IconAtlas = iconRef.Atlas,
                IconFrame = iconRef.Frame,
                ShopType = definition
            });
        }

        // Combinations use Rank as their level and a fixed icon, frame 5 of the primary atlas.
        foreach (var definition in services.Data.ShopCombinations.Values)
        {
            var state = snapshot.Combinations.FirstOrDefault(candidate => candidate.CombinationId.Equals(
                definition.Id,
                StringComparison.OrdinalIgnoreCase));
            if (state is null
                || state.Rank <= 0
                || !services.ShopProfiles.IsCombinationVisible(definition.Id, locationName))
            {
                continue;
            }

            entries.Add(new HudEntry
            {
                Id = definition.Id,
                Name = I18n.Get(definition.DisplayNameKey),
                HeaderName = I18n.Get(definition.DisplayNameKey),
                Description = I18n.Get(definition.DescriptionKey),
                Level = state.Rank,
                Progress = CalculateCombinationProgress(definition, state, snapshot, services.Data.ShopCombinations),
                IconAtlas = ShopIconAtlas.Primary,
                IconFrame = 5,
                Combination = definition,
                ComponentNames = BuildCombinationComponentNames(definition, services)
            });
        }

        // The customer-pool card is added only when at least one other card exists, and index 0
        // puts it at the top of the first column.
        if (entries.Count > 0)
        {
            entries.Insert(0, new HudEntry
            {
                Id = "customer_pool",
                Name = I18n.Get("customer_pool.hud_name"),
                HeaderName = I18n.Get("customer_pool.hud_name"),
                IsCustomerPool = true,
                CustomerPoolEntries = services.ShopProfiles.GetCustomerPool(locationName, "InStore")
            });
        }

        return entries;
    }

    private static int CalculateCombinationProgress(
        ShopCombinationDef definition,
        ShopCombinationLevelState state,
        ShopProfileSnapshotState snapshot,
        IReadOnlyDictionary<string, ShopCombinationDef> combinations)
    {
        // At or beyond MaxRank the bar is full.
        if (state.Rank >= definition.MaxRank)
            return 100;

        var componentShopTypeIds = ShopInformationPropagationAlgorithms.ResolveComponentShopTypeIds(
            definition,
            combinations);
        // The lowest experience among the component shop types drives progress; a component
        // missing from the snapshot counts as 0, and an empty component list yields 0 through
        // DefaultIfEmpty.
        var lowestComponentExperience = componentShopTypeIds
            .Select(componentId => snapshot.ShopTypes.FirstOrDefault(candidate => candidate.ShopTypeId.Equals(
                componentId,
                StringComparison.OrdinalIgnoreCase))?.Experience ?? 0)
            .DefaultIfEmpty()
            .Min();
        // Rank r spans levels r * L to (r + 1) * L, capped at level 10, and level n starts at (n -
        // 1) * 100 experience. Example: L = 3 and Rank 1 give levels 3 to 6 and experience 200 to
        // 500, so a lowest experience of 350 yields 150 / 300 = 0.5, returned as 50.
        var levelsPerRank = Math.Max(1, definition.LevelsPerRank);
        var currentRankStartLevel = state.Rank <= 0 ? 1 : state.Rank * levelsPerRank;
        var nextRankEndLevel = Math.Min(10, (state.Rank + 1) * levelsPerRank);
        var currentStartExperience = state.Rank <= 0
            ? 0
            : Math.Max(0, currentRankStartLevel - 1) * 100;
        // The end is kept at least one above the start so the denominator below stays positive.
        var nextEndExperience = Math.Max(
            currentStartExperience + 1,
            Math.Max(0, nextRankEndLevel - 1) * 100);
        // Clamping covers experience that is below the rank start or past the rank end.
        var fraction = Math.Clamp(
            (lowestComponentExperience - currentStartExperience)
            / (float)Math.Max(1, nextEndExperience - currentStartExperience),
            0f,
            1f);
        return Math.Clamp((int)MathF.Round(fraction * 100f), 0, 100);
    }

    private static void DrawCard(SpriteBatch b, HudEntry entry, Rectangle iconBounds, double now)
    {
        var source = GetIconSource(entry);
        // The customer-pool icon source is 16x15, so it is drawn into a 64x56 box shifted 8 pixels
        // down instead of the full square.
        var iconDestination = entry.IsCustomerPool
            ? new Rectangle(iconBounds.X, iconBounds.Y + PixelScale * 2, iconBounds.Width, iconBounds.Height - PixelScale * 4)
            : iconBounds;
        b.Draw(GetIconTexture(entry), iconDestination, source, Color.White);

        // The label plate sits directly right of the icon, 6 screen pixels (one and a half raw
        // pixels) lower.
        var labelBounds = new Rectangle(
            iconBounds.Right,
            iconBounds.Y + PixelScale + PixelScale / 2,
            LabelWidth,
            LabelHeight);
        b.Draw(labelTexture!, labelBounds, Color.White);

        // Inside the 64x52 label, the name band is 24 tall starting 4 below the top and the level
        // band is 20 tall starting 28 below; both are inset 8 on the left and 52 wide.
        var nameBounds = new Rectangle(
            labelBounds.X + PixelScale * 2,
            labelBounds.Y + PixelScale,
            labelBounds.Width - PixelScale * 3,
            PixelScale * 6);
        var levelBounds = new Rectangle(
            labelBounds.X + PixelScale * 2,
            labelBounds.Y + PixelScale * 7,
            labelBounds.Width - PixelScale * 3,
            PixelScale * 5);

        // Purposeful nested source coordinates: outer 16-pixel icon canvas, inner
        // 13-pixel label canvas rendered at exactly four screen pixels per pixel.
        UiText.DrawMarquee(
            b,
            Game1.smallFont,
            entry.Name,
            nameBounds,
            Color.White,
            "shop-type-card:" + entry.Id,
            now,
            LabelNameScale,
            UiTextVerticalAlignment.Center);
        // The customer-pool card shows only its name, with no level line.
        if (!entry.IsCustomerPool)
        {
            // Level text starts at scale 0.58 and may shrink to 0.38 to fit its band.
            DrawCenteredFittedText(
                b,
                I18n.Get("shop_profile.level_short", new { Level = entry.Level }),
                levelBounds,
                LabelLevelScale,
                0.38f,
                Color.White);
        }
    }

    private static void DrawTooltip(
        SpriteBatch b,
        HudEntry entry,
        Rectangle safe,
        int preferredX,
        ServiceHub services,
        double now)
    {
        var rows = BuildTooltipRows(entry, services);
        var contentWidth = TooltipWidth - TooltipPadding * 2;
        // Row heights come from MeasureWrappedHeight with the same width and scale used when the
        // rows are drawn, so the panel height matches the drawn text.
        var rowsHeight = rows.Sum(row => row.GapBefore + MeasureWrappedHeight(row.Text, contentWidth, row.Scale));
        // Height is top padding, the header band (TooltipCorner tall), a section gap, the rows and
        // bottom padding, with a floor of three paddings.
        var height = Math.Max(TooltipPadding * 3, TooltipPadding * 2 + TooltipCorner + TooltipSectionGap + rowsHeight);
        var showsProgress = !entry.IsCustomerPool;
        // The progress bar sits above the panel with a 4-pixel gap; the customer-pool tooltip has
        // none.
        var progressHeight = showsProgress ? ProgressHeight + ProgressGap : 0;
        var panelHeight = progressHeight + height;
        // The bar and panel together are centred on the hovered icon and clamped inside the safe
        // margins; the inner Math.Max keeps the upper bound at or above the lower one, since
        // Math.Clamp throws when min exceeds max, such as for a panel taller than the safe area.
        var panelY = Math.Clamp(
            entry.IconBounds.Center.Y - panelHeight / 2,
            safe.Y + SafeMargin,
            Math.Max(safe.Y + SafeMargin, safe.Bottom - SafeMargin - panelHeight));
        // The panel prefers the spot right of the card block and is pulled left if it would cross
        // the right margin.
        var x = Math.Clamp(
            preferredX,
            safe.X + SafeMargin,
            Math.Max(safe.X + SafeMargin, safe.Right - SafeMargin - TooltipWidth));
        var bounds = new Rectangle(x, panelY + progressHeight, TooltipWidth, height);
        if (showsProgress)
        {
            // The bar is centred over the panel; with both 448 wide the horizontal offset is zero.
            var progressBounds = new Rectangle(
                bounds.X + (bounds.Width - ProgressWidth) / 2,
                panelY,
                ProgressWidth,
                ProgressHeight);
            DrawProgressBar(b, progressBounds, entry.Progress);
        }

        // The panel background is drawn first so the icon and text land on top of it.
        DrawNineSlice(b, bounds);

        // This 32x32 box in the top-left padding corner holds the icon; the header text fills the
        // rest of that band after an 8-pixel gap.
        var description = new Rectangle(
            bounds.X + TooltipPadding,
            bounds.Y + TooltipPadding,
            PixelScale * 8,
            PixelScale * 8);
        var header = new Rectangle(
            description.Right + PixelScale * 2,
            description.Y,
            bounds.Right - TooltipPadding - description.Right - PixelScale * 2,
            description.Height);
        var iconSource = GetIconSource(entry);
        // The customer-pool icon is drawn 32x24, shifted 4 down, as on its card.
        var iconDestination = entry.IsCustomerPool
            ? new Rectangle(description.X, description.Y + PixelScale, description.Width, description.Height - PixelScale * 2)
            : description;
        b.Draw(
            GetIconTexture(entry),
            iconDestination,
            iconSource,
            Color.White);
        UiText.DrawMarquee(
            b,
            Game1.smallFont,
            entry.HeaderName,
            header,
            Color.White,
            "shop-type-header:" + entry.Id,
            now,
            1f,
            UiTextVerticalAlignment.Center);

        // Rows start below the header band and section gap, the same offsets counted in the height
        // calculation.
        var y = bounds.Y + TooltipPadding + TooltipCorner + TooltipSectionGap;
        foreach (var row in rows)
        {
            y += row.GapBefore;
            var rowHeight = MeasureWrappedHeight(row.Text, contentWidth, row.Scale);
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                row.Text,
                new Rectangle(bounds.X + TooltipPadding, y, contentWidth, rowHeight),
                row.Color,
                row.Scale,
                0.42f,
                verticalAlignment: UiTextVerticalAlignment.Top,
                maximumLines: Math.Max(1, rowHeight / Math.Max(1, (int)(Game1.smallFont.LineSpacing * row.Scale))));
            y += rowHeight;
        }
    }

    private static List<TooltipRow> BuildTooltipRows(HudEntry entry, ServiceHub services)
    {
        // The customer-pool tooltip is a heading followed either by one empty-pool line or one
        // line per pool entry.
        if (entry.IsCustomerPool)
        {
            var poolRows = new List<TooltipRow>(1)
            {
                new(I18n.Get("customer_pool.hud_heading"), SectionScale, Color.White, 0)
            };
            if (entry.CustomerPoolEntries.Count == 0)
            {
                poolRows.Add(new TooltipRow(
                    I18n.Get("customer_pool.hud_empty"),
                    EffectScale,
                    Color.White,
                    PixelScale));
            }
            else
            {
                foreach (var poolEntry in entry.CustomerPoolEntries)
                {
                    var labelKey = CustomerPoolLabelKeys.GetValueOrDefault(
                        poolEntry.SourceId,
                        poolEntry.DisplayNameKey);
                    poolRows.Add(new TooltipRow(
                        I18n.Get("customer_pool.hud_line", new
                        {
                            Label = I18n.Get(labelKey),
                            Probability = (poolEntry.Probability * 100f).ToString("0.0")
                        }),
                        EffectScale,
                        CustomerPoolColors.GetValueOrDefault(poolEntry.SourceId, Color.White),
                        PixelScale));
                }
            }
            return poolRows;
        }

        // Shop-type and combination tooltips share three opening rows: a fixed-effect heading, the
        // description and a current-effect heading.
        var rows = new List<TooltipRow>(3)
        {
            new(I18n.Get("shop_type_hud.fixed_effect"), SectionScale, Color.White, 0),
            new(entry.Description, BodyScale, Color.White, PixelScale),
            new(I18n.Get("shop_type_hud.current_effect"), SectionScale, Color.White, TooltipSectionGap)
        };

        if (entry.ShopType is { } shopType)
        {
            // Level effects are listed in ascending level; effects above the current level are
            // drawn with colour and alpha scaled by 0.42 to dim them.
            foreach (var effect in shopType.LevelEffects.OrderBy(effect => effect.Level))
            {
                rows.Add(new TooltipRow(
                    I18n.Get("shop_type_hud.level_effect", new
                    {
                        Level = effect.Level,
                        Text = I18n.Get(effect.EffectKey)
                    }),
                    EffectScale,
                    effect.Level <= entry.Level ? Color.White : Color.White * 0.42f,
                    PixelScale));
            }

            // Shop-type tooltips end here, so the combination rows are never added to them.
            return rows;
        }

        if (entry.Combination is { } combination)
        {
            rows.Add(new TooltipRow(
                I18n.Get("shop_type_hud.components", new { Names = entry.ComponentNames }),
                EffectScale,
                Color.White,
                PixelScale));
            rows.Add(new TooltipRow(
                I18n.Get("shop_type_hud.combination_rank", new { Rank = entry.Level }),
                EffectScale,
                Color.White,
                PixelScale));

            // A combination with no rank effect keys gets a single generic active line.
            if (combination.RankEffectKeys.Length == 0)
            {
                rows.Add(new TooltipRow(
                    I18n.Get("shop_type_hud.combination_active"),
                    EffectScale,
                    Color.White,
                    PixelScale));
            }
            else
            {
                // The effect key at index i belongs to rank i + 1; ranks above the current one are
                // dimmed as for level effects.
                for (var index = 0; index < combination.RankEffectKeys.Length; index++)
                {
                    var rank = index + 1;
                    rows.Add(new TooltipRow(
                        I18n.Get("shop_type_hud.rank_effect", new
                        {
                            Rank = rank,
                            Text = I18n.Get(combination.RankEffectKeys[index])
                        }),
                        EffectScale,
                        rank <= entry.Level ? Color.White : Color.White * 0.42f,
                        PixelScale));
                }
            }
        }

        return rows;
    }

    private static string BuildCombinationComponentNames(ShopCombinationDef definition, ServiceHub services)
    {
        // Combination component names come first, then shop-type component names; ids not found in
        // the data are skipped, and the names are joined with " + ".
        var names = new List<string>();
        foreach (var componentId in definition.ComponentCombinationIds)
        {
            if (services.Data.ShopCombinations.TryGetValue(componentId, out var component))
                names.Add(I18n.Get(component.DisplayNameKey));
        }
        foreach (var componentId in definition.ComponentShopTypeIds)
        {
            if (services.Data.ShopTypes.TryGetValue(componentId, out var component))
                names.Add(I18n.Get(component.DisplayNameKey));
        }
        return string.Join(" + ", names);
    }

    private static void DrawNineSlice(SpriteBatch b, Rectangle destination)
    {
        // The tooltip texture is a 3x3 grid of 10x10 slices; corners are drawn at 40x40 while
        // edges and centre stretch, so a 448-wide panel has a 368-wide middle.
        var middleWidth = Math.Max(0, destination.Width - TooltipCorner * 2);
        var middleHeight = Math.Max(0, destination.Height - TooltipCorner * 2);
        DrawSlice(b, new(destination.X, destination.Y, TooltipCorner, TooltipCorner), new(0, 0, 10, 10));
        DrawSlice(b, new(destination.X + TooltipCorner, destination.Y, middleWidth, TooltipCorner), new(10, 0, 10, 10));
        DrawSlice(b, new(destination.Right - TooltipCorner, destination.Y, TooltipCorner, TooltipCorner), new(20, 0, 10, 10));
        DrawSlice(b, new(destination.X, destination.Y + TooltipCorner, TooltipCorner, middleHeight), new(0, 10, 10, 10));
        DrawSlice(b, new(destination.X + TooltipCorner, destination.Y + TooltipCorner, middleWidth, middleHeight), new(10, 10, 10, 10));
        DrawSlice(b, new(destination.Right - TooltipCorner, destination.Y + TooltipCorner, TooltipCorner, middleHeight), new(20, 10, 10, 10));
        DrawSlice(b, new(destination.X, destination.Bottom - TooltipCorner, TooltipCorner, TooltipCorner), new(0, 20, 10, 10));
        DrawSlice(b, new(destination.X + TooltipCorner, destination.Bottom - TooltipCorner, middleWidth, TooltipCorner), new(10, 20, 10, 10));
        DrawSlice(b, new(destination.Right - TooltipCorner, destination.Bottom - TooltipCorner, TooltipCorner, TooltipCorner), new(20, 20, 10, 10));
    }

    private static void DrawSlice(SpriteBatch b, Rectangle destination, Rectangle source)
    {
        // Zero-area slices, which arise when the destination is smaller than two corners, are
        // skipped.
        if (destination.Width > 0 && destination.Height > 0)
            b.Draw(tooltipTexture!, destination, source, Color.White);
    }

    private static void DrawProgressBar(SpriteBatch b, Rectangle destination, int progress)
    {
        // Caps are 12 screen pixels wide; the left cap, middle and right cap come from raw columns
        // 0-2, 3-5 and 6-8, and the middle stretches across the remaining 424 pixels.
        var capScreenWidth = ProgressCapRawWidth * PixelScale;
        b.Draw(
            progressTexture!,
            new Rectangle(destination.X, destination.Y, capScreenWidth, destination.Height),
            new Rectangle(0, 0, ProgressCapRawWidth, ProgressRawHeight),
            Color.White);
        b.Draw(
            progressTexture!,
            new Rectangle(destination.X + capScreenWidth, destination.Y, destination.Width - capScreenWidth * 2, destination.Height),
            new Rectangle(ProgressCapRawWidth, 0, ProgressCapRawWidth, ProgressRawHeight),
            Color.White);
        b.Draw(
            progressTexture!,
            new Rectangle(destination.Right - capScreenWidth, destination.Y, capScreenWidth, destination.Height),
            new Rectangle(ProgressCapRawWidth * 2, 0, ProgressCapRawWidth, ProgressRawHeight),
            Color.White);

        const int fillLeft = 1;
        const int fillRightExclusive = 111;
        // The fill covers raw columns 1 to 110; its width is round(110 * progress / 100), so 50
        // gives 55 columns and fillEndExclusive 56.
        var fillWidth = Math.Clamp(
            (int)MathF.Round((fillRightExclusive - fillLeft) * Math.Clamp(progress, 0, 100) / 100f),
            0,
            fillRightExclusive - fillLeft);
        var fillEndExclusive = fillLeft + fillWidth;
        // Draw raw-art columns diagonally.  This cuts the generated frame's
        // right-angled corner without adding a translucent edge around the fill.
        const int diagonalLeft = 3;
        const int diagonalRightExclusive = 109;
        var diagonalWidth = diagonalRightExclusive - diagonalLeft;

        // Fill pieces form rounded ends: columns 1 and 110 cover rows 2-4, columns 2 and 109 cover
        // rows 1-5, and the middle span covers rows 1-5. Each piece is cut at fillEndExclusive.
        DrawProgressFill(b, destination, new Rectangle(1, 2, 1, 3), fillEndExclusive, ProgressFillColor);
        DrawProgressFill(b, destination, new Rectangle(2, 1, 1, 5), fillEndExclusive, ProgressFillColor);
        DrawProgressFill(b, destination, new Rectangle(diagonalLeft, 1, diagonalWidth, 5), fillEndExclusive, ProgressFillColor);
        DrawProgressFill(b, destination, new Rectangle(109, 1, 1, 5), fillEndExclusive, ProgressFillColor);
        DrawProgressFill(b, destination, new Rectangle(110, 2, 1, 3), fillEndExclusive, ProgressFillColor);

        // Drawn after the main fill, these pieces paint the lowest row of each column shape in the
        // darker colour.
        DrawProgressFill(b, destination, new Rectangle(1, 4, 1, 1), fillEndExclusive, ProgressFillBottomColor);
        DrawProgressFill(b, destination, new Rectangle(2, 5, 1, 1), fillEndExclusive, ProgressFillBottomColor);
        DrawProgressFill(b, destination, new Rectangle(diagonalLeft, 5, diagonalWidth, 1), fillEndExclusive, ProgressFillBottomColor);
        DrawProgressFill(b, destination, new Rectangle(109, 5, 1, 1), fillEndExclusive, ProgressFillBottomColor);
        DrawProgressFill(b, destination, new Rectangle(110, 4, 1, 1), fillEndExclusive, ProgressFillBottomColor);
        // The experience text sits over raw columns 8-103 of the bar and shows the clamped
        // progress out of 100, shrinking from 0.58 down to 0.36 to fit.
        DrawCenteredFittedText(
            b,
            I18n.Get("shop_type_hud.experience", new { Current = Math.Clamp(progress, 0, 100), Maximum = 100 }),
            ScaleRaw(destination, new Rectangle(8, 0, 96, 7), ProgressRawWidth, ProgressRawHeight),
            LabelLevelScale,
            0.36f,
            Color.White);
    }

    private static void DrawProgressFill(
        SpriteBatch b,
        Rectangle destination,
        Rectangle localArea,
        int fillEndExclusive,
        Color color)
    {
        // The piece is cut to the filled part: with fillEndExclusive 56, the middle span at x 3
        // keeps 53 columns, while the piece at x 109 comes out negative and is skipped.
        var filledLocalWidth = Math.Clamp(fillEndExclusive - localArea.X, 0, localArea.Width);
        if (filledLocalWidth <= 0)
            return;

        var filledLocalArea = new Rectangle(
            localArea.X,
            localArea.Y,
            filledLocalWidth,
            localArea.Height);
        // Each filled piece is drawn as Game1.staminaRect tinted with the given colour, scaled
        // from raw art coordinates.
        b.Draw(Game1.staminaRect, ScaleRaw(destination, filledLocalArea, ProgressRawWidth, ProgressRawHeight), color);
    }

    private static Rectangle ScaleRaw(Rectangle destination, Rectangle local, int rawWidth, int rawHeight)
    {
        // Maps raw art coordinates into the destination by the width and height ratios, keeping
        // every size at least 1 pixel. For a 448x28 bar the ratio is exactly 4, so (8, 0, 96, 7)
        // becomes (X + 32, Y, 384, 28).
        var xScale = destination.Width / (float)rawWidth;
        var yScale = destination.Height / (float)rawHeight;
        return new Rectangle(
            destination.X + (int)MathF.Round(local.X * xScale),
            destination.Y + (int)MathF.Round(local.Y * yScale),
            Math.Max(1, (int)MathF.Round(local.Width * xScale)),
            Math.Max(1, (int)MathF.Round(local.Height * yScale)));
    }

    private static string WrapText(string text, int width, float scale)
    {
        // Game1.parseText measures at the font's unscaled size, so the width is divided by the
        // scale; a 392-wide row at 0.88 wraps at 445. Scale is floored at 0.1 and width at 1.
        return Game1.parseText(text, Game1.smallFont, Math.Max(1, (int)MathF.Floor(width / Math.Max(0.1f, scale))));
    }

    private static int MeasureWrappedHeight(string text, int width, float scale)
    {
        var wrapped = WrapText(text, width, scale);
        // Line count is the number of newlines plus one, and height is rounded up from lines times
        // scaled line spacing.
        var lineCount = Math.Max(1, wrapped.Count(character => character == '\n') + 1);
        return (int)MathF.Ceiling(lineCount * Game1.smallFont.LineSpacing * scale);
    }

    private static void DrawCenteredFittedText(
        SpriteBatch b,
        string text,
        Rectangle bounds,
        float preferredScale,
        float minimumScale,
        Color color)
    {
        // Hands the preferred and minimum scale to UiText.DrawBounded with centre alignment.
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            bounds,
            color,
            preferredScale,
            minimumScale,
            UiTextAlignment.Center);
    }

    private static void DrawLeftFittedText(
        SpriteBatch b,
        string text,
        Rectangle bounds,
        float preferredScale,
        float minimumScale,
        Color color)
    {
        // The same as DrawCenteredFittedText but left-aligned.
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            bounds,
            color,
            preferredScale,
            minimumScale,
            UiTextAlignment.Left);
    }

    private static Texture2D GetIconTexture(HudEntry entry)
    {
        // The customer-pool entry uses its own texture; other entries pick the atlas named by
        // IconAtlas.
        if (entry.IsCustomerPool)
            return customerPoolIconTexture!;
        return entry.IconAtlas == ShopIconAtlas.Secondary ? secondaryIconAtlasTexture! : iconAtlasTexture!;
    }

    private static Rectangle GetIconSource(HudEntry entry)
    {
        // The customer-pool source is the 16x15 area at the origin; other frames sit side by side
        // on the top row, so frame 3 is (48, 0, 16, 16).
        if (entry.IsCustomerPool)
            return new Rectangle(0, 0, 16, 15);
        return new Rectangle(entry.IconFrame * IconRawSize, 0, IconRawSize, IconRawSize);
    }

    private static string BuildShopTypeHeader(ShopTypeDef definition, ShopProfileSnapshotState snapshot)
    {
        // The level is 0 when the type has no snapshot state; grocery_shop uses its own per-unit
        // sales experience formula.
        var level = snapshot.ShopTypes.FirstOrDefault(state =>
            state.ShopTypeId.Equals(definition.Id, StringComparison.OrdinalIgnoreCase))?.Level ?? 0;
        var experience = definition.Id.Equals("grocery_shop", StringComparison.OrdinalIgnoreCase)
            ? ShopProfileService.CalculateGrocerySalesExperiencePerUnit(level)
            : ShopProfileService.CalculateSalesExperiencePerUnit(level);
        // The suffix key is built from the shop id and is appended to the display name inside
        // full-width parentheses.
        var suffix = I18n.Get("shop_type_hud.sales_experience." + definition.Id, new { Experience = experience });
        return I18n.Get(definition.DisplayNameKey) + "（" + suffix + "）";
    }

    /// <summary>
    /// One HUD card. A shop-type entry sets ShopType, a combination entry sets Combination and
    /// ComponentNames, and the customer-pool entry sets IsCustomerPool and CustomerPoolEntries.
    /// Only IconBounds is settable, written by Draw for the hovered card.
    /// </summary>
    private sealed class HudEntry
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string HeaderName { get; init; } = "";
        public string Description { get; init; } = "";
        public string ComponentNames { get; init; } = "";
        public IReadOnlyList<CustomerPoolEntryState> CustomerPoolEntries { get; init; } = Array.Empty<CustomerPoolEntryState>();
        public int Level { get; init; }
        public int Progress { get; init; }
        public ShopIconAtlas IconAtlas { get; init; }
        public int IconFrame { get; init; }
        public ShopTypeDef? ShopType { get; init; }
        public ShopCombinationDef? Combination { get; init; }
        public bool IsCustomerPool { get; init; }
        public Rectangle IconBounds { get; set; }
    }

    /// <summary>
    /// Selects between the two shop-type icon atlas textures.
    /// </summary>
    private enum ShopIconAtlas
    {
        Primary,
        Secondary
    }

    /// <summary>
    /// Pairs an atlas with a frame index for BaseIconFrames.
    /// </summary>
    private readonly record struct ShopIconRef(ShopIconAtlas Atlas, int Frame);

    /// <summary>
    /// One tooltip line; GapBefore is the pixels added above it, counted the same way when
    /// measuring and when drawing.
    /// </summary>
    private readonly record struct TooltipRow(string Text, float Scale, Color Color, int GapBefore);
}
