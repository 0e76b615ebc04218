/*
 * Draws a popup panel of a storage bag's variant items beside the hovered inventory slot, in the
 * inventory page of GameMenu or in an ItemGrabMenu, and lets the player pick a variant up, swap it
 * with another variant or drop it into an inventory slot. Each tick UpdateMenuState calls Resolve,
 * which chooses the menu and slot and calls Layout. Resolve tries a pending selection first, then
 * the sticky slot while the mouse stays near it, then whatever slot is under the mouse. Draw,
 * TryHandleClick and TryHandleScroll then work from the static state Layout leaves behind. Display
 * items are cached per bag and display token, and slot geometry per OverlayLayoutRevision, so work
 * is redone only when an input changes; Reset returns every field to its start value.
 */
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

internal static class StorageBagOverlay
{
    private const string SlotTextureAsset = "assets/ui/storage_bag/variant_slot.png";
    /// <summary>
    /// Sizes are in raw texture pixels scaled by 4: a 24 px slot becomes 96, the 16 px item 64 with
    /// a 16 inset, so 16 + 64 + 16 = 96 centres the item in the slot.
    /// </summary>
    private const int UiPixelScale = 4;
    private const int RawSlotSize = 24;
    private const int RawItemInset = 4;
    private const int RawItemSize = 16;
    private const int RawSlotGap = 2;
    private const int SlotSize = RawSlotSize * UiPixelScale;
    private const int ItemInset = RawItemInset * UiPixelScale;
    private const int ItemSize = RawItemSize * UiPixelScale;
    private const int SlotGap = RawSlotGap * UiPixelScale;
    private const int RowGap = SlotGap;
    /// <summary>
    /// Unscaled UI pixels added around the panel and bag slot, so the mouse can cross the space
    /// between them without losing the sticky slot.
    /// </summary>
    private const int HoverPadding = 28;
    private const int MaxColumns = 8;
    /// <summary>
    /// One page holds at most 8 × 3 = 24 items, which matches the starting capacity of
    /// visibleSlots.
    /// </summary>
    private const int MaxVisibleRows = 3;

    /// <summary>
    /// Slot whose panel is shown; Resolve keeps it while the mouse stays inside hoverRegion, even
    /// after it leaves the slot itself.
    /// </summary>
    private static int stickyIndex = -1;
    private static InventoryMenu? stickyMenu;
    private static Rectangle bagSlotBounds = Rectangle.Empty;
    private static Rectangle panelBounds = Rectangle.Empty;
    private static Rectangle hoverRegion = Rectangle.Empty;
    private static readonly List<(int DisplayIndex, Rectangle Bounds)> visibleSlots = new(24);
    private static Item? activeBag;
    /// <summary>
    /// The bag and the display token the cached items were built from; RefreshDisplayCache rebuilds
    /// when any of them differs.
    /// </summary>
    private static Item? cachedBag;
    private static string cachedPayload = "";
    private static int cachedStack = -1;
    private static int cachedDay = -1;
    private static int cachedMechanicRevision;
    private static IReadOnlyList<Item> cachedDisplayItems = Array.Empty<Item>();
    private static IReadOnlyList<StorageBagTooltipText> cachedTooltipTexts = Array.Empty<StorageBagTooltipText>();
    private static int visibleColumns = 1;
    private static int scrollOffset;
    /// <summary>
    /// Variant picked up but not yet placed; while set, Resolve lays out its source bag whatever
    /// the mouse position.
    /// </summary>
    private static PendingSelection? pendingSelection;
    private static Texture2D? slotTexture;
    /// <summary>
    /// Identify the layout held in visibleSlots; Layout skips rebuilding when menu, index, bag
    /// reference and revision all match.
    /// </summary>
    private static InventoryMenu? resolvedMenu;
    private static int resolvedIndex = -1;
    private static Item? resolvedBag;
    private static OverlayLayoutRevision? layoutRevision;

    /// <summary>
    /// Every input that affects slot positions or contents, viewport size included because column
    /// count and clamping depend on it; record equality compares all fields, so any change forces a
    /// rebuild.
    /// </summary>
    private readonly record struct OverlayLayoutRevision(
        Rectangle BagBounds,
        int ItemCount,
        int ScrollOffset,
        int VisibleColumns,
        int ViewWidth,
        int ViewHeight,
        string Payload,
        int Stack,
        int Day,
        int MechanicRevision
    );

