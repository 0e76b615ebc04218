using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The takeout counterpart of StorageBagOverlay. While the inventory page or a chest menu is open
/// and the mouse is on a takeout bag, a row of the bag's slots appears above it, showing what is
/// packed. A click on the row with an item held packs the held stack into the bag; a click on a
/// filled slot with nothing held takes that slot back into the player's inventory. The bag's
/// contents are read and changed only through the takeout service, which also counts the changes
/// for the order's review.
/// </summary>
internal static class TakeoutBagOverlay
{
    private const string SlotTextureAsset = "assets/ui/storage_bag/variant_slot.png";
    private const int UiPixelScale = 4;
    private const int SlotSize = 24 * UiPixelScale;
    private const int ItemInset = 4 * UiPixelScale;
    private const int SlotGap = 2 * UiPixelScale;
    private const int HoverPadding = 28;

    private static Texture2D? slotTexture;
    private static InventoryMenu? activeMenu;
    private static int activeIndex = -1;
    private static Item? activeBag;
    private static Rectangle hoverRegion = Rectangle.Empty;
    private static readonly List<(int SlotIndex, Rectangle Bounds)> visibleSlots = new();
    /// <summary>Display copies of the bag's slots, rebuilt when the bag or its revision changes.</summary>
    private static IReadOnlyList<Item?> cachedItems = Array.Empty<Item?>();
    private static Item? cachedBag;
    private static long cachedRevision = -1;
    private static int cachedSlotCount = -1;

    public static bool IsSupportedMenuOpen()
    {
        return Game1.activeClickableMenu is ItemGrabMenu
            || (Game1.activeClickableMenu as GameMenu)?.GetCurrentPage() is InventoryPage;
    }

    /// <summary>
    /// Runs every tick: finds the hovered takeout bag, keeps the last one while the mouse stays
    /// near it and its panel, and lays out the panel.
    /// </summary>
    public static void Update(ServiceHub services)
    {
        if (!IsSupportedMenuOpen() || !Context.IsWorldReady)
        {
            ClearActive();
            return;
        }

        Point mouse = Game1.getMousePosition(true);
        // The shown bag stays while the mouse moves from its slot onto the panel.
        if (activeMenu is not null && activeBag is not null
            && GetInventoryMenus().Contains(activeMenu)
            && activeIndex >= 0 && activeIndex < activeMenu.actualInventory.Count
            && ReferenceEquals(activeMenu.actualInventory[activeIndex], activeBag)
            && hoverRegion.Contains(mouse))
        {
            Layout(services, activeMenu, activeIndex);
            return;
        }

        foreach (InventoryMenu menu in GetInventoryMenus())
        {
            for (int index = 0; index < menu.inventory.Count && index < menu.actualInventory.Count; index++)
            {
                if (!menu.inventory[index].containsPoint(mouse.X, mouse.Y))
                    continue;

                Item? item = menu.actualInventory[index];
                if (item is not null && StoreService.IsTakeoutBag(item))
                {
                    Layout(services, menu, index);
                    return;
                }

                break;
            }
        }

        ClearActive();
    }

    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        if (activeBag is null || slotTexture is null || !IsSupportedMenuOpen())
            return;

        Point mouse = Game1.getMousePosition(true);
        int hoveredSlot = -1;
        foreach ((int slotIndex, Rectangle bounds) in visibleSlots)
        {
            bool hovered = bounds.Contains(mouse);
            Rectangle drawn = UiMotion.AnimateBounds(typeof(TakeoutBagOverlay), bounds, hovered, 1.025f, 0.98f);
            b.Draw(slotTexture, drawn, Color.White);
            if (hovered)
            {
                b.Draw(Game1.staminaRect, drawn, Color.White * 0.2f);
                hoveredSlot = slotIndex;
            }

            Item? item = slotIndex < cachedItems.Count ? cachedItems[slotIndex] : null;
            item?.drawInMenu(
                b,
                new Vector2(drawn.X + ItemInset * drawn.Width / SlotSize, drawn.Y + ItemInset * drawn.Height / SlotSize),
                drawn.Width / (float)SlotSize,
                1f,
                0.92f,
                StackDrawType.Draw,
                Color.White,
                true);
        }

        // With an item held the cursor shows it, so the tooltip is only drawn for an empty hand.
        if (GetMenuHeldItem() is null && hoveredSlot >= 0 && hoveredSlot < cachedItems.Count && cachedItems[hoveredSlot] is { } hoveredItem)
            IClickableMenu.drawToolTip(b, hoveredItem.getDescription(), hoveredItem.DisplayName, hoveredItem, false);

