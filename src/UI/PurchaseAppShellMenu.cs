/*
 * Shows a full-screen supplier purchase terminal: the player picks a supplier tab, adds catalog
 * items to a cart with plus and minus buttons, and submits the order through the store service.
 * RefreshCatalog turns the store's unlocked shops and their slots into CatalogEntry snapshots.
 * RefreshDerivedView then builds the visible tabs, the active supplier's products, the sorted cart
 * rows and the total, and ends by rebuilding the hit rectangles that clicks are matched against.
 * Layout is stored in raw background-art pixels and scaled by four onto the screen. Static state
 * lets the textures be loaded one per call before the menu opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI
{
    public sealed class PurchaseAppShellMenu : IClickableMenu
    {
        /// <summary>
        /// Every raw art pixel becomes a 4x4 block on screen, so a raw rectangle 16 wide is drawn
        /// 64 wide.
        /// </summary>
        private const int PixelScale = 4;
        /// <summary>
        /// With fewer than this many products, a locked placeholder card fills the next grid cell
        /// and adds to the scrollable height.
        /// </summary>
        private const int MaxProductSlots = 10;
        private const int ProductColumns = 3;
        private const int ProductCardGap = 4;
        /// <summary>
        /// Measured in raw art pixels, so one wheel notch or scroll button press moves the content
        /// 64 screen pixels.
        /// </summary>
        private const int ScrollStepPixels = 16;
        /// <summary>
        /// Holding a plus button waits this many game ticks before the first repeat, then repeats
        /// every IncreaseHoldRepeatTicks ticks.
        /// </summary>
        private const int IncreaseHoldDelayTicks = 21;
        private const int IncreaseHoldRepeatTicks = 5;
        private const float DefaultTextScale = 0.72f;
        /// <summary>
        /// Matches the twelve textures the constructor loads, so warming them ahead makes opening
        /// the menu load nothing new.
        /// </summary>
        private static readonly string[] WarmupAssetPaths =
        {
            "assets/ui/terminal/frame.png",
            "assets/ui/terminal/purchase_background.png",
            "assets/ui/terminal/purchase_product_card.png",
            "assets/ui/terminal/purchase_product_card_hover.png",
            "assets/ui/terminal/purchase_product_card_locked.png",
            "assets/ui/terminal/button_left.png",
            "assets/ui/terminal/button_plus.png",
            "assets/ui/terminal/button_minus.png",
            "assets/ui/terminal/purchase_cart_row.png",
            "assets/ui/terminal/button_order.png",
            "assets/ui/terminal/close_button.png",
            "assets/ui/terminal/back_button.png"
        };
        /// <summary>
        /// Static, so warmup progress is shared by every instance and survives between openings; a
        /// locale change restarts it because textures are loaded per locale.
        /// </summary>
        private static string warmedLocale = "";
        private static int nextWarmupAssetIndex;

        /// <summary>
        /// Chosen in CreateCatalogEntry from the slot's item id: a "registry:" prefix gives
        /// Registry, a "shelf:" prefix gives Shelf, and anything else resolved as a store item
        /// gives Stock.
        /// </summary>
        private enum CatalogEntryKind
        {
            Stock,
            Registry,
            Shelf,
        }

        /// <summary>
        /// Immutable snapshot of one supplier slot as it stood when RefreshCatalog ran; prices and
        /// daily counts go stale until the next refresh.
        /// </summary>
        private sealed class CatalogEntry
        {
            /// <summary>
            /// Only one of stockItem, registryItemId or shelf is meaningful, matching kind; the
            /// others are passed as null or "".
            /// </summary>
            public CatalogEntry(
                string key,
                string supplierId,
                CatalogEntryKind kind,
                Item displayItem,
                string displayName,
                string description,
                int unitCost,
                int marketPrice,
                int dailyLimit,
                int purchasedToday,
                int remainingToday,
                IEnumerable<string> valueTagIds,
                CosItemDef? stockItem,
                string registryItemId,
                ShelfDef? shelf)
            {
                Key = key;
                SupplierId = supplierId;
                Kind = kind;
                DisplayItem = displayItem;
                DisplayName = displayName;
                Description = description;
                UnitCost = unitCost;
                MarketPrice = marketPrice;
                DailyLimit = dailyLimit;
                PurchasedToday = purchasedToday;
                RemainingToday = remainingToday;
                // ToList gives the entry its own list, so later changes to the caller's sequence
                // do not reach it.
                ValueTagIds = valueTagIds.ToList();
                StockItem = stockItem;
                RegistryItemId = registryItemId;
                Shelf = shelf;
            }

            /// <summary>
            /// Built as "shopId:slotIndex", unique within the catalog and used as the cart key and
            /// inside click target names.
            /// </summary>
            public string Key { get; }
            public string SupplierId { get; }
            public CatalogEntryKind Kind { get; }
            public Item DisplayItem { get; }
            public string DisplayName { get; }
            public string Description { get; }
            public int UnitCost { get; }
            public int MarketPrice { get; }
            public int DailyLimit { get; }
            public int PurchasedToday { get; }
            /// <summary>
            /// Upper bound for the cart quantity of this entry; AddCartItem refuses to go past it,
            /// and zero blocks adding at all.
            /// </summary>
            public int RemainingToday { get; }
            public List<string> ValueTagIds { get; }
            public CosItemDef? StockItem { get; }
            public string RegistryItemId { get; }
            public ShelfDef? Shelf { get; }
        }

        /// <summary>
        /// Colour for prices, names, counts and the active tab; inactive tabs use a lighter colour
        /// set in DrawTabs.
        /// </summary>
        private static readonly Color TerminalTextColor = new(150, 71, 58);
        /// <summary>
        /// Top-left of the background art inside the frame art, in raw frame pixels.
        /// </summary>
        private static readonly Point BackgroundOffset = new(48, 53);
        /// <summary>
        /// Layout rectangles built with new take x, y, width, height; those built with
        /// FromInclusive take inclusive left, top, right, bottom. All are raw background pixels
        /// unless noted.
        /// </summary>
        private static readonly Rectangle CloseArea = new(249, 6, 16, 16);
        private static readonly Rectangle BackArea = new(7, 5, 16, 16);
        /// <summary>
        /// Spans raw 8..180 by 62..169, giving 173x108: exactly three card columns wide and one
        /// full card row plus part of the next high.
        /// </summary>
        private static readonly Rectangle ProductScrollArea = FromInclusive(8, 62, 180, 169);
        private static readonly Rectangle ProductCardArea = new(8, 62, 55, 88);
        /// <summary>
        /// The icon, price, name, minus, plus and quantity rectangles are relative to a card's
        /// top-left, placed with OffsetRect.
        /// </summary>
        private static readonly Rectangle ProductIconArea = FromInclusive(19, 14, 34, 29);
        private static readonly Rectangle ProductPriceArea = FromInclusive(13, 30, 39, 36);
        private static readonly Rectangle ProductNameArea = FromInclusive(8, 39, 43, 49);
        private static readonly Rectangle ProductMinusArea = FromInclusive(5, 66, 20, 81);
        private static readonly Rectangle ProductPlusArea = FromInclusive(31, 66, 46, 81);
        private static readonly Rectangle ProductQuantityArea = FromInclusive(18, 69, 33, 80);
        private static readonly Rectangle TabPrevArea = FromInclusive(34, 43, 40, 51);
        private static readonly Rectangle TabNextArea = FromInclusive(158, 43, 164, 51);
        /// <summary>
        /// Only the first tab slot is stored; RefreshDerivedView shifts it right by its width plus
        /// 7 for the second and third slots.
        /// </summary>
        private static readonly Rectangle FirstTabLabelArea = FromInclusive(46, 41, 76, 51);
        /// <summary>
        /// Raw 191..261 by 42..111 gives 71x70, which shows exactly two 35-high cart rows at once.
        /// </summary>
        private static readonly Rectangle CartScrollArea = FromInclusive(191, 42, 261, 111);
        private static readonly Rectangle CartRowArea = new(191, 42, 71, 35);
        /// <summary>
        /// The name, minus, plus, quantity and total rectangles below are relative to a cart row's
        /// top-left.
        /// </summary>
        private static readonly Rectangle CartNameArea = FromInclusive(0, 0, 70, 15);
        private static readonly Rectangle CartMinusArea = FromInclusive(0, 18, 15, 33);
        private static readonly Rectangle CartPlusArea = FromInclusive(23, 18, 38, 33);
        private static readonly Rectangle CartQuantityArea = FromInclusive(13, 21, 22, 30);
        private static readonly Rectangle CartTotalArea = FromInclusive(41, 21, 64, 30);
        private static readonly Rectangle CheckoutTotalArea = FromInclusive(231, 116, 261, 130);
        private static readonly Rectangle OrderButtonArea = FromInclusive(205, 141, 247, 160);

        private readonly ServiceHub services;
        private readonly CinderboxTerminalScrollButtons scrollButtons;
        /// <summary>
        /// Maps entry keys to chosen quantities, ignoring case like entriesByKey; a key is removed
        /// when its quantity would drop to zero.
        /// </summary>
        private readonly Dictionary<string, int> cart = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt by RebuildClickTargets; names have the form "action" or "action:value", and
        /// clicks act on the first target in list order that contains the pointer.
        /// </summary>
        private readonly List<ClickableComponent> clickTargets = new();
        private readonly List<SupplierShopDef> supplierShops = new();
        /// <summary>
        /// Rectangles here are raw background coordinates, scaled when drawn or turned into click
        /// targets.
        /// </summary>
        private readonly List<(SupplierShopDef Shop, Rectangle Rect)> visibleTabRects =
            new List<(SupplierShopDef Shop, Rectangle Rect)>();
        private readonly List<CatalogEntry> allEntries = new();
        private readonly Dictionary<string, CatalogEntry> entriesByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<CatalogEntry> visibleProductEntries = new List<CatalogEntry>();
        private readonly List<(CatalogEntry Entry, int Quantity)> cartRows =
            new List<(CatalogEntry Entry, int Quantity)>();
        /// <summary>
        /// Captured once at construction and used only for the dimming overlay; frame and
        /// background positions are recomputed from the live viewport on every call.
        /// </summary>
        private readonly Rectangle viewport;
        private readonly Texture2D frameTexture;
        private readonly Texture2D backgroundTexture;
        private readonly Texture2D productCardTexture;
        private readonly Texture2D productCardHoverTexture;
        private readonly Texture2D productCardLockedTexture;
        private readonly Texture2D leftButtonTexture;
        private readonly Texture2D plusButtonTexture;
        private readonly Texture2D minusButtonTexture;
        private readonly Texture2D cartRowTexture;
        private readonly Texture2D orderButtonTexture;
        private readonly Texture2D closeButtonTexture;
        private readonly Texture2D backButtonTexture;

        /// <summary>
        /// Index of the group of three supplier tabs currently shown; clamped in RefreshDerivedView
        /// and ChangeTabPage.
        /// </summary>
        private int tabPage;
        private string activeSupplierId = "";
        /// <summary>
        /// Both scroll offsets are raw pixels subtracted from row positions, kept within zero and
        /// the matching GetMax value.
        /// </summary>
        private int productScrollPixels;
        private int billScrollPixels;
        /// <summary>
        /// Set in RebuildClickTargets and read in draw, so draw relies on targets having been built
        /// at least once.
        /// </summary>
        private Rectangle closeBounds;
        private Rectangle backBounds;
        /// <summary>
        /// Set during DrawProductCards and read later in the same draw call by
        /// DrawHoveredProductTooltip.
        /// </summary>
        private CatalogEntry? hoveredProductEntry;
        /// <summary>
        /// The tooltip item is built once per hovered entry and reused across frames;
        /// RefreshCatalog clears both fields because entries are recreated.
        /// </summary>
        private CatalogEntry? cachedTooltipEntry;
        private Item? cachedTooltipItem;
        /// <summary>
        /// Computed only in RefreshDerivedView, so the drawn total changes after a click or hold
        /// repeat refreshes the view.
        /// </summary>
        private int cartTotal;
        /// <summary>
        /// Full target name such as "productPlus:shopId:0", so a hold repeats only while the
        /// pointer stays on that same button.
        /// </summary>
        private string? heldIncreaseTargetName;
        private int nextIncreaseRepeatTick;

        public PurchaseAppShellMenu(ServiceHub services)
            : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
        {
            this.services = services;
            viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
            // Loaded in the same order as WarmupAssetPaths.
            frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
            backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/purchase_background.png");
            productCardTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/purchase_product_card.png");
            productCardHoverTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/purchase_product_card_hover.png");
            productCardLockedTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/purchase_product_card_locked.png");
            leftButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_left.png");
            plusButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_plus.png");
            minusButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_minus.png");
            cartRowTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/purchase_cart_row.png");
            orderButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_order.png");
            closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
            backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
            scrollButtons = new CinderboxTerminalScrollButtons(services);

            // Order matters: RefreshDerivedView filters and looks up the entries that
            // RefreshCatalog builds.
            RefreshCatalog();
            RefreshDerivedView();
        }

        /// <summary>
        /// Loads at most one texture per call and returns true once every asset in WarmupAssetPaths
        /// has been attempted for the current locale, so a caller can spread loading across frames.
        /// </summary>
        internal static bool WarmNextAsset(ServiceHub services)
        {
            // A null locale is treated as "", so the comparison below never sees null.
            string locale = services.Helper.Translation.Locale ?? "";
            if (!locale.Equals(warmedLocale, StringComparison.OrdinalIgnoreCase))
            {
                warmedLocale = locale;
                nextWarmupAssetIndex = 0;
            }

            if (nextWarmupAssetIndex >= WarmupAssetPaths.Length)
                return true;

            // The index advances before the load, so a failing asset is logged and skipped rather
            // than retried forever.
            string assetPath = WarmupAssetPaths[nextWarmupAssetIndex++];
            try
            {
                _ = LocalizedUiTexture.Load(services, assetPath);
            }
            catch (Exception exception)
            {
                services.Monitor.Log(
                    $"COS purchase UI warmup skipped '{assetPath}': {exception.Message}",
                    LogLevel.Warn);
            }

            // A failed load still counts as done, so the return value reports progress, not
            // success.
            return nextWarmupAssetIndex >= WarmupAssetPaths.Length;
        }

        /// <summary>
        /// Restarts warmup for the same locale; warmedLocale is kept, so the next call reloads from
        /// the first asset.
        /// </summary>
        internal static void ResetAssetWarmup()
        {
            nextWarmupAssetIndex = 0;
        }

        /// <summary>
        /// Handles every click: scroll buttons get first chance, then the first click target
        /// containing the point is dispatched by the part of its name before the first colon.
        /// </summary>
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            // Any new click ends a plus-button hold from an earlier press.
            StopIncreaseHold();
            // Rebuilt here so the scroll buttons' hit areas match the current layout before
            // testing the click.
            RebuildScrollButtons();
            if (scrollButtons.ReceiveLeftClick(x, y, playSound))
                return;

            foreach (ClickableComponent target in clickTargets)
            {
                if (!target.bounds.Contains(x, y))
                    continue;

                // Split with a limit of two because entry keys contain a colon:
                // "productPlus:farm:3" gives action "productPlus" and value "farm:3".
                string[] parts = target.name.Split(':', 2);
                string action = parts[0];
                string value = parts.Length > 1 ? parts[1] : "";
                switch (action)
                {
                    case "close":
                        if (playSound)
                            Game1.playSound("bigDeSelect");
                        // Returns before RefreshDerivedView because this menu is being replaced.
                        Game1.activeClickableMenu = null;
                        return;
                    case "back":
                        if (playSound)
                            Game1.playSound("shwip");
                        Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
                        return;
                    case "tab":
                        // Switching supplier resets both scroll offsets; the cart keeps items from
                        // every supplier.
                        activeSupplierId = value;
                        productScrollPixels = 0;
                        billScrollPixels = 0;
                        Game1.playSound("smallSelect");
                        break;
                    case "tabPrev":
                        ChangeTabPage(-1);
                        break;
                    case "tabNext":
                        ChangeTabPage(1);
                        break;
                    case "productMinus":
                    case "cartMinus":
                        RemoveCartItem(value);
                        break;
                    case "productPlus":
                    case "cartPlus":
                        AddCartItem(value);
                        // Records the exact button so leftClickHeld can repeat it after
                        // IncreaseHoldDelayTicks.
                        heldIncreaseTargetName = target.name;
                        nextIncreaseRepeatTick = Game1.ticks + IncreaseHoldDelayTicks;
                        break;
                    case "order":
                        SubmitOrder();
                        break;
                }

                // Every handled action refreshes the derived lists, which also rebuilds click
                // targets for the new scroll or content state.
                RefreshDerivedView();
                return;
            }
        }

        /// <summary>
        /// Repeats a held plus button: nothing happens until nextIncreaseRepeatTick, then one item
        /// is added per repeat interval while the pointer stays on the same target.
        /// </summary>
        public override void leftClickHeld(int x, int y)
        {
            if (heldIncreaseTargetName is null || Game1.ticks < nextIncreaseRepeatTick)
                return;

            // Matched by name and position because targets are recreated on each refresh; names
            // are stable since they are built from entry keys.
            ClickableComponent? target = clickTargets.FirstOrDefault(target =>
                target.name.Equals(heldIncreaseTargetName, StringComparison.Ordinal)
                && target.bounds.Contains(x, y));
            if (target is null)
            {
                StopIncreaseHold();
                return;
            }

            string[] parts = target.name.Split(':', 2);
            // Stops the hold silently when the limit is reached or the entry is gone, so holding
            // does not spam the limit message or sounds.
            if (parts.Length != 2 || !AddCartItem(parts[1], showLimitMessage: false, playSound: false))
            {
                StopIncreaseHold();
                return;
            }

            nextIncreaseRepeatTick = Game1.ticks + IncreaseHoldRepeatTicks;
            RefreshDerivedView();
        }

        public override void releaseLeftClick(int x, int y)
        {
            StopIncreaseHold();
        }

        /// <summary>
        /// Positive direction scrolls up by one step and negative scrolls down; the cart area is
        /// tested first, and a pointer outside both areas does nothing.
        /// </summary>
        public override void receiveScrollWheelAction(int direction)
        {
            Rectangle frame = GetFrameDestination();
            Rectangle background = GetBackgroundDestination(frame);
            var mouse = Game1.getMousePosition(true);
            if (ScaleFromBackground(background, CartScrollArea).Contains(mouse))
            {
                // Wheel up gives delta -1, lowering the offset by ScrollStepPixels.
                ChangeBillPage(direction > 0 ? -1 : 1);
                RebuildClickTargets();
                return;
            }

            if (ScaleFromBackground(background, ProductScrollArea).Contains(mouse))
            {
                SetProductScroll(productScrollPixels + (direction > 0 ? -ScrollStepPixels : ScrollStepPixels));
                Game1.playSound("shwip");
                RebuildClickTargets();
            }
        }

        /// <summary>
        /// Draws back to front: dimming overlay, background, then the frame over it, then tabs,
        /// products, cart and buttons, and the product tooltip and cursor last so they sit on top.
        /// </summary>
        public override void draw(SpriteBatch b)
        {
            b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);

            Rectangle frame = GetFrameDestination();
            Rectangle background = GetBackgroundDestination(frame);
            Point mouse = Game1.getMousePosition(true);
            RebuildScrollButtons();

            b.Draw(backgroundTexture, background, Color.White);
            b.Draw(frameTexture, frame, Color.White);

            DrawTabs(b, background, mouse);
            // Must run before DrawHoveredProductTooltip because it sets hoveredProductEntry for
            // this frame.
            DrawProductCards(b, background, mouse);
            DrawCartRows(b, background, mouse);
            DrawCheckoutTotal(b, background);
            // The order, back and close buttons each use a two-frame texture whose right half is
            // the hovered frame.
            DrawTwoStateTexture(b, orderButtonTexture, ScaleFromBackground(background, OrderButtonArea), ScaleFromBackground(background, OrderButtonArea).Contains(mouse));
            DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse));
            DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse));
            TerminalTooltip.Queue(services, ScaleFromBackground(background, OrderButtonArea), "terminal.tooltip.order.title", "terminal.tooltip.order.description");
            TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
            TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
            scrollButtons.Draw(b, mouse);
            DrawHoveredProductTooltip(b);
            base.drawMouse(b);
        }

        /// <summary>
        /// Recreates every hit rectangle for the current layout, scroll offsets and content; called
        /// after any change that moves or adds buttons.
        /// </summary>
        private void RebuildClickTargets()
        {
            clickTargets.Clear();
            Rectangle background = GetBackgroundDestination(GetFrameDestination());

            closeBounds = ScaleFromBackground(background, CloseArea);
            backBounds = ScaleFromBackground(background, BackArea);
            clickTargets.Add(new ClickableComponent(closeBounds, "close"));
            clickTargets.Add(new ClickableComponent(backBounds, "back"));
            clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, TabPrevArea), "tabPrev"));
            clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, TabNextArea), "tabNext"));

            // One target per visible tab, named "tab:" plus the shop id, so clicking it sets
            // activeSupplierId.
            foreach ((SupplierShopDef shop, Rectangle rect) in GetVisibleTabRects())
            {
                clickTargets.Add(new ClickableComponent(
                    ScaleFromBackground(background, rect),
                    $"tab:{shop.Id}"));
            }

            // Re-clamps the product scroll because the active supplier's entry count may have
            // changed.
            SetProductScroll(productScrollPixels);
            List<CatalogEntry> entries = GetVisibleProductEntries();
            Rectangle productScrollArea = ProductScrollArea;
            for (int index = 0; index < entries.Count; index++)
            {
                Rectangle cardRaw = GetProductCardRawRect(index);
                CatalogEntry entry = entries[index];
                Rectangle minusRaw = OffsetRect(cardRaw, ProductMinusArea);
                Rectangle plusRaw = OffsetRect(cardRaw, ProductPlusArea);
                // Only buttons lying wholly inside the scroll area get targets, so a button partly
                // scrolled out of view is drawn clipped but cannot be clicked.
                if (ContainsWhole(productScrollArea, minusRaw))
                    clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, minusRaw), $"productMinus:{entry.Key}"));
                if (ContainsWhole(productScrollArea, plusRaw))
                    clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, plusRaw), $"productPlus:{entry.Key}"));
            }

            List<(CatalogEntry Entry, int Quantity)> rows = GetCartRows();
            // Re-clamps the cart scroll since removing rows can shrink the maximum; with three
            // rows the maximum is 105 - 70 = 35.
            SetBillScroll(billScrollPixels);
            for (int index = 0; index < rows.Count; index++)
            {
                string key = rows[index].Entry.Key;
                // Rows stack 35 raw pixels apart, shifted up by the cart scroll.
                Rectangle rowRaw = new(
                    CartRowArea.X,
                    CartRowArea.Y + (index * CartRowArea.Height) - billScrollPixels,
                    CartRowArea.Width,
                    CartRowArea.Height);
                Rectangle minusRaw = OffsetRect(rowRaw, CartMinusArea);
                Rectangle plusRaw = OffsetRect(rowRaw, CartPlusArea);
                if (ContainsWhole(CartScrollArea, minusRaw))
                    clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, minusRaw), $"cartMinus:{key}"));
                if (ContainsWhole(CartScrollArea, plusRaw))
                    clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, plusRaw), $"cartPlus:{key}"));
            }

            // Added last so every earlier target wins if any overlap it.
            clickTargets.Add(new ClickableComponent(ScaleFromBackground(background, OrderButtonArea), "order"));
        }

        /// <summary>
        /// Rebuilds the catalog from the store, so it must run again after purchases to pick up new
        /// daily counts.
        /// </summary>
        private void RefreshCatalog()
        {
            supplierShops.Clear();
            supplierShops.AddRange(services.Store.GetUnlockedSupplierShops());
            // Keeps the current supplier when it is still unlocked; otherwise falls back to the
            // first shop, or "" when there are none.
            if (!supplierShops.Any(shop => shop.Id.Equals(activeSupplierId, StringComparison.OrdinalIgnoreCase)))
                activeSupplierId = supplierShops.FirstOrDefault()?.Id ?? "";

            allEntries.Clear();
            entriesByKey.Clear();
            foreach (SupplierShopDef shop in supplierShops)
            {
                var slots = services.Store.GetSupplierShopSlots(shop);
                for (int index = 0; index < slots.Count; index++)
                {
                    // Slots that cannot be turned into an entry are skipped, but keys keep the raw
                    // slot index, so skipped slots leave gaps in the numbering.
                    CatalogEntry? entry = CreateCatalogEntry(shop, slots[index], index);
                    if (entry is null)
                        continue;

                    allEntries.Add(entry);
                    // The indexer overwrites rather than throws if two entries ever share a key.
                    entriesByKey[entry.Key] = entry;
                }
            }
            cachedTooltipEntry = null;
            cachedTooltipItem = null;
        }

        /// <summary>
        /// Rebuilds everything derived from the catalog and cart; run after RefreshCatalog and
        /// after every click or hold repeat.
        /// </summary>
        private void RefreshDerivedView()
        {
            // Three tabs per page: seven shops give maxPage (7 - 1) / 3 = 2, pages 0 to 2; zero
            // shops give 0.
            int maxPage = Math.Max(0, (supplierShops.Count - 1) / 3);
            tabPage = Math.Clamp(tabPage, 0, maxPage);
            visibleTabRects.Clear();
            int firstTabIndex = tabPage * 3;
            // The last page can hold fewer than three tabs; with seven shops page 2 shows only the
            // seventh.
            for (int slot = 0; slot < 3 && firstTabIndex + slot < supplierShops.Count; slot++)
            {
                // Tabs sit 38 raw pixels apart: slot 0 at x 46, slot 1 at 84, slot 2 at 122.
                var rect = new Rectangle(
                    FirstTabLabelArea.X + slot * (FirstTabLabelArea.Width + 7),
                    FirstTabLabelArea.Y,
                    FirstTabLabelArea.Width,
                    FirstTabLabelArea.Height);
                visibleTabRects.Add((supplierShops[firstTabIndex + slot], rect));
            }

            visibleProductEntries.Clear();
            visibleProductEntries.AddRange(allEntries.Where(entry =>
                entry.SupplierId.Equals(activeSupplierId, StringComparison.OrdinalIgnoreCase)));

            cartRows.Clear();
            // Drops zero quantities and keys whose entries vanished after a catalog refresh, then
            // sorts by display name under the current culture.
            cartRows.AddRange(cart
                .Where(pair => pair.Value > 0 && entriesByKey.ContainsKey(pair.Key))
                .OrderBy(pair => entriesByKey[pair.Key].DisplayName, StringComparer.CurrentCulture)
                .Select(pair => (entriesByKey[pair.Key], pair.Value)));

            // Example: 3 of an entry at 50 and 2 at 120 give 150 + 240 = 390.
            cartTotal = cartRows.Sum(row => row.Entry.UnitCost * row.Quantity);
            RebuildClickTargets();
        }

        /// <summary>
        /// Draws the tab page arrows and the visible supplier names, giving the active supplier the
        /// terminal text colour.
        /// </summary>
        private void DrawTabs(SpriteBatch b, Rectangle background, Point mouse)
        {
            DrawArrowButton(b, background, TabPrevArea, mouse, flipHorizontal: false);
            DrawArrowButton(b, background, TabNextArea, mouse, flipHorizontal: true);
            TerminalTooltip.Queue(services, ScaleFromBackground(background, TabPrevArea), "terminal.tooltip.previous.title", "terminal.tooltip.previous.description");
            TerminalTooltip.Queue(services, ScaleFromBackground(background, TabNextArea), "terminal.tooltip.next.title", "terminal.tooltip.next.description");

            foreach ((SupplierShopDef shop, Rectangle rect) in GetVisibleTabRects())
            {
                Color color = shop.Id.Equals(activeSupplierId, StringComparison.OrdinalIgnoreCase)
                    ? TerminalTextColor
                    : new Color(165, 92, 48);
                DrawCenteredText(b, background, I18n.Get(shop.DisplayNameKey), rect, Game1.smallFont, 0.96f, color);
                // Each tab label also queues a tooltip over its area with the supplier's name.
                TerminalTooltip.QueueText(services, ScaleFromBackground(background, rect), I18n.Get(shop.DisplayNameKey), I18n.Get("terminal.tooltip.supplier.description"));
            }
        }

        /// <summary>
        /// Draws each product card that overlaps the scroll area, clipped to it, then the locked
        /// card after the last real one; also records which card the pointer is over.
        /// </summary>
        private void DrawProductCards(SpriteBatch b, Rectangle background, Point mouse)
        {
            hoveredProductEntry = null;
            List<CatalogEntry> entries = GetVisibleProductEntries();
            Rectangle productScrollArea = ProductScrollArea;
            for (int index = 0; index < entries.Count; index++)
            {
                Rectangle cardRaw = GetProductCardRawRect(index);
                // Cards wholly outside the scroll area are skipped; overlapping ones are drawn and
                // cropped by DrawTextureClipped.
                if (!productScrollArea.Intersects(cardRaw))
                    continue;

                CatalogEntry entry = entries[index];
                Rectangle card = ScaleFromBackground(background, cardRaw);
                Rectangle productScreenScrollArea = ScaleFromBackground(background, productScrollArea);
                // The pointer must be inside both the card and the visible area, so the hidden
                // part of a half-scrolled card does not count as hovered.
                bool cardHovered = card.Contains(mouse) && productScreenScrollArea.Contains(mouse);
                if (cardHovered)
                    hoveredProductEntry = entry;
                DrawTextureClipped(b, cardHovered ? productCardHoverTexture : productCardTexture, card, productScreenScrollArea, Color.White);
                DrawCatalogEntry(b, background, productScrollArea, cardRaw, entry, mouse);
            }

            // The locked card takes grid index entries.Count, the cell right after the last
            // product, and gets no click target.
            if (ShouldDrawLockedProductCard(entries.Count))
            {
                Rectangle lockedRaw = GetProductCardRawRect(entries.Count);
                if (productScrollArea.Intersects(lockedRaw))
                    DrawTextureClipped(b, productCardLockedTexture, ScaleFromBackground(background, lockedRaw), ScaleFromBackground(background, productScrollArea), Color.White);
            }
        }

        /// <summary>
        /// Draws one card's contents; the icon and each text appear only when wholly inside
        /// clipRaw, while the two buttons are cropped to it.
        /// </summary>
        private void DrawCatalogEntry(
            SpriteBatch b,
            Rectangle background,
            Rectangle clipRaw,
            Rectangle cardRaw,
            CatalogEntry entry,
            Point mouse)
        {
            // Quantity shown on the card is the cart count for this entry, or 0 when absent.
            int quantity = cart.TryGetValue(entry.Key, out int amount) ? amount : 0;
            Rectangle iconRaw = OffsetRect(cardRaw, ProductIconArea);
            Rectangle iconDest = ScaleFromBackground(background, iconRaw);
            // The icon is not cropped, so it is drawn only when wholly inside the visible area.
            if (ContainsWhole(clipRaw, iconRaw))
            {
                VanillaItemIcon.Draw(b, entry.DisplayItem, new Vector2(iconDest.X, iconDest.Y), 1f, true, 0.86f);
            }
            DrawCenteredText(b, background, entry.UnitCost.ToString(), OffsetRect(cardRaw, ProductPriceArea), Game1.smallFont, 0.68f, TerminalTextColor, clipRaw);
            DrawCenteredText(b, background, entry.DisplayName, OffsetRect(cardRaw, ProductNameArea), Game1.smallFont, 0.88f, TerminalTextColor, clipRaw);
            Rectangle minusRaw = OffsetRect(cardRaw, ProductMinusArea);
            Rectangle plusRaw = OffsetRect(cardRaw, ProductPlusArea);
            Rectangle clipDest = ScaleFromBackground(background, clipRaw);
            DrawTwoStateTextureClipped(b, minusButtonTexture, ScaleFromBackground(background, minusRaw), clipDest, ScaleFromBackground(background, minusRaw).Contains(mouse));
            DrawTwoStateTextureClipped(b, plusButtonTexture, ScaleFromBackground(background, plusRaw), clipDest, ScaleFromBackground(background, plusRaw).Contains(mouse));
            // Tooltip areas are cut down to the visible region so a button's hidden part does not
            // trigger its tooltip.
            TerminalTooltip.Queue(services, Rectangle.Intersect(ScaleFromBackground(background, minusRaw), clipDest), "terminal.tooltip.decrease.title", "terminal.tooltip.decrease.description");
            TerminalTooltip.Queue(services, Rectangle.Intersect(ScaleFromBackground(background, plusRaw), clipDest), "terminal.tooltip.increase.title", "terminal.tooltip.increase.description");
            DrawCenteredText(b, background, quantity.ToString(), OffsetRect(cardRaw, ProductQuantityArea), Game1.smallFont, 0.9f, TerminalTextColor, clipRaw);
        }

        /// <summary>
        /// Draws each cart row overlapping the cart area, clipping the row texture and buttons and
        /// hiding text that is not wholly visible.
        /// </summary>
        private void DrawCartRows(SpriteBatch b, Rectangle background, Point mouse)
        {
            List<(CatalogEntry Entry, int Quantity)> rows = GetCartRows();
            SetBillScroll(billScrollPixels);
            Rectangle cartScreenScrollArea = ScaleFromBackground(background, CartScrollArea);
            for (int index = 0; index < rows.Count; index++)
            {
                (CatalogEntry entry, int quantity) = rows[index];
                Rectangle rowRaw = new(
                    CartRowArea.X,
                    CartRowArea.Y + (index * CartRowArea.Height) - billScrollPixels,
                    CartRowArea.Width,
                    CartRowArea.Height);
                // Example: with a cart scroll of 35, row 0 spans raw y 7..41 and the area starts
                // at 42, so the row is skipped.
                if (!CartScrollArea.Intersects(rowRaw))
                    continue;

                var rowRect = ScaleFromBackground(background, rowRaw);
                DrawTextureClipped(b, cartRowTexture, rowRect, cartScreenScrollArea, Color.White);
                DrawBottomLeftText(b, background, entry.DisplayName, OffsetRect(rowRaw, CartNameArea), Game1.smallFont, 0.92f, TerminalTextColor, CartScrollArea);
                Rectangle minusRaw = OffsetRect(rowRaw, CartMinusArea);
                Rectangle plusRaw = OffsetRect(rowRaw, CartPlusArea);
                DrawTwoStateTextureClipped(b, minusButtonTexture, ScaleFromBackground(background, minusRaw), cartScreenScrollArea, ScaleFromBackground(background, minusRaw).Contains(mouse));
                DrawTwoStateTextureClipped(b, plusButtonTexture, ScaleFromBackground(background, plusRaw), cartScreenScrollArea, ScaleFromBackground(background, plusRaw).Contains(mouse));
                TerminalTooltip.Queue(services, Rectangle.Intersect(ScaleFromBackground(background, minusRaw), cartScreenScrollArea), "terminal.tooltip.decrease.title", "terminal.tooltip.decrease.description");
                TerminalTooltip.Queue(services, Rectangle.Intersect(ScaleFromBackground(background, plusRaw), cartScreenScrollArea), "terminal.tooltip.increase.title", "terminal.tooltip.increase.description");
                DrawCenteredText(b, background, quantity.ToString(), OffsetRect(rowRaw, CartQuantityArea), Game1.smallFont, 0.9f, TerminalTextColor, CartScrollArea);
                // The row total is recomputed from unit cost and quantity while drawing,
                // separately from cartTotal.
                DrawBottomCenteredText(b, background, (entry.UnitCost * quantity).ToString(), OffsetRect(rowRaw, CartTotalArea), Game1.smallFont, 0.82f, TerminalTextColor, CartScrollArea);
            }
        }

        private void DrawCheckoutTotal(SpriteBatch b, Rectangle background)
        {
            // Shows the total cached by RefreshDerivedView.
            DrawBottomCenteredText(b, background, GetCartTotal().ToString(), CheckoutTotalArea, Game1.smallFont, 0.86f, TerminalTextColor);
        }

        /// <summary>
        /// Draws the game's item hover box for the hovered product card, except while the pointer
        /// is over any plus or minus button.
        /// </summary>
        private void DrawHoveredProductTooltip(SpriteBatch b)
        {
            CatalogEntry? entry = hoveredProductEntry;
            if (entry is null)
                return;

            Point mousePoint = Game1.getMousePosition(true);
            if (clickTargets.Any(target =>
                target.bounds.Contains(mousePoint)
                && (target.name.StartsWith("productMinus", StringComparison.Ordinal)
                    || target.name.StartsWith("productPlus", StringComparison.Ordinal)
                    || target.name.StartsWith("cartMinus", StringComparison.Ordinal)
                    || target.name.StartsWith("cartPlus", StringComparison.Ordinal))))
            {
                return;
            }

            // Rebuilds the cached tooltip item only when a different entry is hovered, so getOne
            // and the metadata call do not run every frame.
            if (!ReferenceEquals(cachedTooltipEntry, entry) || cachedTooltipItem is null)
            {
                cachedTooltipEntry = entry;
                cachedTooltipItem = entry.DisplayItem.getOne();
                // Purchase metadata is applied only to Stock entries; registry and shelf items
                // show their plain item copy.
                if (entry.StockItem is not null)
                {
                    services.Store.ApplyPurchaseMetadata(
                        cachedTooltipItem,
                        entry.SupplierId,
                        entry.ValueTagIds,
                        entry.UnitCost,
                        entry.MarketPrice);
                }
            }

            Item tooltipItem = cachedTooltipItem;
            string title = entry.DisplayName;
            // Description falls back from the item's own text, to the entry's stored description,
            // to the title, so the box is never empty.
            string description = tooltipItem.getDescription();
            if (string.IsNullOrWhiteSpace(description))
                description = entry.Description;
            if (string.IsNullOrWhiteSpace(description))
                description = title;

            // The description is wrapped to 320 pixels with the small font, and the unit cost and
            // the item copy are passed to the game's hover-text drawer.
            IClickableMenu.drawHoverText(b, Game1.parseText(description, Game1.smallFont, 320), Game1.smallFont,
                0, 0, entry.UnitCost, title, -1, null, tooltipItem);
        }

        /// <summary>
        /// Both tab arrows use the left-arrow texture; the next arrow is mirrored horizontally, and
        /// the right half of the texture is used as the hovered frame.
        /// </summary>
        private void DrawArrowButton(SpriteBatch b, Rectangle background, Rectangle rawRect, Point mouse, bool flipHorizontal)
        {
            Rectangle dest = ScaleFromBackground(background, rawRect);
            bool hovered = dest.Contains(mouse);
            int frameWidth = leftButtonTexture.Width / 2;
            Rectangle source = new(
                hovered ? frameWidth : 0,
                0,
                frameWidth,
                leftButtonTexture.Height);

            b.Draw(leftButtonTexture, UiMotion.AnimateBounds(this, dest, hovered), source, Color.White, 0f, Vector2.Zero,
                flipHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 1f);
        }

        /// <summary>
        /// The texture holds two equal frames side by side: the left half normal, the right half
        /// hovered.
        /// </summary>
        private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered)
        {
            int frameWidth = texture.Width / 2;
            Rectangle source = new(hovered ? frameWidth : 0, 0, frameWidth, texture.Height);
            b.Draw(texture, UiMotion.AnimateBounds(this, destination, hovered), source, Color.White);
        }

        /// <summary>
        /// Same two-frame selection as DrawTwoStateTexture, but cropped to clip after the bounds
        /// are animated.
        /// </summary>
        private void DrawTwoStateTextureClipped(SpriteBatch b, Texture2D texture, Rectangle destination, Rectangle clip, bool hovered)
        {
            int frameWidth = texture.Width / 2;
            Rectangle source = new(hovered ? frameWidth : 0, 0, frameWidth, texture.Height);
            DrawTextureClipped(
                b,
                texture,
                UiMotion.AnimateBounds(this, destination, hovered),
                clip,
                Color.White,
                source);
        }

        /// <summary>
        /// Draws only the part of destination inside clip, cropping the source by the same fraction
        /// so the visible part is not squashed.
        /// </summary>
        private void DrawTextureClipped(
            SpriteBatch b,
            Texture2D texture,
            Rectangle destination,
            Rectangle clip,
            Color color,
            Rectangle? sourceOverride = null)
        {
            Rectangle visible = Rectangle.Intersect(destination, clip);
            // Nothing is drawn when the destination lies wholly outside the clip.
            if (visible.Width <= 0 || visible.Height <= 0)
                return;

            Rectangle source = sourceOverride ?? new Rectangle(0, 0, texture.Width, texture.Height);
            // Scales convert screen pixels back into source pixels: a 16-pixel source on a
            // 64-pixel destination gives 0.25.
            float uScale = source.Width / (float)destination.Width;
            float vScale = source.Height / (float)destination.Height;
            // Example: a 64-high destination with its top 20 pixels clipped and a 16-high source
            // gives y offset round(20 * 0.25) = 5 and height round(44 * 0.25) = 11.
            Rectangle cropped = new(
                source.X + (int)MathF.Round((visible.X - destination.X) * uScale),
                source.Y + (int)MathF.Round((visible.Y - destination.Y) * vScale),
                Math.Max(1, (int)MathF.Round(visible.Width * uScale)),
                Math.Max(1, (int)MathF.Round(visible.Height * vScale)));

            // Rounding can push the crop one pixel past the source edge, so it is trimmed back to
            // the source bounds.
            if (cropped.Right > source.Right)
                cropped.Width = source.Right - cropped.X;
            if (cropped.Bottom > source.Bottom)
                cropped.Height = source.Bottom - cropped.Y;
            if (cropped.Width <= 0 || cropped.Height <= 0)
                return;

            b.Draw(texture, visible, cropped, color);
        }

        /// <summary>
        /// Centres the frame art at four times its size in the current UI viewport; if the viewport
        /// is smaller than the frame, left or top goes negative.
        /// </summary>
        private Rectangle GetFrameDestination()
        {
            int frameWidth = frameTexture.Width * PixelScale;
            int frameHeight = frameTexture.Height * PixelScale;
            int left = (Game1.uiViewport.Width - frameWidth) / 2;
            int top = (Game1.uiViewport.Height - frameHeight) / 2;
            return new Rectangle(left, top, frameWidth, frameHeight);
        }

        /// <summary>
        /// Places the background art BackgroundOffset raw pixels inside the frame, scaled the same
        /// way.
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
        /// Maps a raw background rectangle to screen: raw (8, 62, 55, 88) on a background at (100,
        /// 50) becomes (132, 298, 220, 352).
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
        /// Lays cards out three per row, 59 pixels apart across and 92 down, shifted up by the
        /// product scroll; index 4 is row 1, column 1 at raw (67, 154) before scrolling.
        /// </summary>
        private Rectangle GetProductCardRawRect(int index)
        {
            int row = index / ProductColumns;
            int column = index % ProductColumns;
            int x = ProductCardArea.X + column * (ProductCardArea.Width + ProductCardGap);
            int y = ProductCardArea.Y + row * (ProductCardArea.Height + ProductCardGap) - productScrollPixels;
            return new Rectangle(x, y, ProductCardArea.Width, ProductCardArea.Height);
        }

        private IReadOnlyList<(SupplierShopDef Shop, Rectangle Rect)> GetVisibleTabRects()
        {
            return visibleTabRects;
        }

        /// <summary>
        /// Moves the tab page by delta within 0 and maxPage; the sound plays only when the page
        /// changes, and the caller refreshes the view afterwards.
        /// </summary>
        private void ChangeTabPage(int delta)
        {
            int totalShops = supplierShops.Count;
            int maxPage = Math.Max(0, (totalShops - 1) / 3);
            int next = Math.Clamp(tabPage + delta, 0, maxPage);
            if (next == tabPage)
                return;

            tabPage = next;
            Game1.playSound("shwip");
        }

        private void SetProductScroll(int value)
        {
            productScrollPixels = Math.Clamp(value, 0, GetMaxProductScroll());
        }

        /// <summary>
        /// Counts the locked card as one more cell, then compares the grid height with the
        /// 108-pixel visible height.
        /// </summary>
        private int GetMaxProductScroll()
        {
            int entryCount = GetVisibleProductEntries().Count;
            if (ShouldDrawLockedProductCard(entryCount))
                entryCount++;

            // Example: 5 products plus the locked card give 2 rows, height 2 * 88 + 4 = 180, so
            // the maximum scroll is 180 - 108 = 72; 10 products give 4 rows, 364 high, and 256.
            int rows = Math.Max(1, (int)Math.Ceiling(entryCount / (double)ProductColumns));
            int contentHeight = rows * ProductCardArea.Height + Math.Max(0, rows - 1) * ProductCardGap;
            return Math.Max(0, contentHeight - ProductScrollArea.Height);
        }

        private void SetBillScroll(int value)
        {
            billScrollPixels = Math.Clamp(value, 0, GetMaxBillScroll());
        }

        /// <summary>
        /// Rows are 35 high with no gap; up to two rows give 0, since the area is 70 high.
        /// </summary>
        private int GetMaxBillScroll()
        {
            int rows = GetCartRows().Count;
            int contentHeight = rows * CartRowArea.Height;
            return Math.Max(0, contentHeight - CartScrollArea.Height);
        }

        /// <summary>
        /// Hands the scroll buttons the two scrollable screen areas with a test and an action for
        /// each; called before clicks and each draw so their positions follow the layout.
        /// </summary>
        private void RebuildScrollButtons()
        {
            Rectangle frame = GetFrameDestination();
            Rectangle background = GetBackgroundDestination(frame);
            scrollButtons.Rebuild(frame, new[]
            {
                new CinderboxTerminalScrollButtons.Target(
                    ScaleFromBackground(background, ProductScrollArea),
                    CanScrollProducts,
                    ScrollProductsByButton),
                new CinderboxTerminalScrollButtons.Target(
                    ScaleFromBackground(background, CartScrollArea),
                    CanScrollBill,
                    ScrollBillByButton)
            });
        }

        /// <summary>
        /// Non-negative direction means down; reports whether the offset can still move that way.
        /// </summary>
        private bool CanScrollProducts(int direction)
        {
            return direction >= 0
                ? productScrollPixels < GetMaxProductScroll()
                : productScrollPixels > 0;
        }

        /// <summary>
        /// Returns whether the offset moved, and rebuilds targets only then because moving shifts
        /// the product buttons.
        /// </summary>
        private bool ScrollProductsByButton(int direction)
        {
            int previous = productScrollPixels;
            SetProductScroll(productScrollPixels + (direction * ScrollStepPixels));
            if (previous != productScrollPixels)
                RebuildClickTargets();
            return previous != productScrollPixels;
        }

        private bool CanScrollBill(int direction)
        {
            return direction >= 0
                ? billScrollPixels < GetMaxBillScroll()
                : billScrollPixels > 0;
        }

        private bool ScrollBillByButton(int direction)
        {
            int previous = billScrollPixels;
            SetBillScroll(billScrollPixels + (direction * ScrollStepPixels));
            if (previous != billScrollPixels)
                RebuildClickTargets();
            return previous != billScrollPixels;
        }
        /// <summary>
        /// The locked card is shown whenever the active supplier has fewer than MaxProductSlots
        /// entries, so an empty supplier shows only the locked card.
        /// </summary>
        private bool ShouldDrawLockedProductCard(int unlockedCount)
        {
            return unlockedCount < MaxProductSlots;
        }

        private List<CatalogEntry> GetVisibleProductEntries()
        {
            return visibleProductEntries;
        }

        /// <summary>
        /// Adds one of an entry to the cart unless it is unknown or already at its remaining daily
        /// amount; returns whether it was added so a held button knows when to stop.
        /// </summary>
        private bool AddCartItem(string key, bool showLimitMessage = true, bool playSound = true)
        {
            if (!entriesByKey.TryGetValue(key, out CatalogEntry? entry))
                return false;

            int current = cart.TryGetValue(key, out int amount) ? amount : 0;
            // The cart cannot exceed RemainingToday; an entry with RemainingToday 0 can never be
            // added.
            if (current >= entry.RemainingToday)
            {
                if (showLimitMessage)
                {
                    Game1.playSound("cancel");
                    // Registry entries can supply a specific unavailable message; every other case
                    // shows the daily limit message.
                    string messageKey = GetEntryUnavailableMessageKey(entry) ?? "purchase_app.daily_limit_reached";
                    Game1.addHUDMessage(new HUDMessage(I18n.Get(messageKey), 3));
                }
                return false;
            }

            cart[key] = current + 1;
            if (playSound)
                Game1.playSound("coin");
            return true;
        }

        private void StopIncreaseHold()
        {
            heldIncreaseTargetName = null;
            nextIncreaseRepeatTick = 0;
        }

        /// <summary>
        /// Removes one of an entry; keys not in the cart are ignored without a sound, and a
        /// quantity of 1 removes the key.
        /// </summary>
        private void RemoveCartItem(string key)
        {
            if (!cart.TryGetValue(key, out int amount))
                return;

            if (amount <= 1)
                cart.Remove(key);
            else
                cart[key] = amount - 1;
            Game1.playSound("drumkit6");
        }

        /// <summary>
        /// Moves the cart scroll one step in delta's direction, clamped; the sound plays even when
        /// already at an end.
        /// </summary>
        private void ChangeBillPage(int delta)
        {
            SetBillScroll(billScrollPixels + (delta * ScrollStepPixels));
            Game1.playSound("shwip");
        }

        /// <summary>
        /// Sends each cart row to the store purchase call matching its kind, then clears the cart,
        /// saves, and reloads the catalog whether or not anything went through.
        /// </summary>
        private void SubmitOrder()
        {
            // Iterates a copy of the rows, taken before the cart and catalog are cleared and
            // rebuilt below.
            List<(CatalogEntry Entry, int Quantity)> rows = GetCartRows().ToList();
            if (rows.Count == 0)
            {
                Game1.addHUDMessage(new HUDMessage(I18n.Get("purchase_app.empty_cart"), 3));
                return;
            }

            int submitted = 0;
            string? failureKey = null;
            foreach ((CatalogEntry entry, int quantity) in rows)
            {
                // Each purchase call returns a package count; an entry whose kind is missing its
                // matching data counts 0.
                int packages = entry.Kind switch
                {
                    CatalogEntryKind.Stock when entry.StockItem is not null => services.Store.PurchaseStockPackage(
                        entry.StockItem,
                        quantity,
                        entry.UnitCost,
                        entry.MarketPrice,
                        entry.SupplierId,
                        entry.ValueTagIds),
                    CatalogEntryKind.Registry when !string.IsNullOrWhiteSpace(entry.RegistryItemId) =>
                        services.Store.PurchaseRegistryPackage(entry.RegistryItemId, quantity, entry.UnitCost, entry.SupplierId, entry.DisplayName),
                    CatalogEntryKind.Shelf when entry.Shelf is not null => services.Store.PurchaseFixture(
                        entry.Shelf,
                        quantity,
                        entry.UnitCost,
                        entry.SupplierId),
                    _ => 0,
                };

                submitted += packages;
                // Keeps only the first failure reason any entry reports; a later null does not
                // erase it.
                if (packages <= 0)
                    failureKey ??= GetEntryUnavailableMessageKey(entry);
            }

            // The cart is cleared even when every purchase failed, so failed items must be added
            // again.
            cart.Clear();
            billScrollPixels = 0;
            services.Save.Save();
            // Reloads entries so remaining daily amounts reflect the purchases; receiveLeftClick
            // then rebuilds the derived lists.
            RefreshCatalog();
            if (submitted > 0)
            {
                Game1.playSound("newRecipe");
                // The message shows the total package count across all rows, not the number of
                // rows.
                Game1.addHUDMessage(new HUDMessage(I18n.Get("purchase_app.order_submitted", new { count = submitted }), 2));
            }
            else
            {
                Game1.playSound("cancel");
                Game1.addHUDMessage(new HUDMessage(I18n.Get(failureKey ?? "purchase_app.daily_limit_reached"), 3));
            }
        }

        private int GetCartTotal()
        {
            return cartTotal;
        }

        private List<(CatalogEntry Entry, int Quantity)> GetCartRows()
        {
            return cartRows;
        }

        /// <summary>
        /// Turns one supplier slot into an entry, or returns null when the slot's item cannot be
        /// resolved, which makes RefreshCatalog skip it.
        /// </summary>
        private CatalogEntry? CreateCatalogEntry(SupplierShopDef shop, SupplierShopSlotDef slot, int index)
        {
            string key = $"{shop.Id}:{index}";
            if (slot.ItemId.StartsWith("registry:", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix is passed to ItemRegistry.Create; an id the game
                // does not know yields null and the slot is skipped.
                string registryItemId = slot.ItemId["registry:".Length..];
                Item? displayItem = ItemRegistry.Create(registryItemId, allowNull: true);
                if (displayItem is null)
                    return null;

                int registryDailyLimit = services.Store.GetSupplierSlotDailyLimit(slot);
                int registryPurchased = services.Store.GetSupplierDailyPurchasedCount(shop.Id, registryItemId);
                // Remaining is limit minus purchases, never below zero: a limit of 5 with 7 bought
                // gives 0.
                int registryRemaining = Math.Max(0, registryDailyLimit - registryPurchased);
                // When the store reports an immediate service unavailable message for the item,
                // nothing remaining is allowed today.
                if (services.Store.GetImmediateSupplierServiceUnavailableMessageKey(registryItemId) is not null)
                    registryRemaining = 0;
                return new CatalogEntry(
                    key,
                    shop.Id,
                    CatalogEntryKind.Registry,
                    displayItem,
                    displayItem.DisplayName,
                    displayItem.getDescription(),
                    Math.Max(1, slot.UnitCost),
                    Math.Max(1, slot.MarketPrice > 0 ? slot.MarketPrice : slot.UnitCost),
                    registryDailyLimit,
                    registryPurchased,
                    registryRemaining,
                    Array.Empty<string>(),
                    null,
                    registryItemId,
                    null);
            }

            if (slot.ItemId.StartsWith("shelf:", StringComparison.OrdinalIgnoreCase))
            {
                string shelfId = slot.ItemId["shelf:".Length..];
                // Skipped when the shelf id is unknown or has no big craftable to show.
                if (!services.Data.Shelves.TryGetValue(shelfId, out ShelfDef? shelf) || string.IsNullOrWhiteSpace(shelf.BigCraftableId))
                    return null;

                // Builds a big craftable object from the shelf's id, used only for its icon and
                // tooltip.
                Item displayItem = new StardewValley.Object(Vector2.Zero, shelf.BigCraftableId);
                int shelfDailyLimit = services.Store.GetSupplierSlotDailyLimit(slot);
                int shelfPurchased = services.Store.GetSupplierDailyPurchasedCount(shop.Id, shelf.Id);
                // Uses the shelf's effect text when one is set, otherwise its name.
                string shelfDescription = string.IsNullOrWhiteSpace(shelf.EffectDescriptionKey)
                    ? I18n.Get(shelf.NameKey)
                    : I18n.Get(shelf.EffectDescriptionKey);
                return new CatalogEntry(
                    key,
                    shop.Id,
                    CatalogEntryKind.Shelf,
                    displayItem,
                    I18n.Get(shelf.NameKey),
                    shelfDescription,
                    Math.Max(1, slot.UnitCost),
                    Math.Max(1, slot.MarketPrice > 0 ? slot.MarketPrice : slot.UnitCost),
                    shelfDailyLimit,
                    shelfPurchased,
                    Math.Max(0, shelfDailyLimit - shelfPurchased),
                    Array.Empty<string>(),
                    null,
                    "",
                    shelf);
            }

            // Anything without a recognised prefix must resolve as a store item, or the slot is
            // skipped.
            if (!services.Store.TryResolveStockItemDef(slot.ItemId, out CosItemDef? stockItem) || stockItem is null)
                return null;

            // For stock items the store quote supplies price, market price and daily counts
            // instead of the slot's raw values.
            SupplierPriceQuote quote = services.Store.GetSupplierPriceQuote(shop, slot, stockItem);
            if (!services.Store.TryCreateDisplayItem(stockItem, out Item? stockDisplayItem) || stockDisplayItem is null)
                return null;

            return new CatalogEntry(
                key,
                shop.Id,
                CatalogEntryKind.Stock,
                stockDisplayItem,
                services.Store.GetItemDisplayName(stockItem),
                services.Store.GetItemDescription(stockItem),
                quote.UnitCost,
                quote.MarketPrice,
                quote.DailyLimit,
                quote.PurchasedToday,
                quote.RemainingToday,
                services.Store.GetSupplierSlotValueTagIds(shop, slot, stockItem),
                stockItem,
                "",
                null);
        }

        /// <summary>
        /// Only Registry entries with an item id can report a specific unavailable message; all
        /// others return null so callers fall back to the daily limit message.
        /// </summary>
        private string? GetEntryUnavailableMessageKey(CatalogEntry entry)
        {
            return entry.Kind == CatalogEntryKind.Registry && !string.IsNullOrWhiteSpace(entry.RegistryItemId)
                ? services.Store.GetImmediateSupplierServiceUnavailableMessageKey(entry.RegistryItemId)
                : null;
        }

        /// <summary>
        /// Draws text centred in a raw rectangle; with clipRaw set, text not wholly inside it is
        /// skipped rather than cut, so it vanishes as soon as any part scrolls out.
        /// </summary>
        private void DrawCenteredText(
            SpriteBatch b,
            Rectangle background,
            string text,
            Rectangle rawRect,
            SpriteFont font,
            float baseScale,
            Color color,
            Rectangle? clipRaw = null)
        {
            if (clipRaw.HasValue && !ContainsWhole(clipRaw.Value, rawRect))
                return;

            Rectangle destination = ScaleFromBackground(background, rawRect);
            // Passes the base scale and 0.45 to UiText.DrawBounded along with the area and
            // alignment.
            UiText.DrawBounded(b, font, text, destination, color, baseScale, 0.45f, UiTextAlignment.Center, UiTextVerticalAlignment.Center);
        }

        /// <summary>
        /// Same whole-or-nothing clipping as DrawCenteredText, but text sits on the bottom edge of
        /// the area.
        /// </summary>
        private void DrawBottomCenteredText(
            SpriteBatch b,
            Rectangle background,
            string text,
            Rectangle rawRect,
            SpriteFont font,
            float baseScale,
            Color color,
            Rectangle? clipRaw = null)
        {
            if (clipRaw.HasValue && !ContainsWhole(clipRaw.Value, rawRect))
                return;

            Rectangle destination = ScaleFromBackground(background, rawRect);
            UiText.DrawBounded(b, font, text, destination, color, baseScale, 0.45f, UiTextAlignment.Center, UiTextVerticalAlignment.Bottom);
        }

        /// <summary>
        /// Same whole-or-nothing clipping, with text on the bottom-left of the area, as used for
        /// cart row names.
        /// </summary>
        private void DrawBottomLeftText(
            SpriteBatch b,
            Rectangle background,
            string text,
            Rectangle rawRect,
            SpriteFont font,
            float baseScale,
            Color color,
            Rectangle? clipRaw = null)
        {
            if (clipRaw.HasValue && !ContainsWhole(clipRaw.Value, rawRect))
                return;

            Rectangle destination = ScaleFromBackground(background, rawRect);
            UiText.DrawBounded(b, font, text, destination, color, baseScale, 0.45f, UiTextAlignment.Left, UiTextVerticalAlignment.Bottom);
        }

        /// <summary>
        /// Converts inclusive corners to x, y, width, height: (13, 30, 39, 36) becomes 27 wide and
        /// 7 high.
        /// </summary>
        private static Rectangle FromInclusive(int left, int top, int right, int bottom)
        {
            return new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }

        /// <summary>
        /// Moves a card- or row-relative rectangle into raw background coordinates, keeping its
        /// size.
        /// </summary>
        private static Rectangle OffsetRect(Rectangle origin, Rectangle local)
        {
            return new Rectangle(origin.X + local.X, origin.Y + local.Y, local.Width, local.Height);
        }

        /// <summary>
        /// True only when inner lies fully within outer; Right and Bottom are exclusive edges, so
        /// touching the far edge still counts as inside.
        /// </summary>
        private static bool ContainsWhole(Rectangle outer, Rectangle inner)
        {
            return inner.X >= outer.X
                && inner.Y >= outer.Y
                && inner.Right <= outer.Right
                && inner.Bottom <= outer.Bottom;
        }
    }
}