    private readonly record struct StorageBagTooltipText(string Description, string DisplayName);

    /// <summary>
    /// Holds the bag's display token as it was at pick-up; IsPendingSourceUnchanged compares it
    /// with the current token so a selection is dropped once the bag's contents change.
    /// </summary>
    private sealed record PendingSelection(
        InventoryMenu SourceMenu,
        int CarrierSlotIndex,
        Item Carrier,
        int DisplayIndex,
        bool TakeWholeGroup,
        Item CursorItem,
        string Payload,
        int Stack,
        int Day,
        int MechanicRevision
    );

    /// <summary>
    /// Up to two menus without allocating a list; Second is counted only when First is set, and the
    /// indexer throws for an absent entry.
    /// </summary>
    private readonly record struct InventoryMenuSet(InventoryMenu? First, InventoryMenu? Second)
    {
        public int Count => First is not null ? (Second is not null ? 2 : 1) : 0;

        public InventoryMenu this[int index] => index switch
        {
            0 when First is not null => First,
            1 when Second is not null => Second,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };

        public bool Contains(InventoryMenu? menu) => ReferenceEquals(First, menu) || ReferenceEquals(Second, menu);
    }

    /// <summary>
    /// The inventory page yields the player inventory alone; an ItemGrabMenu yields the player
    /// inventory first and the container grid second, or only the grid when inventory is null; any
    /// other menu gives Count 0.
    /// </summary>
    private static InventoryMenuSet GetInventoryMenus()
    {
        if (Game1.activeClickableMenu is GameMenu gameMenu &&
            gameMenu.GetCurrentPage() is InventoryPage inventoryPage)
            return new InventoryMenuSet(inventoryPage.inventory, null);
        if (Game1.activeClickableMenu is ItemGrabMenu itemGrabMenu)
            return itemGrabMenu.inventory is null
                ? new InventoryMenuSet(itemGrabMenu.ItemsToGrabMenu, null)
                : new InventoryMenuSet(itemGrabMenu.inventory, itemGrabMenu.ItemsToGrabMenu);
        return default;
    }

    public static bool IsSupportedMenuOpen()
    {
        return Game1.activeClickableMenu is ItemGrabMenu
            || (Game1.activeClickableMenu as GameMenu)?.GetCurrentPage() is InventoryPage;
    }

    /// <summary>
    /// Returns early when the bag reference and all four token parts match the cache.
    /// </summary>
    private static void RefreshDisplayCache(ServiceHub services, Item bag)
    {
        var (payload, stack, day, mechanicRevision) = services.Store.GetStorageBagDisplayToken(bag);
        if (ReferenceEquals(cachedBag, bag)
            && cachedPayload == payload
            && cachedStack == stack
            && cachedDay == day
            && cachedMechanicRevision == mechanicRevision)
            return;

        var bagChanged = !ReferenceEquals(cachedBag, bag);
        cachedBag = bag;
        cachedPayload = payload;
        cachedStack = stack;
        cachedDay = day;
        cachedMechanicRevision = mechanicRevision;
        cachedDisplayItems = services.Store.GetVariantDisplayItems(bag);
        // Tooltip texts are built once here, parallel by index to cachedDisplayItems, so Draw does
        // not call getDescription every frame.
        cachedTooltipTexts = cachedDisplayItems
            .Select(item => new StorageBagTooltipText(item.getDescription(), item.DisplayName))
            .ToArray();
        // Scroll resets only for a different bag, so editing the contents of the same bag keeps
        // the scroll position.
        if (bagChanged)
        {
            scrollOffset = 0;
        }
    }

