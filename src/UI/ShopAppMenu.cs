/*
 * Draws a full-screen shop ledger page with two halves. The left half shows the review count,
 * yesterday's revenue and a bar chart of up to seven recent days. The right half shows traffic,
 * market and contribution stats or, once a chart day is clicked, scrollable receipt cards for that
 * day's checkouts. Service data is cached in render snapshots guarded by revision records: update
 * refreshes them every 15 ticks, clicks refresh them before hit testing, and a changed revenue
 * snapshot rebuilds the click bounds. Layout is written in background-texture pixels and mapped to
 * screen space at 4x, and the per-day card textures belong to this menu until the selection
 * changes or the menu exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class ShopAppMenu : IClickableMenu
{
    /// <summary>
    /// Factor from one background-texture pixel to screen pixels; every layout rectangle below and
    /// the detail scroll offset are in the unscaled units.
    /// </summary>
    private const int PixelScale = 4;
    /// <summary>
    /// Background texture's top-left inside the frame, in frame pixels, so it lands 192 and 212
    /// screen pixels in from the frame corner.
    /// </summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color TextColor = new(127, 57, 42);
    /// <summary>
    /// Bar colours picked by GetBarColor from a day's store index: 0 or less, exactly 1, and 2 or
    /// more.
    /// </summary>
    private static readonly Color MainStoreBarColor = new(226, 123, 50);
    private static readonly Color BranchOneBarColor = new(226, 86, 54);
    private static readonly Color LaterBranchBarColor = new(198, 65, 65);
    /// <summary>
    /// Built from inclusive corner coordinates, so 249..264 by 6..21 becomes a 16 by 16 rectangle
    /// at (249, 6).
    /// </summary>
    private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly Rectangle BackArea = FromInclusive(7, 5, 22, 20);
    private static readonly Rectangle TotalLikesArea = FromInclusive(22, 67, 68, 82);
    private static readonly Rectangle YesterdayRevenueArea = FromInclusive(75, 67, 121, 82);
    /// <summary>
    /// Resolves to x 24, y 92, width 97, height 57; the chart fits seven 13-pixel bars on a
    /// 14-pixel pitch, the last ending at pixel 120.
    /// </summary>
    private static readonly Rectangle ChartArea = FromInclusive(24, 92, 120, 148);
    private static readonly Rectangle RightPanelArea = FromInclusive(143, 33, 256, 164);
    private static readonly Rectangle TrafficValueArea = FromInclusive(154, 70, 190, 81);
    /// <summary>
    /// Slot of the first traffic source row, 41 by 10 pixels; later rows step down 11 pixels each.
    /// </summary>
    private static readonly Rectangle FirstTrafficSourceArea = FromInclusive(152, 85, 192, 94);
    /// <summary>
    /// These three icon slots are given as x, y, width and height rather than inclusive corners.
    /// </summary>
    private static readonly Rectangle MarketIncreaseIconArea = new(207, 83, 16, 16);
    private static readonly Rectangle MarketDecreaseIconArea = new(207, 102, 16, 16);
    private static readonly Rectangle HotCustomerIconArea = new(207, 121, 16, 16);
    private static readonly Rectangle PersonalContributionArea = FromInclusive(149, 146, 251, 160);
    /// <summary>
    /// Resolves to a 109 by 108 window that receipt cards are cropped to vertically; its height is
    /// what the content height is compared against to find the maximum scroll.
    /// </summary>
    private static readonly Rectangle DetailClipArea = FromInclusive(146, 36, 254, 143);

    private readonly ServiceHub services;
    private readonly CinderboxTerminalScrollButtons scrollButtons;
    private readonly Rectangle viewport;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backgroundTexture;
    private readonly Texture2D lockedTexture;
    private readonly Texture2D unlockedTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    // Cached render-only snapshots. Persistent state remains the source of truth.
    private RevenueSnapshotRevision? revenueSnapshotRevision;
    private SelectedDaySnapshotRevision? selectedDaySnapshotRevision;
    private TrafficSnapshotRevision? trafficSnapshotRevision;
    private IReadOnlyList<DaySummary> recentDaySummaries = Array.Empty<DaySummary>();
    private IReadOnlyList<CheckoutSnapshotState> selectedDaySnapshots = Array.Empty<CheckoutSnapshotState>();
    private CustomerTrafficUiSnapshot trafficSnapshot = new();
    private DailyMarketPriceHighlights marketHighlights = new();
    private string hotCustomerArchetypeId = "";
    /// <summary>
    /// Day and persistence revision the market highlights were last read for; -1 makes the first
    /// comparison fail.
    /// </summary>
    private int marketSnapshotDay = -1;
    private long marketSnapshotPersistenceRevision = -1L;
    /// <summary>
    /// Game tick at or after which update may refresh the snapshots again.
    /// </summary>
    private int nextSnapshotRefreshTick;
    /// <summary>
    /// Total-day number of the chart bar whose receipts are shown, or -1 when the right page shows
    /// the stats panel.
    /// </summary>
    private int selectedDay = -1;
    private Rectangle closeBounds;
    private Rectangle backBounds;
    /// <summary>
    /// Scroll offset of the receipt cards in background pixels, kept between 0 and
    /// GetMaxDetailScroll; one raw unit moves the cards 4 screen pixels.
    /// </summary>
    private int detailScrollRaw;
    /// <summary>
    /// Click targets rebuilt by RebuildBounds, in hit-test order: close, back, then one per chart
    /// day.
    /// </summary>
    private readonly List<MenuAction> actions = new();
    /// <summary>
    /// Card texture per checkout snapshot id for the selected day; a value can be null when no load
    /// path worked, and entries are disposed by DisposeLedgerCardTextures.
    /// </summary>
    private readonly Dictionary<string, Texture2D> ledgerCardTextures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Item icons created once per cache key and kept for the menu's lifetime, including null
    /// results, so a failed icon is not rebuilt every frame.
    /// </summary>
    private readonly Dictionary<string, Item> marketIconItems = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared at the start of each draw; whichever hovered element writes last in that frame
    /// supplies the tooltip.
    /// </summary>
    private string hoverText = "";

    public ShopAppMenu(ServiceHub services) : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        this.frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        this.backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/shop_ledger_background.png");
        this.lockedTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/shop_ledger_locked.png");
        this.unlockedTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/shop_ledger_unlocked.png");
        this.closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        this.backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        this.scrollButtons = new CinderboxTerminalScrollButtons(services);
        // Snapshots are forced before RebuildBounds because the chart's day click targets are
        // built from recentDaySummaries.
        RefreshUiSnapshots(true);
        RebuildBounds();
    }

    public override void update(GameTime time)
    {
        base.update(time);
        // Throttles snapshot checks to one every 15 ticks; the revision records then decide
        // whether anything is actually rebuilt.
        if (Game1.ticks < nextSnapshotRefreshTick)
            return;

        nextSnapshotRefreshTick = Game1.ticks + 15;
        RefreshUiSnapshots(false);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Refreshing and rebuilding bounds first makes the hit test match the current chart days
        // and the current viewport size.
        RefreshUiSnapshots(false);
        RebuildBounds();
        // The scroll buttons get first claim on the click; a handled click stops here.
        if (scrollButtons.ReceiveLeftClick(x, y, playSound))
        {
            return;
        }

        // Actions are tested in list order and only the first one containing the point is handled.
        foreach (var action in actions)
        {
            if (!action.Bounds.Contains(x, y))
                continue;

            if (playSound)
                Game1.playSound(action.Kind == "close" ? "bigDeSelect" : "shwip");

            switch (action.Kind)
            {
                case "close":
                    Game1.activeClickableMenu = null;
                    break;
                case "back":
                    Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
                    break;
                case "day":
                    if (!int.TryParse(action.Id, out int day))
                        break;

                    // Clicking the selected day again deselects it; for example with selectedDay
                    // 112, a click on day 112 sets it to -1.
                    selectedDay = selectedDay == day ? -1 : day;
                    detailScrollRaw = 0;
                    // Forced so the previous day's card textures are disposed and the new day's
                    // cards load right away, before the next draw.
                    RefreshSelectedDaySnapshot(true);
                    break;
                default:
                    // Unknown kinds are skipped so a later action under the same point can still
                    // match; the break after the switch ends the loop for handled kinds.
                    continue;
            }
            break;
        }
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // Wheel scrolling applies only while receipts are shown and the mouse is over the receipt
        // window.
        if (selectedDay < 0)
            return;

        Rectangle frame = GetFrameDestination();
        Rectangle background = GetBackgroundDestination(frame);
        Rectangle clip = ScaleFromBackground(background, DetailClipArea);
        Point mouse = Game1.getMousePosition(true);
        if (!clip.Contains(mouse))
            return;

        // Same limit as GetMaxDetailScroll; with column heights 104 and 52 the content is 104 raw,
        // under the 108-pixel window, so the maximum is 0.
        int maxScrollRaw = Math.Max(0, GetDetailContentHeightRaw() - DetailClipArea.Height);
        // Only the sign of direction counts: each notch moves 10 raw units, and a positive
        // direction lowers the offset toward the top of the cards.
        detailScrollRaw = Math.Clamp(detailScrollRaw - (Math.Sign(direction) * 10), 0, maxScrollRaw);
    }

    public override void draw(SpriteBatch b)
    {
        hoverText = "";
        // Dims the whole viewport behind the terminal with a 72 percent black overlay.
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);

        Rectangle frame = GetFrameDestination();
        Rectangle background = GetBackgroundDestination(frame);
        Point mouse = Game1.getMousePosition(true);

        // The background is drawn before the frame so the frame art overlaps its edges.
        b.Draw(backgroundTexture, background, Color.White);
        b.Draw(frameTexture, frame, Color.White);

        DrawLeftPage(b, background);
        DrawRightPage(b, background, mouse);

        DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse), SpriteEffects.None);
        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse), SpriteEffects.None);
        TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
        TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
        scrollButtons.Draw(b, mouse);

        // Tooltip text is drawn after every page element so the last hovered element's text sits
        // above the layout.
        if (!string.IsNullOrWhiteSpace(hoverText))
            drawHoverText(b, hoverText, Game1.smallFont);

        drawMouse(b);
    }

    protected override void cleanupBeforeExit()
    {
        // Card textures are GPU resources this menu created, so they are released when it closes.
        DisposeLedgerCardTextures();
        base.cleanupBeforeExit();
    }

    private void RefreshUiSnapshots(bool force)
    {
        bool revenueSnapshotChanged = RefreshRevenueSnapshot(force);
        RefreshSelectedDaySnapshot(force);
        RefreshTrafficSnapshot(force);
        RefreshMarketSnapshot(force);

        // Day click targets depend on the summaries, so they are rebuilt only when the summaries
        // were rebuilt.
        if (revenueSnapshotChanged)
            RebuildBounds();
    }

    private bool RefreshRevenueSnapshot(bool force)
    {
        var save = services.Save.Current;
        var progress = services.ProgressScopes.GetForViewer(null);
        // Record-struct equality compares every field, so a change in any of day, persistence
        // revision, ledger or snapshot counts, review count or previous-day revenue triggers a
        // rebuild.
        var revision = new RevenueSnapshotRevision(
            Game1.Date.TotalDays,
            save.PersistenceRevision,
            progress.Ledger.Count,
            progress.CheckoutSnapshots.Count,
            progress.PositiveReviewCount,
            progress.PreviousDayRevenue);
        // Before the first run the field is null, so the comparison fails and the summaries are
        // built.
        if (!force && revenueSnapshotRevision == revision)
            return false;

        revenueSnapshotRevision = revision;
        recentDaySummaries = BuildRecentDaySummaries();
        return true;
    }

    private void RefreshSelectedDaySnapshot(bool force)
    {
        var save = services.Save.Current;
        var progress = services.ProgressScopes.GetForViewer(null);
        // Keyed on the selected day as well, so a new selection alone is enough to reload the
        // cards.
        var revision = new SelectedDaySnapshotRevision(
            selectedDay,
            save.PersistenceRevision,
            progress.CheckoutSnapshots.Count);
        if (!force && selectedDaySnapshotRevision == revision)
            return;

        selectedDaySnapshotRevision = revision;
        // Old textures are released before the list is replaced, including when the selection is
        // cleared.
        DisposeLedgerCardTextures();
        if (selectedDay < 0)
        {
            selectedDaySnapshots = Array.Empty<CheckoutSnapshotState>();
            return;
        }

        // Sorted by id without case so each card keeps the same column, which alternates by index,
        // across refreshes.
        selectedDaySnapshots = progress.CheckoutSnapshots
            .Where(snapshot => snapshot.Day == selectedDay)
            .OrderBy(snapshot => snapshot.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var snapshot in selectedDaySnapshots)
            PrepareLedgerCardTexture(snapshot);
    }

    private void RefreshTrafficSnapshot(bool force)
    {
        var save = services.Save.Current;
        var traffic = services.ProgressScopes.GetForViewer(null).CustomerTraffic;
        // Includes the in-game clock, so the traffic panel is re-read at least whenever the clock
        // changes, even with every score unchanged.
        var revision = new TrafficSnapshotRevision(
            Game1.Date.TotalDays,
            Game1.timeOfDay,
            save.PersistenceRevision,
            save.Shelves.Count,
            save.PosterRacks.Count,
            traffic.Day,
            traffic.OutdoorScore,
            traffic.ShelfTrafficBonus,
            traffic.PosterTrafficBonus,
            traffic.EffectTrafficBonus,
            traffic.FinalScore);
        if (!force && trafficSnapshotRevision == revision)
            return;

        trafficSnapshotRevision = revision;
        trafficSnapshot = services.Customers.GetCustomerTrafficUiSnapshot();
    }

    private void RefreshMarketSnapshot(bool force)
    {
        int day = Game1.Date.TotalDays;
        long persistenceRevision = services.Save.Current.PersistenceRevision;
        // Market highlights and the hot customer are re-read only on a new day or a new
        // persistence revision.
        if (!force
            && marketSnapshotDay == day
            && marketSnapshotPersistenceRevision == persistenceRevision)
        {
            return;
        }

        marketHighlights = services.Store.GetDailyMarketPriceHighlights();
        hotCustomerArchetypeId = services.ShopProfiles.GetDailyHotCustomerArchetypeId();
        marketSnapshotDay = day;
        marketSnapshotPersistenceRevision = persistenceRevision;
    }

    private void PrepareLedgerCardTexture(CheckoutSnapshotState snapshot)
    {
        // Tries three sources in order: a PNG file in the save folder, the base64 PNG on the
        // snapshot, then a fresh render for store checkouts.
        Texture2D cardTexture = TryLoadLedgerCardFile(snapshot)
            ?? TryLoadLegacyLedgerCard(snapshot)
            ?? TryRebuildStoreLedgerCard(snapshot);
        // A null is stored when every source fails; GetLedgerCardTexture then returns null and the
        // text fallback card is drawn instead.
        ledgerCardTextures[snapshot.Id] = cardTexture!;
    }

    private Texture2D? TryRebuildStoreLedgerCard(CheckoutSnapshotState snapshot)
    {
        // Only store checkouts with at least one item can be re-rendered; other types return null
        // here.
        if (!snapshot.CheckoutType.Equals("store", StringComparison.OrdinalIgnoreCase)
            || snapshot.Items.Count == 0)
        {
            return null;
        }

        // Rebuilds the customer and cart that the checkout HUD renders from, with values clamped:
        // tip at least 0, quantity at least 1, and a base price that falls back to the unit price
        // when not positive, so base 0 and unit 120 gives 120.
        var legacyCustomer = new MirrorCustomerState
        {
            DisplayName = snapshot.CustomerName,
            RealNpcName = snapshot.ReferenceId,
            ReviewVisit = new CustomerReviewVisitState
            {
                TipAmount = Math.Max(0, snapshot.Tip)
            },
            Cart = snapshot.Items.Select(item => new CustomerCartItem
            {
                ItemId = item.ItemId,
                Quantity = Math.Max(1, item.Quantity),
                BaseUnitPrice = Math.Max(0, item.BaseUnitPrice > 0 ? item.BaseUnitPrice : item.UnitPrice),
                UnitPrice = Math.Max(0, item.UnitPrice),
                ValueTagIds = item.ValueTagIds.ToList(),
                ValueTagData = new Dictionary<string, string>(item.ValueTagData, StringComparer.OrdinalIgnoreCase),
                AppliedPosterIds = item.AppliedPosterIds.ToList(),
                AppliedEffectIds = item.AppliedEffectIds.ToList()
            }).ToList()
        };
        if (!CustomerCheckoutHud.TryCreateLedgerCardPng(
            services,
            legacyCustomer,
            legacyCustomer.Cart,
            snapshot.Total,
            snapshot.Tip,
            out var pngBase64,
            out int width,
            out int height))
        {
            return null;
        }

        // Writes the rendered PNG back onto the same snapshot object, so the next load of this
        // snapshot finds it in the base64 step without re-rendering.
        snapshot.LedgerCardPngBase64 = pngBase64;
        snapshot.LedgerCardWidth = width;
        snapshot.LedgerCardHeight = height;
        // The new PNG is decoded through the base64 path rather than from the rendered data
        // directly.
        return TryLoadLegacyLedgerCard(snapshot);
    }

    private Texture2D? TryLoadLedgerCardFile(CheckoutSnapshotState snapshot)
    {
        string? savePath = Constants.CurrentSavePath;
        // GetFileName drops any directory parts of the stored name, leaving only its last segment.
        string safeFileName = Path.GetFileName(snapshot.LedgerCardPngFileName ?? "");
        if (string.IsNullOrWhiteSpace(savePath) || string.IsNullOrWhiteSpace(safeFileName))
            return null;

        try
        {
            string cardDirectory = Path.GetFullPath(Path.Combine(savePath, "COS", "ledger-cards"));
            // The trailing separator keeps the prefix check below from also matching a sibling
            // folder whose name merely starts with the same text.
            string basePath = cardDirectory.EndsWith(Path.DirectorySeparatorChar)
                ? cardDirectory
                : cardDirectory + Path.DirectorySeparatorChar;
            string filePath = Path.GetFullPath(Path.Combine(cardDirectory, safeFileName));
            // The resolved path must lie inside the ledger-cards folder and the file must exist;
            // otherwise no texture is returned.
            if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(filePath))
            {
                return null;
            }

            using var stream = File.OpenRead(filePath);
            return Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
        }
        catch
        {
            return null;
        }
    }

    private Texture2D? TryLoadLegacyLedgerCard(CheckoutSnapshotState snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.LedgerCardPngBase64))
            return null;

        try
        {
            byte[] bytes = Convert.FromBase64String(snapshot.LedgerCardPngBase64);
            using var stream = new MemoryStream(bytes);
            return Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
        }
        catch
        {
            return null;
        }
    }

    private void DisposeLedgerCardTextures()
    {
        foreach (Texture2D texture in ledgerCardTextures.Values)
        {
            try
            {
                // Values may be null because failed loads are stored too; dispose errors are
                // swallowed so the dictionary is still cleared.
                texture?.Dispose();
            }
            catch
            {
            }
        }

        ledgerCardTextures.Clear();
    }

    private void RebuildBounds()
    {
        actions.Clear();
        Rectangle background = GetBackgroundDestination(GetFrameDestination());

        // Bounds are recomputed from the current viewport each time, so the buttons follow a
        // window resize.
        closeBounds = ScaleFromBackground(background, CloseArea);
        backBounds = ScaleFromBackground(background, BackArea);
        actions.Add(new MenuAction("close", "", closeBounds));
        actions.Add(new MenuAction("back", "", backBounds));
        // The scroll buttons receive the receipt window plus callbacks that report and move the
        // same detailScrollRaw the wheel uses.
        scrollButtons.Rebuild(GetFrameDestination(), new CinderboxTerminalScrollButtons.Target(
            ScaleFromBackground(background, DetailClipArea),
            CanScrollDetails,
            ScrollDetailsByButton));

        IReadOnlyList<DaySummary> summaries = recentDaySummaries;
        Rectangle chart = ScaleFromBackground(background, ChartArea);
        for (int index = 0; index < summaries.Count && index < 7; index++)
        {
            // Each slot covers one bar position at 14-pixel pitch and the full chart height; index
            // 2, for example, sits at x 52.
            var barSlot = new Rectangle(ChartArea.X + (index * 14), ChartArea.Y, 13, ChartArea.Height);
            Rectangle bounds = ScaleFromBackground(background, barSlot);
            // The click target spans the whole chart height, so clicking above a short bar still
            // selects its day, and the Id carries the total-day number as text.
            actions.Add(new MenuAction("day", summaries[index].Day.ToString(), new Rectangle(bounds.X, chart.Y, bounds.Width, chart.Height)));
        }
    }

    private void DrawLeftPage(SpriteBatch b, Rectangle background)
    {
        ProgressionState progress = services.ProgressScopes.GetForViewer(null);
        // Negative review counts show as 0; this value and yesterday's revenue are read from
        // services on every draw rather than from the snapshots.
        DrawCenteredText(b, Math.Max(0, progress.PositiveReviewCount).ToString(CultureInfo.InvariantCulture), ScaleFromBackground(background, TotalLikesArea), 1.77f, 0.72f);

        int yesterdayRevenue = services.Economy.GetBusinessRevenueForDay(Game1.Date.TotalDays - 1);
        // Zero and positive values get a plus sign, so 0 shows as "+0" and -50 as "-50".
        DrawCenteredText(b, yesterdayRevenue >= 0 ? $"+{yesterdayRevenue}" : yesterdayRevenue.ToString(), ScaleFromBackground(background, YesterdayRevenueArea), 1.62f, 0.68f);
        DrawRevenueBars(b, background);
    }

    private void DrawRevenueBars(SpriteBatch b, Rectangle background)
    {
        IReadOnlyList<DaySummary> summaries = recentDaySummaries;
        if (summaries.Count == 0)
            return;

        Rectangle chart = ScaleFromBackground(background, ChartArea);
        // Bars scale against the largest absolute total, with a floor of 1 so an all-zero week
        // divides safely.
        int maxAbs = Math.Max(1, summaries.Max(summary => Math.Abs(summary.Total)));
        int floorY = ChartArea.Bottom;
        // With ChartArea's bottom at 149 and top at 92 this gives 57 pixels of bar height.
        int availableHeight = Math.Max(1, floorY - ChartArea.Y);
        Point mouse = Game1.getMousePosition(true);

        for (int index = 0; index < summaries.Count && index < 7; index++)
        {
            DaySummary summary = summaries[index];
            int x = ChartArea.X + (index * 14);
            // For a largest total of 500, a 200 total gives round(57 * 200 / 500) = 23 pixels; a
            // zero day still shows a 2-pixel stub, and a loss is drawn upward by its absolute
            // value.
            int height = Math.Max(2, (int)MathF.Round(availableHeight * Math.Abs(summary.Total) / (float)maxAbs));
            Color barColor = GetBarColor(summary.StoreIndex);
            if (summary.Day == selectedDay)
                barColor = Color.Lerp(barColor, Color.White, 0.25f);

            var barSlot = new Rectangle(x, floorY - height, 13, height);
            Rectangle bounds = ScaleFromBackground(background, barSlot);
            b.Draw(Game1.staminaRect, bounds, barColor);

            // The amount label sits 8 pixels above the bar top but never above the chart top, and
            // is 2 pixels wider on each side than the bar.
            var amountSlot = new Rectangle(x - 2, Math.Max(ChartArea.Y, barSlot.Y - 8), 17, 7);
            DrawCenteredText(b, summary.Total.ToString(), ScaleFromBackground(background, amountSlot), 0.87f, 0.42f);
            var daySlot = new Rectangle(x, floorY + 2, 13, 7);
            DrawCenteredText(b, GetDayOfMonth(summary.Day).ToString(), ScaleFromBackground(background, daySlot), 0.93f, 0.44f);

            // Uses the same full-height slot as the click target, so the tooltip matches where a
            // click would select.
            if (new Rectangle(bounds.X, chart.Y, bounds.Width, chart.Height).Contains(mouse))
                hoverText = I18n.Get("shop_ledger.chart.hover", new { day = GetDayOfMonth(summary.Day), amount = summary.Total });
        }
    }

    private void DrawRightPage(SpriteBatch b, Rectangle background, Point mouse)
    {
        // A selected day replaces the whole stats panel with that day's receipt cards.
        if (selectedDay >= 0)
        {
            DrawCheckoutDetails(b, background);
            return;
        }

        Rectangle panel = ScaleFromBackground(background, RightPanelArea);
        b.Draw(unlockedTexture, panel, Color.White);
        DrawTrafficStats(b, background, mouse);
        DrawMarketHighlights(b, background, mouse);
        DrawPersonalContribution(b, background, mouse);
    }

    private void DrawPersonalContribution(SpriteBatch b, Rectangle background, Point mouse)
    {
        PlayerContributionFacts contribution = services.Contributions.Get(Game1.player);
        // Unlike the yesterday figure, zero here carries no plus sign.
        string netRevenue = FormatSignedMoney(contribution.Net);
        Rectangle bounds = ScaleFromBackground(background, PersonalContributionArea);
        DrawCenteredText(
            b,
            I18n.Get("shop_ledger.personal_contribution", new { amount = netRevenue }),
            bounds,
            0.78f,
            0.42f);
        if (bounds.Contains(mouse))
        {
            hoverText = I18n.Get(
                "shop_ledger.personal_contribution.detail",
                new
                {
                    revenue = contribution.CheckoutRevenue,
                    investment = contribution.Spent,
                    net = netRevenue
                });
        }
    }

    private void DrawTrafficStats(SpriteBatch b, Rectangle background, Point mouse)
    {
        CustomerTrafficUiSnapshot panel = trafficSnapshot;
        CustomerTrafficState traffic = panel.Traffic;
        // The headline number is the final traffic score; the rows below list at most five
        // sources.
        DrawCenteredText(b, traffic.FinalScore.ToString(), ScaleFromBackground(background, TrafficValueArea), 1.38f, 0.58f);

        for (int index = 0; index < panel.Sources.Count && index < 5; index++)
        {
            var sourceSlot = new Rectangle(
                FirstTrafficSourceArea.X,
                FirstTrafficSourceArea.Y + (index * (FirstTrafficSourceArea.Height + 1)),
                FirstTrafficSourceArea.Width,
                FirstTrafficSourceArea.Height);
            Rectangle bounds = ScaleFromBackground(background, sourceSlot);
            CustomerTrafficSourceLineState source = panel.Sources[index];
            // Shows a signed amount, for example "Shelves +3"; when the source has no detail text
            // the tooltip repeats this line.
            string line = $"{source.Name} {FormatBonus(source.Amount)}";
            DrawBottomLeftText(b, line, bounds, 0.78f, 0.42f);
            if (bounds.Contains(mouse))
                hoverText = string.IsNullOrWhiteSpace(source.Detail) ? line : source.Detail;
        }
    }

    private void DrawMarketHighlights(SpriteBatch b, Rectangle background, Point mouse)
    {
        DrawMarketHighlightLine(b, background, mouse, MarketIncreaseIconArea, marketHighlights.BiggestIncrease, "shop_ledger.market.detail.increase");
        DrawMarketHighlightLine(b, background, mouse, MarketDecreaseIconArea, marketHighlights.BiggestDecrease, "shop_ledger.market.detail.decrease");

        Rectangle hotSlot = ScaleFromBackground(background, HotCustomerIconArea);
        // If the id is not among the archetypes, the name becomes the "none" text and hotArchetype
        // stays null.
        string hotCustomerName = services.Data.CustomerArchetypes.TryGetValue(hotCustomerArchetypeId, out CustomerArchetypeDef? hotArchetype)
            ? I18n.Get(hotArchetype.DisplayNameKey)
            : I18n.Get("shop_ledger.market.none");
        // Called even when no archetype was found, in which case the General category's
        // representative item is used.
        CosItemDef? hotIconItem = ResolveHotCustomerIcon(hotArchetype);
        if (hotIconItem is not null)
            DrawMarketIcon(b, hotIconItem, hotSlot);
        else
            DrawMarketEmptyValue(b, background, HotCustomerIconArea);

        // The hot-customer tooltip needs a resolved archetype, so the fallback icon alone shows no
        // tooltip.
        if (hotSlot.Contains(mouse) && hotArchetype is not null)
        {
            hoverText = I18n.Get("shop_ledger.market.detail.hot_customer", new { customer = hotCustomerName });
        }
    }

    private void DrawMarketHighlightLine(
        SpriteBatch b,
        Rectangle background,
        Point mouse,
        Rectangle iconArea,
        MarketFamilyPriceHighlight? highlight,
        string detailKey)
    {
        Rectangle iconSlot = ScaleFromBackground(background, iconArea);
        // A missing highlight shows the "none" text beside the empty slot.
        if (highlight is null)
        {
            DrawMarketEmptyValue(b, background, iconArea);
            return;
        }

        string displayName = I18n.Get(highlight.DisplayNameKey);
        CosItemDef? iconItem = highlight.IconItem;
        if (iconItem is not null)
            DrawMarketIcon(b, iconItem, iconSlot);
        else
            DrawMarketEmptyValue(b, background, iconArea);
        if (iconSlot.Contains(mouse))
            hoverText = I18n.Get(detailKey, new { item = displayName, percent = Math.Abs(highlight.ChangePercent) });
    }

    private CosItemDef? ResolveHotCustomerIcon(CustomerArchetypeDef? archetype)
    {
        if (archetype is not null
            && services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? order))
        {
            // Walks each distinct category across all order lines in first-seen order and returns
            // the first one that has a representative market item.
            foreach (CosItemCategory category in order.Lines.SelectMany(line => line.AcceptedCategories).Distinct())
            {
                CosItemDef? item = services.Store.GetMarketRepresentativeItem(category);
                if (item is not null)
                    return item;
            }
        }

        return services.Store.GetMarketRepresentativeItem(CosItemCategory.General);
    }

    private void DrawMarketIcon(SpriteBatch b, CosItemDef item, Rectangle bounds)
    {
        // Four fields go into the key so definitions sharing an id but differing in the others get
        // separate icons.
        string iconCacheKey = $"{item.Id}|{item.QualifiedItemId}|{item.StardewObjectId}|{item.Category}";
        if (!marketIconItems.TryGetValue(iconCacheKey, out Item? icon))
        {
            icon = VanillaItemIcon.Create(item);
            marketIconItems[iconCacheKey] = icon;
        }
        if (icon is null)
            return;

        // Icons are treated as 64 units square; a 16-pixel slot scales to 64 screen pixels, so
        // scale is 1 and the icon is centred on the slot.
        float scale = Math.Min(bounds.Width, bounds.Height) / 64f;
        Vector2 position = new(
            bounds.Center.X - (32f * scale),
            bounds.Center.Y - (32f * scale));
        VanillaItemIcon.Draw(b, icon, position, scale, false, 0.92f);
    }

    private void DrawMarketEmptyValue(SpriteBatch b, Rectangle background, Rectangle iconArea)
    {
        // Places the text right of the icon up to x 249; for the increase slot this gives x 225, y
        // 86, width 26 and height 13.
        var textSlot = new Rectangle(
            iconArea.Right + 2,
            iconArea.Y + 3,
            249 - iconArea.Right,
            Math.Max(1, iconArea.Height - 3));
        Rectangle bounds = ScaleFromBackground(background, textSlot);
        DrawBottomLeftText(b, I18n.Get("shop_ledger.market.none"), bounds, 0.68f, 0.34f);
    }

    private void DrawCheckoutDetails(SpriteBatch b, Rectangle background)
    {
        IReadOnlyList<CheckoutSnapshotState> snapshots = selectedDaySnapshots;
        // If the selected day has no snapshots left, the selection is dropped and the stats panel
        // returns on the next frame.
        if (snapshots.Count == 0)
        {
            selectedDay = -1;
            return;
        }

        Rectangle clip = ScaleFromBackground(background, DetailClipArea);
        // Each column keeps its own running top in screen pixels, starting at background y 36 and
        // shifted up by the scroll offset times 4.
        int[] columnTopsRaw = new[]
        {
            ScaleFromBackground(background, new Rectangle(146, 36, 1, 1)).Y - (detailScrollRaw * PixelScale),
            ScaleFromBackground(background, new Rectangle(203, 36, 1, 1)).Y - (detailScrollRaw * PixelScale)
        };
        int[] columnLeftsRaw = new[]
        {
            ScaleFromBackground(background, new Rectangle(146, 36, 1, 1)).X,
            ScaleFromBackground(background, new Rectangle(203, 36, 1, 1)).X
        };

        for (int index = 0; index < snapshots.Count; index++)
        {
            CheckoutSnapshotState snapshot = snapshots[index];
            Texture2D? cardTexture = GetLedgerCardTexture(snapshot);
            // Even indices go to the left column at x 146 and odd ones to the right at x 203.
            int column = index % 2;
            int cardHeightRaw = cardTexture is null
                ? GetFallbackCardHeightRaw(snapshot)
                : Math.Max(1, (int)MathF.Ceiling(cardTexture.Height / (float)PixelScale));
            var destination = new Rectangle(columnLeftsRaw[column], columnTopsRaw[column], 54 * PixelScale, cardHeightRaw * PixelScale);
            // Cards wholly outside the window are not drawn but still advance their column, so the
            // cards below keep their positions.
            if (destination.Bottom <= clip.Top || destination.Top >= clip.Bottom)
            {
                columnTopsRaw[column] += (cardHeightRaw + 2) * PixelScale;
                continue;
            }
            if (cardTexture is not null)
                DrawCroppedTexture(b, cardTexture, destination, clip);
            else
                DrawFallbackSnapshotCard(b, snapshot, destination, clip);

            // Each card is followed by a 2-raw-unit gap, matching the +2 in
            // GetDetailContentHeightRaw.
            columnTopsRaw[column] += (cardHeightRaw + 2) * PixelScale;
        }
    }

    private Texture2D? GetLedgerCardTexture(CheckoutSnapshotState snapshot)
    {
        return ledgerCardTextures.TryGetValue(snapshot.Id, out Texture2D? cardTexture)
            ? cardTexture
            : null;
    }

    private void DrawCroppedTexture(SpriteBatch b, Texture2D texture, Rectangle destination, Rectangle clip)
    {
        int intersectionTop = Math.Max(destination.Top, clip.Top);
        int intersectionBottom = Math.Min(destination.Bottom, clip.Bottom);
        if (intersectionBottom <= intersectionTop)
            return;

        // Destination height equals the texture height rounded up to a multiple of 4, so screen
        // rows map about one to one onto texture rows; a card starting 40 pixels above the window
        // is drawn from texture row 40 down.
        int sourceY = Math.Max(0, intersectionTop - destination.Top);
        var source = new Rectangle(0, sourceY, texture.Width, intersectionBottom - intersectionTop);
        var visibleDestination = new Rectangle(destination.X, intersectionTop, destination.Width, intersectionBottom - intersectionTop);
        b.Draw(texture, visibleDestination, source, Color.White);
    }

    private void DrawFallbackSnapshotCard(SpriteBatch b, CheckoutSnapshotState snapshot, Rectangle destination, Rectangle clip)
    {
        int intersectionTop = Math.Max(destination.Top, clip.Top);
        int intersectionBottom = Math.Min(destination.Bottom, clip.Bottom);
        if (intersectionBottom <= intersectionTop)
            return;

        var visibleDestination = new Rectangle(destination.X, intersectionTop, destination.Width, intersectionBottom - intersectionTop);
        // Only the visible part of the box is drawn, while the text positions are measured from
        // the card's unclipped top.
        IClickableMenu.drawTextureBox(b, visibleDestination.X, visibleDestination.Y, visibleDestination.Width, visibleDestination.Height, Color.White * 0.92f);
        DrawCenteredText(b, snapshot.CustomerName ?? "", new Rectangle(destination.X + 4, destination.Y + 4, destination.Width - 8, 28), 0.45f, 0.28f);
        int lineY = destination.Y + 32;
        // At most three items are listed at 24-pixel spacing, and each line is drawn only while
        // near or inside the window.
        foreach (CheckoutSnapshotItemState item in snapshot.Items.Take(3))
        {
            var lineDestination = new Rectangle(destination.X + 4, lineY, destination.Width - 8, 24);
            if (lineY >= clip.Top - 20 && lineY <= clip.Bottom)
                DrawCenteredText(b, $"{item.DisplayName} x{item.Quantity}", lineDestination, 0.36f, 0.24f);
            lineY += 24;
        }
        // Takeout cards add a delivery fee and tip line above the total.
        if (snapshot.CheckoutType.Equals("takeout", StringComparison.OrdinalIgnoreCase))
        {
            DrawCenteredText(
                b,
                I18n.Get("takeout.checkout.delivery_fee", new { amount = snapshot.DeliveryFee })
                + "  "
                + I18n.Get("takeout.checkout.tip", new { amount = snapshot.Tip }),
                new Rectangle(destination.X + 4, destination.Bottom - 52, destination.Width - 8, 22),
                0.36f,
                0.24f);
        }
        DrawCenteredText(b, $"{snapshot.Total}g", new Rectangle(destination.X + 4, destination.Bottom - 28, destination.Width - 8, 24), 0.50f, 0.30f);
    }

    private int GetDetailContentHeightRaw()
    {
        IReadOnlyList<CheckoutSnapshotState> snapshots = selectedDaySnapshots;
        int[] columnHeightsRaw = new int[2];
        for (int index = 0; index < snapshots.Count; index++)
        {
            Texture2D? cardTexture = GetLedgerCardTexture(snapshots[index]);
            int cardHeightRaw = cardTexture is null
                ? GetFallbackCardHeightRaw(snapshots[index])
                : Math.Max(1, (int)MathF.Ceiling(cardTexture.Height / (float)PixelScale));
            // Columns add up in the same alternating order and with the same 2-unit gap as
            // DrawCheckoutDetails; the taller column sets the content height.
            columnHeightsRaw[index % 2] += cardHeightRaw + 2;
        }
        return Math.Max(columnHeightsRaw[0], columnHeightsRaw[1]);
    }

    private int GetMaxDetailScroll()
    {
        if (selectedDay < 0)
            return 0;

        return Math.Max(0, GetDetailContentHeightRaw() - DetailClipArea.Height);
    }

    private bool CanScrollDetails(int direction)
    {
        // A positive or zero direction asks whether it can scroll further down, a negative one
        // whether it can move back up.
        return direction >= 0 ? detailScrollRaw < GetMaxDetailScroll() : detailScrollRaw > 0;
    }

    private bool ScrollDetailsByButton(int direction)
    {
        int previous = detailScrollRaw;
        // Unlike the wheel, a positive button direction increases the offset, 10 raw units per
        // press.
        detailScrollRaw = Math.Clamp(
            detailScrollRaw + (direction * 10),
            0,
            GetMaxDetailScroll());
        // Returns whether the offset moved, so a press at either limit reports false.
        return previous != detailScrollRaw;
    }

    private int GetFallbackCardHeightRaw(CheckoutSnapshotState snapshot)
    {
        // The fallback height sums fixed heading space of 23, 18 per item row for one to three
        // rows, 18 for takeout's extra line and 18 for the total, all in raw units.
        int managementRows = snapshot.CheckoutType.Equals("takeout", StringComparison.OrdinalIgnoreCase) ? 18 : 0;
        int headingsRaw = 3 + 9 + 11;
        int itemRowsRaw = 18;
        int itemRows = Math.Max(1, Math.Min(3, snapshot.Items.Count));
        // A store checkout with two items gives 23 + 36 + 0 + 18 = 77; a takeout with five items
        // gives 23 + 54 + 18 + 18 = 113.
        return headingsRaw + (itemRows * itemRowsRaw) + managementRows + 18;
    }

    private IReadOnlyList<DaySummary> BuildRecentDaySummaries()
    {
        var progress = services.ProgressScopes.GetForViewer(null);
        // Each day's store index is the smallest non-negative one among its checkouts, so a day
        // with both a main-store and a branch checkout is coloured as the main store.
        var storeIndexByDay = progress.CheckoutSnapshots
            .GroupBy(snapshot => snapshot.Day)
            .ToDictionary(group => group.Key, group => group.Min(snapshot => Math.Max(0, snapshot.StoreIndex)));

        // Asks for seven days of revenue ending yesterday; days with no checkout snapshot get
        // store index 0.
        return services.Economy.GetRecentBusinessRevenueDays(Game1.Date.TotalDays - 1, 7)
            .Select(total => new DaySummary(total.Day, total.Total, storeIndexByDay.GetValueOrDefault(total.Day)))
            .ToList();
    }

    private Rectangle GetFrameDestination()
    {
        int scaledFrameWidth = frameTexture.Width * PixelScale;
        int scaledFrameHeight = frameTexture.Height * PixelScale;
        // Centres the 4x-scaled frame in the viewport, so a 1120-pixel-wide frame on a 1920-pixel
        // screen starts at x 400.
        return new Rectangle(
            (Game1.uiViewport.Width - scaledFrameWidth) / 2,
            (Game1.uiViewport.Height - scaledFrameHeight) / 2,
            scaledFrameWidth,
            scaledFrameHeight);
    }

    private Rectangle GetBackgroundDestination(Rectangle frame)
    {
        return new Rectangle(
            frame.X + (BackgroundOffset.X * PixelScale),
            frame.Y + (BackgroundOffset.Y * PixelScale),
            backgroundTexture.Width * PixelScale,
            backgroundTexture.Height * PixelScale);
    }

    private Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
    {
        // Maps a background-pixel rectangle to the screen; CloseArea (249, 6, 16, 16) lands at
        // background x + 996, y + 24, 64 by 64.
        return new Rectangle(
            background.X + (source.X * PixelScale),
            background.Y + (source.Y * PixelScale),
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered, SpriteEffects effects)
    {
        // Button textures hold two frames side by side: the left half is normal and the right half
        // is used while hovered.
        int frameWidth = texture.Width / 2;
        var source = new Rectangle(hovered ? frameWidth : 0, 0, frameWidth, texture.Height);
        // The hover flag also drives the bounds animation, so drawn bounds can differ from the
        // unanimated bounds used for clicks.
        Rectangle animatedDestination = UiMotion.AnimateBounds(this, destination, hovered);
        b.Draw(texture, animatedDestination, source, Color.White, 0f, Vector2.Zero, effects, 1f);
    }

    private bool DrawBottomLeftText(SpriteBatch b, string text, Rectangle destination, float baseScale, float minScale)
    {
        // Left and top aligned on a single line, shrinking from the base scale down to the minimum
        // to fit.
        return UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            destination,
            TextColor,
            baseScale,
            minScale,
            UiTextAlignment.Left,
            UiTextVerticalAlignment.Top,
            maxLinesOverride: 1,
            shadow: true);
    }

    private void DrawCenteredText(SpriteBatch b, string text, Rectangle destination, float baseScale, float minScale)
    {
        // Blank text is skipped without calling the renderer.
        if (string.IsNullOrWhiteSpace(text))
            return;

        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            destination,
            TextColor,
            baseScale,
            minScale,
            UiTextAlignment.Center,
            UiTextVerticalAlignment.Center,
            maxLinesOverride: 1,
            shadow: true);
    }

    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, (right - left) + 1, (bottom - top) + 1);
    }

    private static int GetDayOfMonth(int totalDays)
    {
        int safeTotalDays = Math.Max(0, totalDays);
        // This assumes 28-day months and a zero-based total. Total day 28 shows as 1, and values
        // below 0 are treated as day 1.
        return (safeTotalDays % 28) + 1;
    }

    private static string FormatSignedMoney(long value)
    {
        // Only positive values get a plus: 150 gives "+150g", 0 gives "0g" and -20 gives "-20g".
        return value > 0L ? "+" + value + "g" : value + "g";
    }

    private static Color GetBarColor(int storeIndex)
    {
        // Index 0 or below uses the main colour, 1 the first branch colour, and 2 or above the
        // shared later colour.
        return storeIndex <= 0
            ? MainStoreBarColor
            : storeIndex == 1 ? BranchOneBarColor : LaterBranchBarColor;
    }

    private static string FormatBonus(int amount)
    {
        // Zero and positive amounts get a plus, so 0 shows as "+0" and -3 as "-3".
        return amount < 0 ? amount.ToString() : $"+{amount}";
    }

    /// <summary>
    /// Kind is "close", "back" or "day"; for "day" the Id is the total-day number as text.
    /// </summary>
    private readonly record struct MenuAction(string Kind, string Id, Rectangle Bounds);

    /// <summary>
    /// Total is the day's revenue and StoreIndex only picks the bar colour.
    /// </summary>
    private readonly record struct DaySummary(int Day, int Total, int StoreIndex);

    /// <summary>
    /// Fingerprint of everything the chart summaries depend on; any differing field triggers a
    /// rebuild in RefreshRevenueSnapshot.
    /// </summary>
    private readonly record struct RevenueSnapshotRevision(
        int Day,
        long PersistenceRevision,
        int LedgerCount,
        int CheckoutSnapshotCount,
        int PositiveReviewCount,
        int PreviousDayRevenue);

    /// <summary>
    /// The card list and its textures are rebuilt when the selection, persistence revision or
    /// snapshot count changes.
    /// </summary>
    private readonly record struct SelectedDaySnapshotRevision(
        int SelectedDay,
        long PersistenceRevision,
        int CheckoutSnapshotCount);

    /// <summary>
    /// Combines clock, save counts and every traffic score, so a change in any of them re-reads the
    /// traffic panel snapshot.
    /// </summary>
    private readonly record struct TrafficSnapshotRevision(
        int Day,
        int TimeOfDay,
        long PersistenceRevision,
        int ShelfCount,
        int PosterRackCount,
        int TrafficDay,
        int OutdoorScore,
        int ShelfTrafficBonus,
        int PosterTrafficBonus,
        int EffectTrafficBonus,
        int FinalScore);
}