        // The cursor is drawn again so it sits above the panel.
        Game1.activeClickableMenu?.drawMouse(b);
    }

    /// <summary>
    /// True when the click hit a slot of the panel, so the menu under it does not act on it too.
    /// </summary>
    public static bool TryHandleClick(ServiceHub services, SButton button)
    {
        if (activeBag is null || activeMenu is null || button is not (SButton.MouseLeft or SButton.MouseRight))
            return false;

        Point mouse = Game1.getMousePosition(true);
        (int SlotIndex, Rectangle Bounds)? hit = null;
        foreach (var slot in visibleSlots)
        {
            if (slot.Bounds.Contains(mouse))
            {
                hit = slot;
                break;
            }
        }

        if (hit is not { SlotIndex: var slotIndex })
            return false;

        Item? held = GetMenuHeldItem();
        if (held is not null)
        {
            // Packing moves the whole held stack; when the bag has no room for a new kind, it
            // stays on the cursor.
            bool packed = services.Takeout.TryAddItemToBag(Game1.player, activeBag, held);
            if (packed)
                SetMenuHeldItem(null);
            Game1.playSound(packed ? "dwop" : "cancel");
            InvalidateCache();
            return true;
        }

        if (slotIndex >= cachedItems.Count || cachedItems[slotIndex] is null)
            return true;

        // The slot goes back into the inventory; what does not fit stays in the bag.
        bool taken = services.Takeout.TryTakeBagSlot(Game1.player, activeBag, slotIndex);
        Game1.playSound(taken ? activeMenu.moveItemSound : "cancel");
        InvalidateCache();
        return true;
    }

    public static void Reset()
    {
        ClearActive();
        InvalidateCache();
        InvalidateContentCaches();
    }

    public static void InvalidateContentCaches()
    {
        slotTexture = null;
    }

    private static void Layout(ServiceHub services, InventoryMenu menu, int index)
    {
        Item bag = menu.actualInventory[index]!;
        slotTexture ??= LocalizedUiTexture.Load(services, SlotTextureAsset);
        RefreshCache(services, bag);
        activeMenu = menu;
        activeIndex = index;
        activeBag = bag;

        int slotCount = Math.Max(1, cachedItems.Count);
        Rectangle bagBounds = menu.inventory[index].bounds;
        int panelWidth = slotCount * SlotSize + (slotCount - 1) * SlotGap;
        // Centred on the bag's slot and kept on screen; above the slot unless that leaves the top.
        int panelX = Math.Clamp(bagBounds.Center.X - panelWidth / 2, SlotGap, Math.Max(SlotGap, Game1.uiViewport.Width - panelWidth - SlotGap));
        int panelY = bagBounds.Y - SlotGap - SlotSize;
        if (panelY < SlotGap)
            panelY = bagBounds.Bottom + SlotGap;

        visibleSlots.Clear();
        for (int slot = 0; slot < slotCount; slot++)
            visibleSlots.Add((slot, new Rectangle(panelX + slot * (SlotSize + SlotGap), panelY, SlotSize, SlotSize)));

        hoverRegion = Rectangle.Union(new Rectangle(panelX, panelY, panelWidth, SlotSize), bagBounds);
        hoverRegion.Inflate(HoverPadding, HoverPadding);
    }

    /// <summary>
    /// One display item per slot of the bag (null for an empty slot), read again only when the bag
    /// instance, its revision or its capacity changes.
    /// </summary>
    private static void RefreshCache(ServiceHub services, Item bag)
    {
        TakeoutBagStateV1 state = services.Takeout.ReadBag(bag);
        int capacity = Math.Max(state.Slots.Count, services.Takeout.GetBagSlotCapacity(bag));
        if (ReferenceEquals(cachedBag, bag) && cachedRevision == state.Revision && cachedSlotCount == capacity)
            return;

        var items = new Item?[capacity];
        for (int slot = 0; slot < state.Slots.Count; slot++)
        {
            TakeoutBagSlotState slotState = state.Slots[slot];
            Item? item = slotState.Count > 0 ? services.Store.CreateExactItemSnapshotItem(slotState.Snapshot) : null;
            if (item is not null)
                item.Stack = slotState.Count;
            items[slot] = item;
        }

        cachedItems = items;
        cachedBag = bag;
        cachedRevision = state.Revision;
        cachedSlotCount = capacity;
    }

    private static void InvalidateCache()
    {
        cachedBag = null;
        cachedRevision = -1;
        cachedSlotCount = -1;
        cachedItems = Array.Empty<Item?>();
    }

    private static void ClearActive()
    {
        activeMenu = null;
        activeIndex = -1;
        activeBag = null;
        visibleSlots.Clear();
        hoverRegion = Rectangle.Empty;
    }

    private static List<InventoryMenu> GetInventoryMenus()
    {
        var menus = new List<InventoryMenu>(2);
        if (Game1.activeClickableMenu is GameMenu gameMenu && gameMenu.GetCurrentPage() is InventoryPage inventoryPage)
        {
            menus.Add(inventoryPage.inventory);
        }
        else if (Game1.activeClickableMenu is ItemGrabMenu itemGrabMenu)
        {
            if (itemGrabMenu.inventory is not null)
                menus.Add(itemGrabMenu.inventory);
            if (itemGrabMenu.ItemsToGrabMenu is not null)
                menus.Add(itemGrabMenu.ItemsToGrabMenu);
        }

        return menus;
    }

    /// <summary>
    /// The inventory page keeps the held item on the player's cursor slot, a chest menu on the
    /// menu itself (as StorageBagOverlay does).
    /// </summary>
    private static Item? GetMenuHeldItem()
    {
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
}