    private static bool Layout(ServiceHub services, InventoryMenu inventory, int index)
    {
        // Both the clickable components and the backing item list are checked, since their lengths
        // can differ.
        if (index < 0 || index >= inventory.inventory.Count || index >= inventory.actualInventory.Count)
            return false;
        var bag = inventory.actualInventory[index];
        if (bag is null || !StoreService.IsStorageBag(bag))
            return false;
        RefreshDisplayCache(services, bag);
        var itemCount = cachedDisplayItems.Count;
        // A bag with zero or one display item shows no panel.
        if (itemCount <= 1)
            return false;

        var bagBounds = inventory.inventory[index].bounds;
        var uiSlotStride = SlotSize + SlotGap;
        // The viewport width minus both edge gaps plus one gap, since the last slot has no
        // trailing gap, divided by the 104 px stride: width 1280 gives 1272 / 104 = 12 columns,
        // then capped at 8; width 600 gives 5.
        var columnsBySpace = Math.Max(1, (Game1.uiViewport.Width - SlotGap * 2 + SlotGap) / uiSlotStride);
        visibleColumns = Math.Min(itemCount, Math.Min(MaxColumns, columnsBySpace));
        var pageSize = visibleColumns * MaxVisibleRows;
        // With 30 items and 8 columns the page is 24 and the maximum offset 6, so the last page
        // shows items 6 to 29; offsets need not be multiples of the column count.
        var maximumScrollOffset = Math.Max(0, itemCount - pageSize);
        scrollOffset = Math.Clamp(scrollOffset, 0, maximumScrollOffset);
        var revision = new OverlayLayoutRevision(
            bagBounds,
            itemCount,
            scrollOffset,
            visibleColumns,
            Game1.uiViewport.Width,
            Game1.uiViewport.Height,
            cachedPayload,
            cachedStack,
            cachedDay,
            cachedMechanicRevision
        );
        // Cache hit: visibleSlots and the rectangles are still valid, so only activeBag is set
        // again.
        if (ReferenceEquals(resolvedMenu, inventory)
            && resolvedIndex == index
            && ReferenceEquals(resolvedBag, bag)
            && layoutRevision == revision)
        {
            activeBag = bag;
            return true;
        }

        visibleSlots.Clear();
        // With 10 items, 8 columns and offset 0: 10 visible, 2 rows, width 8·96 + 7·8 = 824,
        // height 2·96 + 8 = 200.
        var visibleItemCount = Math.Min(pageSize, itemCount - scrollOffset);
        var rows = (int)Math.Ceiling(visibleItemCount / (double)visibleColumns);
        var panelWidth = visibleColumns * SlotSize + (visibleColumns - 1) * SlotGap;
        var panelHeight = rows * SlotSize + (rows - 1) * SlotGap;
        // Centres the panel over the bag slot and keeps a gap from both screen edges; Math.Max
        // keeps the upper bound at or above the lower one when the panel is wider than the
        // viewport, since Math.Clamp throws if min exceeds max.
        var panelX = Math.Clamp(bagBounds.Center.X - panelWidth / 2, SlotGap, Math.Max(SlotGap, Game1.uiViewport.Width - panelWidth - SlotGap));
        // The panel goes above the slot by default and flips below it when it would not fit, then
        // is clamped to the screen.
        var panelY = bagBounds.Y - SlotGap - panelHeight;
        if (panelY < SlotGap)
            panelY = bagBounds.Bottom + SlotGap;
        panelY = Math.Clamp(panelY, SlotGap, Math.Max(SlotGap, Game1.uiViewport.Height - panelHeight - SlotGap));

        // Row-major fill; each slot stores its absolute display index (offset plus visible index),
        // so draws and clicks map straight back to cachedDisplayItems.
        for (var visibleIndex = 0; visibleIndex < visibleItemCount; visibleIndex++)
        {
            var column = visibleIndex % visibleColumns;
            var row = visibleIndex / visibleColumns;
            var bounds = new Rectangle(
                panelX + column * uiSlotStride,
                panelY + row * uiSlotStride,
                SlotSize,
                SlotSize
            );
            visibleSlots.Add((scrollOffset + visibleIndex, bounds));
        }

        panelBounds = new Rectangle(panelX, panelY, panelWidth, panelHeight);
        hoverRegion = Rectangle.Union(panelBounds, bagBounds);
        hoverRegion.Inflate(HoverPadding, HoverPadding);
        bagSlotBounds = bagBounds;
        activeBag = bag;
        resolvedMenu = inventory;
        resolvedIndex = index;
        resolvedBag = bag;
        layoutRevision = revision;
        return true;
    }

