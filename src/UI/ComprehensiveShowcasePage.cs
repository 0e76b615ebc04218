/*
 * Draws a page that pairs a paged grid of promotion window cards with a scrollable view of the
 * local player's backpack, and handles its clicks, drags and wheel input. Layout rectangles are
 * kept in source-texture pixels; Rebuild multiplies them by PixelScale, offsets them from the root
 * bounds, and fills the visible card and slot lists that both hit testing and drawing read. A
 * click on a backpack slot picks one unit into pickedItem, and a later click on a card hands it to
 * services.Promotions. On a non-main player the picked item is only a copy. Each placed item gets
 * a cached outlined icon texture, rendered off-screen and disposed when its slot is refreshed or
 * ClearCaches runs.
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

/// <summary>
/// Comprehensive showcase page with:
/// - Left: card browsing area (2 columns, 2 rows visible) for promotion window items
/// - Right: player inventory (3 columns, 6 rows visible, scrollbar)
/// </summary>
internal sealed partial class ComprehensiveShowcasePage
{
    /// <summary>
    /// Every layout rectangle below is in source-texture pixels, and Scale and ScaleLocal multiply
    /// them by this factor. For example, CardWidth 56 becomes 224 screen pixels.
    /// </summary>
    private const int PixelScale = 4;

    /// <summary>
    /// Cards show as two columns by two rows. With width 56, height 47 and gap 2, the second column
    /// starts at CardBrowseArea.X + 58 and the second row at CardBrowseArea.Y + 49.
    /// </summary>
    private const int CardColumns = 2;
    private const int VisibleCardRows = 2;
    private const int CardWidth = 56;
    private const int CardHeight = 47;
    private const int CardGap = 2;

    /// <summary>
    /// The backpack view covers 12 rows of 3, which is inventory indices 0 to 35. It shows 6 rows
    /// at a time, so the largest start row is 6. Because the step of 21 is one less than the slot
    /// size of 22, neighbouring slot frames overlap by one pixel.
    /// </summary>
    private const int InventoryColumns = 3;
    private const int InventoryRows = 12;
    private const int VisibleInventoryRows = 6;
    private const int InventorySlotSize = 22;
    private const int InventorySlotStep = 21;

    private static readonly Color CardTextColor = new(150, 66, 4);
    private static readonly Color InnerOutlineColor = new(255, 215, 137);
    private static readonly Color OuterOutlineColor = new(150, 66, 4);
    /// <summary>
    /// FromInclusive treats both corners as inside the rectangle, so this area is 118 by 101
    /// pixels. CardItemArea, CardTextArea and InventoryItemArea are offsets inside a single card or
    /// slot and are applied with ScaleLocal.
    /// </summary>
    private static readonly Rectangle PageBackgroundArea = FromInclusive(60, 60, 177, 160);
    private static readonly Rectangle CardBrowseArea = FromInclusive(61, 61, 176, 158);
    private static readonly Rectangle CardItemArea = FromInclusive(19, 5, 38, 24);
    private static readonly Rectangle CardTextArea = FromInclusive(16, 30, 39, 35);
    private static readonly Rectangle InventoryArea = FromInclusive(191, 38, 254, 164);
    private static readonly Rectangle InventoryItemArea = FromInclusive(3, 3, 18, 18);
    private static readonly Rectangle InventoryScrollbarMiddleArea = FromInclusive(258, 40, 264, 163);

    private readonly ServiceHub services;
    private readonly Texture2D pageBackgroundTexture;
    private readonly Texture2D cardDefaultTexture;
    private readonly Texture2D cardHoverTexture;
    private readonly Texture2D inventorySlotDefaultTexture;
    private readonly Texture2D inventorySlotHoverTexture;
    private readonly TerminalTextureScrollbar inventoryScrollbar;

    /// <summary>
    /// Set only by Rebuild; every screen rectangle below is derived from it.
    /// </summary>
    private Rectangle rootBounds;
    private Rectangle cardBrowseBounds;
    private Rectangle inventoryBounds;

    /// <summary>
    /// cardScrollRow counts card rows of two slots scrolled past. inventoryStartRow is the first
    /// backpack row shown; SetInventoryStartRow keeps it within 0 to 6 and mirrors it into the
    /// scrollbar's Value as a fraction.
    /// </summary>
    private int cardScrollRow;
    private int inventoryStartRow;
    /// <summary>
    /// -1 means nothing is picked. ClearPickedItem resets this, pickedItem and
    /// pickedItemIsRemotePreview together.
    /// </summary>
    private int pickedInventoryIndex = -1;

    private Item? pickedItem;
    /// <summary>
    /// True when pickedItem is a snapshot copy made on a non-main player. In that case the real
    /// unit stays in the backpack until a card placement takes it from the slot.
    /// </summary>
    private bool pickedItemIsRemotePreview;
    private Item? hoverInventoryItem;
    /// <summary>
    /// Both hover fields are reset and filled during Draw and read by DrawOverlay, so the overlay
    /// reflects the most recent Draw pass.
    /// </summary>
    private string hoverEffectText = string.Empty;

    private readonly List<CardView> visibleCards = new();
    private readonly List<InventorySlotView> visibleInventorySlots = new();
    /// <summary>
    /// Keyed case-insensitively so it matches the slot-id comparisons used everywhere else on this
    /// page.
    /// </summary>
    private readonly Dictionary<string, CachedDisplayItem> displayItemCache = new(StringComparer.OrdinalIgnoreCase);

    public ComprehensiveShowcasePage(ServiceHub services)
    {
        this.services = services;

        pageBackgroundTexture = LocalizedUiTexture.Load(services,
            "assets/ui/comprehensive/showcase_background.png");
        cardDefaultTexture = LocalizedUiTexture.Load(services,
            "assets/ui/comprehensive/showcase_card_default.png");
        cardHoverTexture = LocalizedUiTexture.Load(services,
            "assets/ui/comprehensive/showcase_card_hover.png");
        inventorySlotDefaultTexture = LocalizedUiTexture.Load(services,
            "assets/ui/comprehensive/showcase_inventory_slot_default.png");
        inventorySlotHoverTexture = LocalizedUiTexture.Load(services,
            "assets/ui/comprehensive/showcase_inventory_slot_hover.png");

        inventoryScrollbar = new TerminalTextureScrollbar(
            LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_cap.png"),
            LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_middle.png"),
            LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_thumb.png"),
            InventoryScrollbarMiddleArea, PixelScale, false);

        PrimeDisplayItemCache();
    }

    /// <summary>
    /// Recomputes every screen rectangle from a new root. Call it whenever the root moves, because
    /// clicks and drawing use only the stored bounds and view lists.
    /// </summary>
    public void Rebuild(Rectangle rootBounds)
    {
        this.rootBounds = rootBounds;
        cardBrowseBounds = Scale(rootBounds, CardBrowseArea);
        inventoryBounds = Scale(rootBounds, InventoryArea);
        inventoryScrollbar.Rebuild(rootBounds);
        RebuildCardViews();
        RebuildInventoryViews();
    }

    /// <summary>
    /// Tests backpack slots first, then cards, then the scrollbar. It returns true whenever
    /// something was hit, even if the action failed, so the caller treats the click as handled. On
    /// a card, a picked item is placed, otherwise an occupied slot is emptied, otherwise
    /// TryPlaceHeldItem is tried.
    /// </summary>
    public bool ReceiveLeftClick(int x, int y, bool playSound)
    {
        foreach (InventorySlotView slot in visibleInventorySlots)
        {
            if (!slot.Bounds.Contains(x, y))
                continue;

            bool success = PickInventoryItem(slot.InventoryIndex);
            if (playSound)
                Game1.playSound(success ? "dwop" : "cancel");
            return true;
        }

        foreach (CardView card in visibleCards)
        {
            if (!card.Bounds.Contains(x, y))
                continue;

            // Slot state is looked up by id on every click because the card view stores only the
            // id.
            PromotionWindowSlotState? slot = services.Promotions.GetSlots()
                .FirstOrDefault(candidate => candidate.SlotId.Equals(card.SlotId, StringComparison.OrdinalIgnoreCase));
            bool success;
            if (pickedItem is not null)
            {
                // A farmhand's picked item is only a preview: the unit is taken from its backpack slot.
                success = pickedItemIsRemotePreview
                    ? services.Promotions.TryPlaceItemFromPlayerSlot(card.SlotId, Game1.player, pickedInventoryIndex, out _)
                    : services.Promotions.TryPlacePickedItem(card.SlotId, pickedItem);
                if (success)
                    ClearPickedItem();
            }
            else if (slot?.PlacedItem is not null)
            {
                success = services.Promotions.TryTakeItem(card.SlotId);
            }
            else
            {
                success = services.Promotions.TryPlaceHeldItem(card.SlotId);
            }

            // Rebuilds this card's icon right away so the next Draw matches the slot's new
            // contents.
            if (success)
                RefreshDisplayItemCache(card.SlotId);
            if (playSound)
                Game1.playSound(success ? "Ship" : "cancel");
            return true;
        }

        if (inventoryScrollbar.TryBeginDrag(x, y))
        {
            SyncInventoryRowFromScrollbar();
            if (playSound)
                Game1.playSound("shwip");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Acts only while a scrollbar drag that started in ReceiveLeftClick is active. The start row
    /// is re-rounded from the scrollbar position on every move.
    /// </summary>
    public void LeftClickHeld(int y)
    {
        if (!inventoryScrollbar.IsDragging)
            return;

        inventoryScrollbar.DragTo(y);
        SyncInventoryRowFromScrollbar();
    }

    public void ReleaseLeftClick()
    {
        if (!inventoryScrollbar.IsDragging)
            return;

        inventoryScrollbar.EndDrag();
        SyncInventoryRowFromScrollbar();
        // Writing the row back snaps the thumb to an exact row. For example, Value 0.55 gives
        // round(3.3) = 3, which writes Value back as 0.5.
        SetInventoryStartRow(inventoryStartRow);
    }

    public bool ReceiveScrollWheel(int direction, Point mouse)
    {
        // A negative wheel direction moves forward by one row; any other value moves back.
        int delta = direction < 0 ? 1 : -1;

        if (cardBrowseBounds.Contains(mouse))
        {
            int previousCardRow = cardScrollRow;
            int slotCount = services.Promotions.GetSlots().Count;
            // Rounds up so a half-filled last row counts. For example, 7 slots give 4 rows, so the
            // largest scroll row is 2. Math.Max keeps the bound at 0 when there are two rows or
            // fewer, which disables scrolling.
            int totalRows = (int)MathF.Ceiling(slotCount / (float)CardColumns);
            cardScrollRow = Math.Clamp(cardScrollRow + delta, 0, Math.Max(0, totalRows - VisibleCardRows));
            if (previousCardRow != cardScrollRow)
            {
                RebuildCardViews();
                Game1.playSound("shwip");
            }

            // Returns true even when the row did not change, so the wheel is consumed over the
            // card area.
            return true;
        }

        // The wheel also scrolls the backpack when the cursor is over the scrollbar, which lies
        // outside inventoryBounds.
        if (inventoryBounds.Contains(mouse) || inventoryScrollbar.Contains(mouse.X, mouse.Y))
        {
            int previousInventoryRow = inventoryStartRow;
            SetInventoryStartRow(inventoryStartRow + delta);
            if (previousInventoryRow != inventoryStartRow)
                Game1.playSound("shwip");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Supplies two scroll areas, cards first and then the backpack. Each pairs a can-scroll
    /// predicate with a scroll action for the button control. Both reuse the same clamping as the
    /// wheel but play no sound.
    /// </summary>
    public CinderboxTerminalScrollButtons.Target[] GetCinderboxScrollTargets()
    {
        return new[]
        {
            new CinderboxTerminalScrollButtons.Target(cardBrowseBounds, CanScrollCardsByButton, ScrollCardsByButton),
            new CinderboxTerminalScrollButtons.Target(inventoryBounds, CanScrollInventoryByButton, ScrollInventoryByButton)
        };
    }

    /// <summary>
    /// Uses the same row arithmetic as ReceiveScrollWheel. A negative direction asks about
    /// scrolling back and any other value about scrolling forward.
    /// </summary>
    private bool CanScrollCardsByButton(int direction)
    {
        int slotCount = services.Promotions.GetSlots().Count;
        int totalRows = (int)MathF.Ceiling(slotCount / (float)CardColumns);
        int maxRow = Math.Max(0, totalRows - VisibleCardRows);
        return direction < 0 ? cardScrollRow > 0 : cardScrollRow < maxRow;
    }

    private bool ScrollCardsByButton(int direction)
    {
        int slotCount = services.Promotions.GetSlots().Count;
        int totalRows = (int)MathF.Ceiling(slotCount / (float)CardColumns);
        int maxRow = Math.Max(0, totalRows - VisibleCardRows);
        int previousCardRow = cardScrollRow;
        cardScrollRow = Math.Clamp(cardScrollRow + direction, 0, maxRow);
        if (previousCardRow != cardScrollRow)
            RebuildCardViews();
        // Reports whether the row actually moved, so the caller can tell a clamped request from a
        // real scroll.
        return previousCardRow != cardScrollRow;
    }

    /// <summary>
    /// The backpack has a fixed 12 rows, so the largest start row here is always 6.
    /// </summary>
    private bool CanScrollInventoryByButton(int direction)
    {
        int maxStartRow = Math.Max(0, InventoryRows - VisibleInventoryRows);
        return direction < 0 ? inventoryStartRow > 0 : inventoryStartRow < maxStartRow;
    }

    private bool ScrollInventoryByButton(int direction)
    {
        int previousInventoryRow = inventoryStartRow;
        SetInventoryStartRow(inventoryStartRow + direction);
        return previousInventoryRow != inventoryStartRow;
    }

    public void Draw(SpriteBatch b, Point mouse)
    {
        b.Draw(pageBackgroundTexture, Scale(rootBounds, PageBackgroundArea), Color.White);

        // Cleared each frame so the overlay shows only what is hovered now.
        hoverEffectText = string.Empty;
        hoverInventoryItem = null;

        foreach (CardView card in visibleCards)
        {
            bool hover = card.Bounds.Contains(mouse);
            // Hit testing uses the unanimated card.Bounds. The animated rectangle may have a
            // different size and position, so the item and text rectangles are remapped with
            // TransformChild to follow it.
            Rectangle renderedCard =
                UiMotion.AnimateBounds(this, card.Bounds, hover, 1.018F, 0.985F);
            Rectangle renderedItem = TransformChild(card.Bounds, renderedCard, card.ItemBounds);
            Rectangle renderedText = TransformChild(card.Bounds, renderedCard, card.TextBounds);

            b.Draw(hover ? cardHoverTexture : cardDefaultTexture, renderedCard, Color.White);

            // Looked up each frame. A card whose slot is missing draws only its frame, and one
            // without a definition draws no name and sets no effect text.
            PromotionWindowSlotState? slot = services.Promotions.GetSlots()
                .FirstOrDefault(candidate => candidate.SlotId.Equals(card.SlotId, StringComparison.OrdinalIgnoreCase));
            PromotionSlotDef? slotDef = services.Promotions.GetSlotDef(card.SlotId);

            if (slot is not null)
            {
                Texture2D? texture = GetDisplayTexture(slot);
                if (texture is not null)
                    b.Draw(texture, renderedItem, Color.White);
            }

            if (slotDef is not null)
            {
                DrawFittedCenteredText(
                    b,
                    I18n.Get(slotDef.NameKey),
                    renderedText,
                    CardTextColor,
                    maxScale: 0.82F,
                    minScale: 0.5F);

                if (hover)
                    hoverEffectText = I18n.Get(slotDef.EffectKey);
            }
        }

        foreach (InventorySlotView slot in visibleInventorySlots)
        {
            bool hover = slot.Bounds.Contains(mouse);
            Rectangle renderedSlot =
                UiMotion.AnimateBounds(this, slot.Bounds, hover, 1.025F, 0.98F);
            Rectangle renderedItem = TransformChild(slot.Bounds, renderedSlot, slot.ItemBounds);
            b.Draw(hover ? inventorySlotHoverTexture : inventorySlotDefaultTexture, renderedSlot, Color.White);

            Item? item = GetInventoryItem(slot.InventoryIndex);
            if (item is null)
                continue;

            // The scale is the ratio of the animated item width to its base width, so the icon
            // grows and shrinks with the hover animation. Stack counts are hidden in the grid.
            item.drawInMenu(
                spriteBatch: b,
                location: new Vector2(renderedItem.X, renderedItem.Y),
                scaleSize: renderedItem.Width / (float)Math.Max(1, slot.ItemBounds.Width),
                transparency: 1F,
                layerDepth: 0.92F,
                drawStackNumber: StackDrawType.Hide,
                color: Color.White,
                drawShadow: true);

            // No item tooltip is offered while an item is being carried.
            if (hover && pickedItem is null)
                hoverInventoryItem = item;
        }

        inventoryScrollbar.Draw(b);
    }

    /// <summary>
    /// A card's effect text takes precedence over the backpack tooltip. The carried item is drawn
    /// last, 32 pixels up and left of the cursor, with its stack count.
    /// </summary>
    public void DrawOverlay(SpriteBatch b, Point mouse)
    {
        if (!string.IsNullOrWhiteSpace(hoverEffectText))
        {
            IClickableMenu.drawHoverText(b, hoverEffectText, Game1.smallFont);
        }
        else if (hoverInventoryItem is not null)
        {
            IClickableMenu.drawToolTip(
                b,
                hoverInventoryItem.getDescription(),
                hoverInventoryItem.DisplayName,
                hoverInventoryItem,
                false);
        }

        if (pickedItem is not null)
        {
            pickedItem.drawInMenu(
                spriteBatch: b,
                location: new Vector2(mouse.X - 32, mouse.Y - 32),
                scaleSize: 1F,
                transparency: 0.9F,
                layerDepth: 0.99F,
                drawStackNumber: StackDrawType.Draw,
                color: Color.White,
                drawShadow: true);
        }
    }

    /// <summary>
    /// A remote preview is simply dropped, because no unit was removed for it. A real item is
    /// cleared from the page before going back into the backpack. Anything that does not fit is
    /// logged and dropped as debris at the player, but only if a current location exists.
    /// </summary>
    public void ReturnPickedItem()
    {
        if (pickedItem is null || Game1.player is null)
            return;

        if (pickedItemIsRemotePreview)
        {
            ClearPickedItem();
            return;
        }

        Item returnedItem = pickedItem;
        ClearPickedItem();
        Item? remainder = Game1.player.addItemToInventory(returnedItem);
        if (remainder is not null)
        {
            services.Monitor.Log("COS comprehensive showcase could not return its picked item to inventory; creating vanilla debris.",
                StardewModdingAPI.LogLevel.Warn);
            if (Game1.currentLocation is not null)
                Game1.createItemDebris(remainder, Game1.player.Position, Game1.player.FacingDirection, Game1.currentLocation);
        }
    }

    /// <summary>
    /// Disposes every cached texture. The cache then refills lazily as GetDisplayTexture finds
    /// entries missing.
    /// </summary>
    public void ClearCaches()
    {
        foreach (CachedDisplayItem cached in displayItemCache.Values)
            cached.Texture?.Dispose();

        displayItemCache.Clear();
    }

    /// <summary>
    /// Clicking the slot the pick came from tries to put it back there. Clicking any other slot
    /// first returns the current pick through ReturnPickedItem and then picks from the new slot. An
    /// empty slot yields false.
    /// </summary>
    private bool PickInventoryItem(int inventoryIndex)
    {
        if (pickedItem is not null)
        {
            if (inventoryIndex == pickedInventoryIndex)
                return ReturnPickedItemToSourceSlot();

            ReturnPickedItem();
        }

        Item? source = GetInventoryItem(inventoryIndex);
        if (source is null)
            return false;

        // A non-main player builds an exact snapshot copy of the item with a stack of 1 and leaves
        // the backpack untouched.
        if (!StardewModdingAPI.Context.IsMainPlayer)
        {
            StorageBagVariantSnapshot snapshot = services.Store.CaptureExactItemSnapshot(source);
            Item? remoteReferenceItem = services.Store.CreateExactItemSnapshotItem(snapshot);
            if (remoteReferenceItem is null)
                return false;

            remoteReferenceItem.Stack = 1;
            pickedItem = remoteReferenceItem;
            pickedInventoryIndex = inventoryIndex;
            pickedItemIsRemotePreview = true;
            return true;
        }

        // The main player splits one unit off the real stack. If that empties the stack and the
        // slot still holds the same object, the slot is cleared. For example, a stack of 1 drops
        // to 0 and the slot becomes null.
        Item? split = services.Store.SplitPrefix(source, 1);
        if (split is null)
            return false;

        if (source.Stack <= 0 && Game1.player is not null &&
            inventoryIndex >= 0 && inventoryIndex < Game1.player.Items.Count &&
            ReferenceEquals(Game1.player.Items[inventoryIndex], source))
        {
            Game1.player.Items[inventoryIndex] = null;
        }

        split.Stack = 1;
        pickedItem = split;
        pickedInventoryIndex = inventoryIndex;
        pickedItemIsRemotePreview = false;
        return true;
    }

    /// <summary>
    /// Returns true only when the picked item has fully left the page. An empty source slot takes
    /// it directly, and a stackable item merges into it. A different, unstackable item leaves the
    /// pick in hand and returns false.
    /// </summary>
    private bool ReturnPickedItemToSourceSlot()
    {
        if (pickedItem is null || Game1.player is null)
            return false;

        if (pickedItemIsRemotePreview)
        {
            ClearPickedItem();
            return true;
        }

        int sourceIndex = pickedInventoryIndex;
        if (sourceIndex < 0 || sourceIndex >= Game1.player.Items.Count)
            return false;

        Item returnedItem = pickedItem;
        Item? current = Game1.player.Items[sourceIndex];
        if (current is null)
        {
            Game1.player.Items[sourceIndex] = returnedItem;
            ClearPickedItem();
            return true;
        }

        if (!current.canStackWith(returnedItem))
            return false;

        // addToStack returns the count that did not fit. That count stays picked, and the method
        // reports failure.
        int remainder = current.addToStack(returnedItem);
        if (remainder > 0)
        {
            returnedItem.Stack = remainder;
            return false;
        }

        ClearPickedItem();
        return true;
    }

    private void ClearPickedItem()
    {
        pickedItem = null;
        pickedInventoryIndex = -1;
        pickedItemIsRemotePreview = false;
    }

    /// <summary>
    /// Builds icons up front for every slot that already holds an item.
    /// </summary>
    private void PrimeDisplayItemCache()
    {
        foreach (PromotionWindowSlotState slot in services.Promotions.GetSlots())
            RefreshDisplayItemCache(slot.SlotId);
    }

    /// <summary>
    /// The old texture is disposed before the entry is replaced. An empty slot ends with no entry.
    /// The entry keeps the PlacedItem reference so GetDisplayTexture can detect a replacement, and
    /// it may hold a null texture when the display item or the rendering failed.
    /// </summary>
    private void RefreshDisplayItemCache(string slotId)
    {
        if (displayItemCache.Remove(slotId, out CachedDisplayItem old))
            old.Texture?.Dispose();

        PromotionWindowSlotState? slot = services.Promotions.GetSlots()
            .FirstOrDefault(candidate => candidate.SlotId.Equals(slotId, StringComparison.OrdinalIgnoreCase));
        if (slot?.PlacedItem is null)
            return;

        Item? displayItem = services.Promotions.CreateDisplayItem(slot.PlacedItem);
        Texture2D? outlined = displayItem is null ? null : CreateOutlinedItemTexture(displayItem);
        displayItemCache[slot.SlotId] = new CachedDisplayItem(slot.PlacedItem, outlined);
    }

    /// <summary>
    /// A cache entry counts as a hit only if it holds the very same PlacedItem object. Otherwise
    /// the slot is rebuilt once and checked again. Empty slots have no entry, so each draw of one
    /// runs a refresh that finds nothing and returns null. A cached null texture is returned
    /// without a retry.
    /// </summary>
    private Texture2D? GetDisplayTexture(PromotionWindowSlotState slot)
    {
        if (displayItemCache.TryGetValue(slot.SlotId, out CachedDisplayItem cached) &&
            ReferenceEquals(cached.Snapshot, slot.PlacedItem))
        {
            return cached.Texture;
        }

        RefreshDisplayItemCache(slot.SlotId);
        return displayItemCache.TryGetValue(slot.SlotId, out cached) &&
            ReferenceEquals(cached.Snapshot, slot.PlacedItem)
            ? cached.Texture
            : null;
    }

    private readonly record struct CachedDisplayItem(
        PromotionalItemSnapshot Snapshot,
        Texture2D? Texture);

    /// <summary>
    /// The first slot shown is cardScrollRow times 2, and up to four follow. For example, row 1
    /// with 5 slots shows slots 2, 3 and 4, leaving the fourth card position empty.
    /// </summary>
    private void RebuildCardViews()
    {
        visibleCards.Clear();

        IReadOnlyList<PromotionWindowSlotState> slots = services.Promotions.GetSlots();
        int firstIndex = cardScrollRow * CardColumns;
        int visibleCount = CardColumns * VisibleCardRows;

        for (int visibleIndex = 0; visibleIndex < visibleCount && firstIndex + visibleIndex < slots.Count; visibleIndex++)
        {
            int visibleColumn = visibleIndex % CardColumns;
            int visibleRow = visibleIndex / CardColumns;

            Rectangle localBounds = new(
                CardBrowseArea.X + visibleColumn * (CardWidth + CardGap),
                CardBrowseArea.Y + visibleRow * (CardHeight + CardGap),
                CardWidth,
                CardHeight);

            Rectangle bounds = Scale(rootBounds, localBounds);
            visibleCards.Add(new CardView(
                SlotId: slots[firstIndex + visibleIndex].SlotId,
                Bounds: bounds,
                ItemBounds: ScaleLocal(bounds, CardItemArea),
                TextBounds: ScaleLocal(bounds, CardTextArea)));
        }
    }

    /// <summary>
    /// Always builds 18 slot views, whatever the backpack size. For example, start row 2 at view
    /// row 0, column 1 maps to index 7. Indices past Items.Count draw an empty frame, and clicks on
    /// them fail.
    /// </summary>
    private void RebuildInventoryViews()
    {
        visibleInventorySlots.Clear();

        for (int row = 0; row < VisibleInventoryRows; row++)
        {
            for (int column = 0; column < InventoryColumns; column++)
            {
                int inventoryIndex = (inventoryStartRow + row) * InventoryColumns + column;
                Rectangle localBounds = new(
                    InventoryArea.X + column * InventorySlotStep,
                    InventoryArea.Y + row * InventorySlotStep,
                    InventorySlotSize,
                    InventorySlotSize);

                Rectangle bounds = Scale(rootBounds, localBounds);
                visibleInventorySlots.Add(new InventorySlotView(
                    InventoryIndex: inventoryIndex,
                    Bounds: bounds,
                    ItemBounds: ScaleLocal(bounds, InventoryItemArea)));
            }
        }
    }

    /// <summary>
    /// Turns the scrollbar's 0 to 1 Value into a row by multiplying by 6 and rounding.
    /// </summary>
    private void SyncInventoryRowFromScrollbar()
    {
        int maxStartRow = Math.Max(0, InventoryRows - VisibleInventoryRows);
        inventoryStartRow = (int)MathF.Round(inventoryScrollbar.Value * maxStartRow);
        RebuildInventoryViews();
    }

    /// <summary>
    /// Clamps the row and writes the matching fraction back to the scrollbar. The division is
    /// guarded for the case of no scroll range.
    /// </summary>
    private void SetInventoryStartRow(int value)
    {
        int maxStartRow = Math.Max(0, InventoryRows - VisibleInventoryRows);
        inventoryStartRow = Math.Clamp(value, 0, maxStartRow);
        inventoryScrollbar.Value = maxStartRow <= 0 ? 0F : inventoryStartRow / (float)maxStartRow;
        RebuildInventoryViews();
    }

    private static Item? GetInventoryItem(int index)
    {
        return Game1.player is null || index < 0 || index >= Game1.player.Items.Count
            ? null
            : Game1.player.Items[index];
    }

    /// <summary>
    /// Draws the item into a 64 by 64 render target and reads the pixels back. It then reduces them
    /// to 16 by 16, pads 2 pixels on each side to 20 by 20, and adds two outline rings. Any
    /// exception is logged and yields null. The previous render targets are restored in all cases.
    /// </summary>
    private Texture2D? CreateOutlinedItemTexture(Item item)
    {
        GraphicsDevice device = Game1.graphics.GraphicsDevice;
        RenderTargetBinding[] previousTargets = device.GetRenderTargets();

        try
        {
            using RenderTarget2D target = new(device, 64, 64);
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);

            using (SpriteBatch itemBatch = new(device))
            {
                itemBatch.Begin(sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend,
                    samplerState: SamplerState.PointClamp);
                item.drawInMenu(itemBatch, Vector2.Zero, 1F, 1F, 0.92F, StackDrawType.Draw, Color.White, false);
                itemBatch.End();
            }

            // Targets are restored as soon as drawing ends; the finally block restores them again
            // if anything threw earlier.
            device.SetRenderTargets(previousTargets);

            Color[] renderedPixels = new Color[64 * 64];
            target.GetData(renderedPixels);

            // 16 is 64 divided by PixelScale. The 2-pixel margin on each side holds the inner and
            // outer outline rings.
            const int width = 16;
            const int height = 16;
            const int outputWidth = width + 4;
            const int outputHeight = height + 4;

            bool[] itemMask = new bool[outputWidth * outputHeight];
            Color[] itemPixels = new Color[outputWidth * outputHeight];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color source = SampleSourcePixel(renderedPixels, 64, x, y);
                    if (source.A == 0)
                        continue;

                    int outputX = x + 2;
                    int outputY = y + 2;
                    int index = outputY * outputWidth + outputX;
                    itemMask[index] = true;
                    itemPixels[index] = source;
                }
            }

            // Each dilation grows the mask by one pixel, diagonals included. The inner mask is
            // therefore a one-pixel ring around the item plus the item, and the outer mask adds
            // one more ring.
            bool[] innerMask = DilateMask(itemMask, outputWidth, outputHeight);
            bool[] outerMask = DilateMask(innerMask, outputWidth, outputHeight);
            Color[] outputPixels = new Color[outputWidth * outputHeight];
            // Writes the outer color first, then overwrites it with the inner color, then with the
            // item's own pixels. Pixels in no mask keep the default fully transparent color.
            for (int i = 0; i < outputPixels.Length; i++)
            {
                if (outerMask[i])
                    outputPixels[i] = OuterOutlineColor;
                if (innerMask[i])
                    outputPixels[i] = InnerOutlineColor;
                if (itemMask[i])
                    outputPixels[i] = itemPixels[i];
            }

            Texture2D texture = new(device, outputWidth, outputHeight);
            texture.SetData(outputPixels);
            return texture;
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS comprehensive showcase could not build an outlined item icon: {ex}",
                StardewModdingAPI.LogLevel.Warn);
            return null;
        }
        finally
        {
            device.SetRenderTargets(previousTargets);
        }
    }

    /// <summary>
    /// Prefers the pixel at offset (2,2) in each 4 by 4 block. If that pixel is transparent, it
    /// takes the most opaque pixel in the block, so thin features off the centre survive. A fully
    /// transparent block returns alpha 0, which the caller skips.
    /// </summary>
    private static Color SampleSourcePixel(Color[] renderedPixels, int renderedSize, int sourceX, int sourceY)
    {
        int left = sourceX * PixelScale;
        int top = sourceY * PixelScale;
        Color strongest = renderedPixels[(top + 2) * renderedSize + left + 2];
        if (strongest.A > 0)
            return strongest;

        for (int y = 0; y < PixelScale; y++)
        {
            for (int x = 0; x < PixelScale; x++)
            {
                Color color = renderedPixels[(top + y) * renderedSize + left + x];
                if (color.A > strongest.A)
                    strongest = color;
            }
        }

        return strongest;
    }

    /// <summary>
    /// Reads only from source and writes to a clone, so one call grows the mask by exactly one
    /// pixel. Neighbours outside the grid are skipped.
    /// </summary>
    private static bool[] DilateMask(bool[] source, int width, int height)
    {
        bool[] output = (bool[])source.Clone();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!source[y * width + x])
                    continue;

                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    int sampleY = y + offsetY;
                    if (sampleY < 0 || sampleY >= height)
                        continue;

                    for (int offsetX = -1; offsetX <= 1; offsetX++)
                    {
                        int sampleX = x + offsetX;
                        if (sampleX < 0 || sampleX >= width)
                            continue;

                        output[sampleY * width + sampleX] = true;
                    }
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Offsets from the page root. For example, CardBrowseArea (61,61,116,98) lands at root plus
    /// (244,244) with size 464 by 392.
    /// </summary>
    private static Rectangle Scale(Rectangle rootBounds, Rectangle source)
    {
        return new Rectangle(
            rootBounds.X + source.X * PixelScale,
            rootBounds.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    /// <summary>
    /// Same formula as Scale, but relative to a card or slot. CardItemArea (19,5,20,20) inside a
    /// card at (X,Y) becomes (X+76, Y+20, 80, 80).
    /// </summary>
    private static Rectangle ScaleLocal(Rectangle parent, Rectangle source)
    {
        return new Rectangle(
            parent.X + source.X * PixelScale,
            parent.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    /// <summary>
    /// Keeps a child's offset and size proportional when its parent is redrawn at another size. For
    /// example, if a 224-wide card is drawn 228 wide, the scale is about 1.018, so an offset of 76
    /// becomes 77 and a width of 80 becomes 81. Sizes never drop below 1.
    /// </summary>
    private static Rectangle TransformChild(Rectangle sourceParent, Rectangle destinationParent, Rectangle child)
    {
        float scaleX = destinationParent.Width / (float)Math.Max(1, sourceParent.Width);
        float scaleY = destinationParent.Height / (float)Math.Max(1, sourceParent.Height);
        return new Rectangle(
            destinationParent.X + (int)MathF.Round((child.X - sourceParent.X) * scaleX),
            destinationParent.Y + (int)MathF.Round((child.Y - sourceParent.Y) * scaleY),
            Math.Max(1, (int)MathF.Round(child.Width * scaleX)),
            Math.Max(1, (int)MathF.Round(child.Height * scaleY)));
    }

    /// <summary>
    /// Passes the scale range and centred alignment in both axes to UiText.DrawBounded using the
    /// small font.
    /// </summary>
    private static void DrawFittedCenteredText(SpriteBatch b, string? text, Rectangle bounds, Color color,
        float maxScale, float minScale)
    {
        UiText.DrawBounded(
            b: b,
            font: Game1.smallFont,
            text: text,
            bounds: bounds,
            color: color,
            maxScale: maxScale,
            minScale: minScale,
            alignment: UiTextAlignment.Center,
            verticalAlignment: UiTextVerticalAlignment.Center);
    }

    /// <summary>
    /// Converts inclusive corners to a width and height. For example, (61,61)-(176,158) gives 116
    /// by 98.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// View records are rebuilt by RebuildCardViews and RebuildInventoryViews. All of their
    /// rectangles are in screen pixels.
    /// </summary>
    private readonly record struct CardView(string SlotId, Rectangle Bounds, Rectangle ItemBounds, Rectangle TextBounds);
    private readonly record struct InventorySlotView(int InventoryIndex, Rectangle Bounds, Rectangle ItemBounds);
}