    /// <summary>
    /// Returns whether a panel is laid out; each false path clears the resolved layout so Draw
    /// shows nothing.
    /// </summary>
    private static bool Resolve(ServiceHub services)
    {
        var menus = GetInventoryMenus();
        if (menus.Count == 0)
        {
            stickyIndex = -1;
            stickyMenu = null;
            pendingSelection = null;
            ClearResolvedLayout();
            return false;
        }

        if (pendingSelection is { } pending)
        {
            // The pending selection is dropped when its menu is no longer open, when its carrier
            // has left that slot, or when the bag's contents token has changed.
            if (!menus.Contains(pending.SourceMenu)
                || pending.CarrierSlotIndex < 0
                || pending.CarrierSlotIndex >= pending.SourceMenu.actualInventory.Count
                || !ReferenceEquals(pending.SourceMenu.actualInventory[pending.CarrierSlotIndex], pending.Carrier)
                || !IsPendingSourceUnchanged(services, pending))
            {
                pendingSelection = null;
                ClearResolvedLayout();
                return false;
            }

            stickyMenu = pending.SourceMenu;
            stickyIndex = pending.CarrierSlotIndex;
            return Layout(services, pending.SourceMenu, pending.CarrierSlotIndex);
        }

        var mouse = Game1.getMousePosition(true);
        // Layout must run before the hoverRegion test, because Layout is what sets hoverRegion for
        // this slot.
        if (stickyMenu is not null
            && menus.Contains(stickyMenu)
            && stickyIndex >= 0
            && stickyIndex < stickyMenu.inventory.Count
            && Layout(services, stickyMenu, stickyIndex)
            && hoverRegion.Contains(mouse.X, mouse.Y))
            return true;

        // Hit-tests every slot under the mouse; the first slot hit that is not a bag with a panel
        // ends the search in that menu.
        for (var menuIndex = 0; menuIndex < menus.Count; menuIndex++)
        {
            var inventory = menus[menuIndex];
            for (var index = 0; index < inventory.inventory.Count && index < inventory.actualInventory.Count; index++)
            {
                if (!inventory.inventory[index].containsPoint(mouse.X, mouse.Y))
                    continue;
                var bag = inventory.actualInventory[index];
                if (bag is null || !StoreService.IsStorageBag(bag) || !Layout(services, inventory, index))
                    break;

                stickyMenu = inventory;
                stickyIndex = index;
                return true;
            }
        }

        // Nothing found, so the sticky slot and layout are cleared.
        stickyIndex = -1;
        stickyMenu = null;
        ClearResolvedLayout();
        return false;
    }

    /// <summary>
    /// Uses only the state set by the last Resolve and does nothing until a bag is resolved and the
    /// slot texture loaded.
    /// </summary>
    public static void Draw(SpriteBatch spriteBatch, ServiceHub services)
    {
        if (activeBag is null || slotTexture is null)
            return;

        var mouse = Game1.getMousePosition(true);
        var hoveredDisplayIndex = -1;
        foreach (var (displayIndex, bounds) in visibleSlots)
        {
            // Hover testing uses the layout rectangle, while drawing uses the animated one; the
            // item scale passed below is the ratio of the two widths, so the item grows with its
            // slot.
            var hovered = bounds.Contains(mouse.X, mouse.Y);
            var visualBounds = UiMotion.AnimateBounds(typeof(StorageBagOverlay), bounds, hovered, 1.025f, 0.98f);
            spriteBatch.Draw(slotTexture, visualBounds, Color.White);
            // The slot the pending selection came from keeps a lighter highlight and draws its
            // item at 0.55 alpha.
            var isSourceSlot = pendingSelection is { } pending && ReferenceEquals(activeBag, pending.Carrier)
                && displayIndex == pending.DisplayIndex;
            if (hovered || isSourceSlot)
            {
                spriteBatch.Draw(Game1.staminaRect, visualBounds, Color.White * (hovered ? 0.2f : 0.12f));
            }

            if (displayIndex >= 0 && displayIndex < cachedDisplayItems.Count)
            {
                var transparency = isSourceSlot ? 0.55f : 1f;
                var itemBounds = GetItemBounds(visualBounds);
                cachedDisplayItems[displayIndex].drawInMenu(
                    spriteBatch,
                    new Vector2(itemBounds.X, itemBounds.Y),
                    visualBounds.Width / (float)Math.Max(1, bounds.Width),
                    transparency,
                    0.92f,
                    StackDrawType.Draw,
                    Color.White,
                    true);
            }

            if (hovered)
                hoveredDisplayIndex = displayIndex;
        }

        // While a selection is pending, the picked item follows the cursor, offset by 32 to centre
        // the 64 px sprite, and no tooltip is drawn.
        if (pendingSelection is { } activePending)
        {
            activePending.CursorItem.drawInMenu(
                spriteBatch,
                new Vector2(mouse.X - 32, mouse.Y - 32),
                1f,
                0.85f,
                0.99f,
                StackDrawType.Draw,
                Color.White,
                true);
        }
        else if (hoveredDisplayIndex >= 0 && hoveredDisplayIndex < cachedDisplayItems.Count)
        {
            var item = cachedDisplayItems[hoveredDisplayIndex];
            var tooltipText = cachedTooltipTexts[hoveredDisplayIndex];
            IClickableMenu.drawToolTip(spriteBatch, tooltipText.Description, tooltipText.DisplayName, item, false);
        }

        // Redraws the cursor so it sits above the overlay.
        Game1.activeClickableMenu?.drawMouse(spriteBatch);
    }

    /// <summary>
    /// Returns true when the overlay consumed the click; Resolve runs first so the slots match the
    /// current mouse and menu.
    /// </summary>
    public static bool TryHandleClick(ServiceHub services, SButton button)
    {
        if (!Resolve(services) || activeBag is null || stickyMenu is null)
            return false;

        var mouse = Game1.getMousePosition(true);
        (int DisplayIndex, Rectangle Bounds)? hitSlot = null;
        foreach (var visibleSlot in visibleSlots)
        {
            if (!visibleSlot.Bounds.Contains(mouse.X, mouse.Y))
                continue;

            hitSlot = visibleSlot;
            break;
        }

        if (pendingSelection is { } pending)
        {
            // If the menu already holds an item, the selection is dropped and the click passes
            // through to the game.
            if (GetMenuHeldItem() is not null)
            {
                pendingSelection = null;
                return false;
            }

            // Clicking the source slot again cancels; clicking another panel slot swaps the two
            // variants and invalidates the cache so the next Resolve rebuilds.
            if (hitSlot is { DisplayIndex: var displayIndex })
            {
                if (displayIndex == pending.DisplayIndex)
                {
                    pendingSelection = null;
                    Game1.playSound(stickyMenu.moveItemSound);
                    return true;
                }

                services.Store.SwapVariants(activeBag, pending.DisplayIndex, displayIndex);
                pendingSelection = null;
                InvalidateCache();
                Game1.playSound("shiny4");
                return true;
            }

            // Clicking the carrier's own inventory slot cancels; any other inventory slot receives
            // the selection.
            if (TryFindInventoryAtPoint(mouse, out var targetMenu, out var targetIndex))
            {
                if (ReferenceEquals(targetMenu, pending.SourceMenu) && targetIndex == pending.CarrierSlotIndex)
                {
                    pendingSelection = null;
                    Game1.playSound(stickyMenu.moveItemSound);
                    return true;
                }

                return PlacePendingSelection(services, pending, targetMenu!, mouse);
            }

            // A click outside the panel and inventory cancels and is consumed.
            pendingSelection = null;
            return true;
        }

        // Without a pending selection only a left or right click on a panel slot acts: left takes
        // the whole group, right takes one.
        if (hitSlot is not { DisplayIndex: var visibleDisplayIndex }
            || button is not (SButton.MouseLeft or SButton.MouseRight))
            return false;

        return BeginPendingSelection(
            services,
            activeBag,
            stickyMenu,
            stickyIndex,
            visibleDisplayIndex,
            button == SButton.MouseLeft
        );
    }

    /// <summary>
    /// Returns whether a selection was there to cancel.
    /// </summary>
    public static bool TryCancelPendingSelection()
    {
        if (pendingSelection is null)
            return false;
        pendingSelection = null;
        return true;
    }

    /// <summary>
    /// Drops a pending selection once no supported menu is open; the slot texture is loaded only
    /// when a panel is resolved.
    /// </summary>
    public static void UpdateMenuState()
    {
        if (pendingSelection is not null && !IsSupportedMenuOpen())
            pendingSelection = null;

        if (ServiceHub.Active is not { } services)
        {
            ClearResolvedLayout();
            return;
        }

        if (Resolve(services))
            EnsureSlotTexture(services);
    }

    public static void Reset()
    {
        stickyIndex = -1;
        stickyMenu = null;
        activeBag = null;
        cachedBag = null;
        cachedPayload = "";
        cachedStack = -1;
        cachedDay = -1;
        cachedMechanicRevision = 0;
        cachedDisplayItems = Array.Empty<Item>();
        cachedTooltipTexts = Array.Empty<StorageBagTooltipText>();
        scrollOffset = 0;
        pendingSelection = null;
        InvalidateContentCaches();
        visibleSlots.Clear();
        panelBounds = Rectangle.Empty;
        hoverRegion = Rectangle.Empty;
        bagSlotBounds = Rectangle.Empty;
        resolvedMenu = null;
        resolvedIndex = -1;
        resolvedBag = null;
        layoutRevision = null;
    }

    public static void InvalidateContentCaches()
    {
        slotTexture = null;
    }

    /// <summary>
    /// Acts only over the panel and only when the items exceed one page; positive delta moves back
    /// one row. Returns true even at a scroll limit, so the wheel event is still consumed there.
    /// </summary>
    public static bool TryHandleScroll(ServiceHub services, int delta)
    {
        if (delta == 0 || !Resolve(services) || !panelBounds.Contains(Game1.getMousePosition(true)))
            return false;
        var pageSize = visibleColumns * MaxVisibleRows;
        if (cachedDisplayItems.Count <= pageSize)
            return false;

        var maximumScrollOffset = Math.Max(0, cachedDisplayItems.Count - pageSize);
        var nextOffset = Math.Clamp(scrollOffset + (delta > 0 ? -visibleColumns : visibleColumns), 0, maximumScrollOffset);
        if (nextOffset == scrollOffset)
            return true;

        scrollOffset = nextOffset;
        // Clearing the revision forces Layout to rebuild, and Resolve does it now so the slots
        // match before the next draw.
        layoutRevision = null;
        Resolve(services);
        return true;
    }

    /// <summary>
    /// Returns false when the menu already holds an item, letting the click pass through; nothing
    /// leaves the bag here, so cancelling leaves it untouched.
    /// </summary>
    private static bool BeginPendingSelection(
        ServiceHub services,
        Item bag,
        InventoryMenu sourceMenu,
        int carrierSlotIndex,
        int displayIndex,
        bool takeWholeGroup
    )
    {
        if (GetMenuHeldItem() is not null)
            return false;

        // A null display item still consumes the click, with nothing picked up.
        var selectedDisplay = services.Store.GetVariantDisplayItem(bag, displayIndex);
        if (selectedDisplay is null)
            return true;
        // For a right-click the cursor preview is set to a stack of 1.
        if (!takeWholeGroup)
            selectedDisplay.Stack = 1;

        var (payload, stack, day, mechanicRevision) = services.Store.GetStorageBagDisplayToken(bag);
        pendingSelection = new PendingSelection(
            sourceMenu,
            carrierSlotIndex,
            bag,
            displayIndex,
            takeWholeGroup,
            selectedDisplay,
            payload,
            stack,
            day,
            mechanicRevision
        );
        Game1.playSound(sourceMenu.moveItemSound);
        return true;
    }

    private static bool PlacePendingSelection(
        ServiceHub services,
        PendingSelection pending,
        InventoryMenu targetMenu,
        Point mouse
    )
    {
        // Items leave the bag only now, at placement; a null result drops the selection and
        // consumes the click.
        var extracted = pending.TakeWholeGroup
            ? services.Store.ExtractGroup(pending.Carrier, pending.DisplayIndex)
            : services.Store.ExtractVariant(pending.Carrier, pending.DisplayIndex);
        if (extracted is null)
        {
            pendingSelection = null;
            return true;
        }

        // If extraction emptied the bag and it still sits in its slot, that slot is cleared.
        if (pending.Carrier.Stack <= 0
            && pending.CarrierSlotIndex >= 0
            && pending.CarrierSlotIndex < pending.SourceMenu.actualInventory.Count
            && ReferenceEquals(pending.SourceMenu.actualInventory[pending.CarrierSlotIndex], pending.Carrier))
            pending.SourceMenu.actualInventory[pending.CarrierSlotIndex] = null;

        pendingSelection = null;
        InvalidateCache();
        // The target menu handles the drop as a normal left click; whatever it hands back, a
        // swapped or leftover item, becomes the held item.
        var remainingItem = targetMenu.leftClick(mouse.X, mouse.Y, extracted, true);
        SetMenuHeldItem(remainingItem);
        return true;
    }

    private static bool TryFindInventoryAtPoint(Point mouse, out InventoryMenu? inventory, out int slotIndex)
    {
        var menus = GetInventoryMenus();
        for (var menuIndex = 0; menuIndex < menus.Count; menuIndex++)
        {
            var menu = menus[menuIndex];
            foreach (var component in menu.inventory)
            {
                if (!component.containsPoint(mouse.X, mouse.Y))
                    continue;
                inventory = menu;
                // Uses the component name as the slot index when it parses as an integer,
                // otherwise the component's position in the list.
                slotIndex = int.TryParse(component.name, out var parsedIndex) ? parsedIndex : menu.inventory.IndexOf(component);
                return true;
            }
        }

        inventory = null;
        slotIndex = -1;
        return false;
    }

    private static Item? GetMenuHeldItem()
    {
        // An ItemGrabMenu keeps its own heldItem, while the inventory page uses the player's
        // CursorSlotItem; SetMenuHeldItem writes to the same place.
        return Game1.activeClickableMenu switch
        {
            ItemGrabMenu itemGrabMenu => itemGrabMenu.heldItem,
            GameMenu gameMenu when gameMenu.GetCurrentPage() is InventoryPage => Game1.player.CursorSlotItem,
            _ => null
        };
    }

    private static void SetMenuHeldItem(Item? item)
    {
        if (Game1.activeClickableMenu is ItemGrabMenu itemGrabMenu)
            itemGrabMenu.heldItem = item;
        else if (Game1.activeClickableMenu is GameMenu gameMenu && gameMenu.GetCurrentPage() is InventoryPage)
            Game1.player.CursorSlotItem = item;
    }

    private static bool IsPendingSourceUnchanged(ServiceHub services, PendingSelection pending)
    {
        var (payload, stack, day, mechanicRevision) = services.Store.GetStorageBagDisplayToken(pending.Carrier);
        return payload == pending.Payload
            && stack == pending.Stack
            && day == pending.Day
            && mechanicRevision == pending.MechanicRevision;
    }

    /// <summary>
    /// Resets payload and stack so the next RefreshDisplayCache reloads, and clears the revision so
    /// Layout rebuilds; cachedBag is kept, so the scroll offset survives.
    /// </summary>
    private static void InvalidateCache()
    {
        cachedPayload = "";
        cachedStack = -1;
        layoutRevision = null;
    }

    /// <summary>
    /// Leaves the display cache, scroll offset and sticky slot alone; Resolve clears the sticky
    /// slot where it needs to.
    /// </summary>
    private static void ClearResolvedLayout()
    {
        activeBag = null;
        visibleSlots.Clear();
        hoverRegion = Rectangle.Empty;
        panelBounds = Rectangle.Empty;
        bagSlotBounds = Rectangle.Empty;
        resolvedMenu = null;
        resolvedIndex = -1;
        resolvedBag = null;
        layoutRevision = null;
    }

    private static void EnsureSlotTexture(ServiceHub services)
    {
        // A disposed texture is dropped so it is loaded again below.
        if (slotTexture?.IsDisposed == true)
        {
            InvalidateContentCaches();
        }

        slotTexture ??= LocalizedUiTexture.Load(services, SlotTextureAsset);
    }

    /// <summary>
    /// The item rectangle is inset 16 px from the slot's animated origin at a fixed 64 px size;
    /// growth on hover comes from the scale passed to drawInMenu.
    /// </summary>
    private static Rectangle GetItemBounds(Rectangle slotBounds)
    {
        return new Rectangle(slotBounds.X + ItemInset, slotBounds.Y + ItemInset, ItemSize, ItemSize);
    }
}
