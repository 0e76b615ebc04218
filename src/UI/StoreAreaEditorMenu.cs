/*
 * Lets the player drag rectangles of tiles over a game location and assign each rectangle to a
 * demand group, reusing the game's house renovation view to show the location. Every add, delete
 * or clear goes through the store service or the save data and is saved straight away. A left-side
 * panel lists the groups in ordinal case-insensitive order, with a clear button and scroll buttons
 * that are rebuilt from the current panel geometry before each click and draw. A left click
 * records the drag start, holding the button moves the drag end, and releasing it commits an
 * inclusive tile rectangle. Closing always goes through BeginReturn, which either opens a supplied
 * menu or warps the player back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

/// <summary>In-world editor for drawing demand-group store areas.</summary>
public sealed class StoreAreaEditorMenu : RenovateMenu
{
    private const int GroupButtonHeight = 44;
    /// <summary>
    /// Two 16x16 regions of Game1.mouseCursors used as the per-tile overlay; hovered areas and the
    /// drag preview use the second one.
    /// </summary>
    private static readonly Rectangle NormalSelectionSource = new Rectangle(194, 388, 16, 16);
    private static readonly Rectangle HoverSelectionSource = new Rectangle(210, 388, 16, 16);

    private const int GroupButtonGap = 6;
    /// <summary>
    /// One row of the group list, 44 + 6 = 50 px; the wheel and the scroll buttons both move the
    /// list by exactly one row.
    /// </summary>
    private const int GroupScrollStep = GroupButtonHeight + GroupButtonGap;

    private readonly ServiceHub services;
    private readonly CinderboxTerminalScrollButtons scrollButtons;
    private readonly System.Func<IClickableMenu>? returnMenuFactory;
    /// <summary>
    /// Can hold an id that has no group definition (the "general" fallback); drawing then uses the
    /// default colour and the raw id.
    /// </summary>
    private string selectedGroupId;
    /// <summary>
    /// Null means no drag is in progress; dragCurrent is only read while this has a value.
    /// </summary>
    private Point? dragStart;
    private Point dragCurrent;
    /// <summary>
    /// Compared by reference in draw, so it must be an instance returned by
    /// GetStoreAreasForLocation.
    /// </summary>
    private StoreAreaState? hoveredArea;
    private int groupScrollOffset;
    /// <summary>
    /// Set once by BeginReturn and never cleared; after that, input is ignored and the world
    /// overlay is no longer drawn.
    /// </summary>
    private bool returning;

    /// <summary>
    /// Edits whatever location the player is currently in, with no return menu, so closing warps
    /// back.
    /// </summary>
    public StoreAreaEditorMenu(ServiceHub services)
        : this(services, Game1.currentLocation)
    {
    }

    public StoreAreaEditorMenu(
        ServiceHub services,
        GameLocation targetLocation,
        System.Func<IClickableMenu>? returnMenuFactory = null)
        : base(CreateRenovation(targetLocation))
    {
        this.services = services;
        this.scrollButtons = new CinderboxTerminalScrollButtons(services);
        this.returnMenuFactory = returnMenuFactory;
        // Takes the first key in the dictionary's enumeration order, which need not be the first
        // button shown, because the panel sorts ids.
        this.selectedGroupId = services.Data.StoreAreaGroups.Keys.FirstOrDefault() ?? "general";
        this.CenterViewportOnExistingAreasOrEntry();
    }

    public override void receiveKeyPress(Keys key)
    {
        // Ignores keys during a fade or once returning, so a second press cannot start a second
        // return.
        if (this.returning || Game1.globalFade)
        {
            return;
        }

        // The menu button is routed to BeginReturn instead of the base handler, so closing always
        // takes the factory or warp path.
        if (Game1.options.doesInputListContain(Game1.options.menuButton, key) && this.readyToClose())
        {
            this.BeginReturn();
            return;
        }

        base.receiveKeyPress(key);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (Game1.globalFade || this.returning)
        {
            return;
        }

        // Rebuilt before hit testing because the panel height follows Game1.uiViewport, which can
        // change between frames.
        this.RebuildScrollButtons();
        if (this.scrollButtons.ReceiveLeftClick(x, y, playSound))
        {
            return;
        }

        if (this.okButton != null && this.okButton.containsPoint(x, y) && this.readyToClose())
        {
            if (playSound)
            {
                Game1.playSound("smallSelect");
            }

            this.BeginReturn();
            return;
        }

        // Only rows fully inside the list area are yielded, so rows scrolled out of view cannot be
        // selected.
        foreach ((string groupId, Rectangle bounds) in this.GetGroupButtons())
        {
            if (!bounds.Contains(x, y))
            {
                continue;
            }

            this.selectedGroupId = groupId;
            Game1.playSound("smallSelect");
            return;
        }

        Rectangle clearBounds = this.GetClearButton();
        if (clearBounds.Contains(x, y))
        {
            // Removes every area for this location; the returned count is shown in the HUD
            // message.
            int removed = this.services.Store.ClearStoreAreas(this._renovation.location.NameOrUniqueName);
            this.services.Save.Save();
            Game1.addHUDMessage(new HUDMessage(I18n.Get("store_area.cleared", new { count = removed }), HUDMessage.newQuest_type));
            return;
        }

        // Any other click on the panel, such as padding or the scroll arrows' area, is swallowed
        // so it cannot start a drag.
        if (this.GetPanelBounds().Contains(x, y))
        {
            return;
        }

        // Start and current are set to the same tile, so a click released without moving creates a
        // 1x1 area.
        this.dragStart = this.ScreenToTile(x, y);
        this.dragCurrent = this.dragStart.Value;
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // UI-scaled coordinates, the same space as the panel bounds.
        Point mousePoint = Game1.getMousePosition(true);
        if (!this.GetGroupListBounds().Contains(mousePoint) && !this.GetPanelBounds().Contains(mousePoint))
        {
            return;
        }

        // A positive direction (wheel up) moves toward the top by one row; SetGroupScroll clamps
        // the result, and the sound plays even when the clamp leaves the offset unchanged.
        this.SetGroupScroll(this.groupScrollOffset + (direction > 0 ? -GroupScrollStep : GroupScrollStep));
        Game1.playSound("shwip");
    }

    public override void leftClickHeld(int x, int y)
    {
        if (!this.dragStart.HasValue)
        {
            return;
        }
        // While the cursor is over the panel, the preview keeps its last tile instead of following
        // the cursor.
        if (this.GetPanelBounds().Contains(x, y))
        {
            return;
        }

        this.dragCurrent = this.ScreenToTile(x, y);
    }

    public override void releaseLeftClick(int x, int y)
    {
        if (!this.dragStart.HasValue || this.returning)
        {
            return;
        }

        // Releasing over the panel cancels the drag without saving anything.
        if (this.GetPanelBounds().Contains(x, y))
        {
            this.dragStart = null;
            return;
        }

        Point endTile = this.ScreenToTile(x, y);
        // Dragging from tile (5,3) to (2,7) gives left 2, top 3, width 4, height 5.
        Rectangle tileBounds = ToInclusiveRect(this.dragStart.Value, endTile);
        StoreAreaState area = this.services.Store.AddStoreArea(this._renovation.location.NameOrUniqueName, tileBounds, this.selectedGroupId);
        // The HUD message reports how many shelves the store service finds inside the new area.
        int shelfCount = this.services.Store.GetShelvesInArea(area).Count;
        this.services.Save.Save();
        Game1.addHUDMessage(new HUDMessage(I18n.Get(
            "store_area.saved",
            new { group = I18n.Get(area.DisplayNameKey), count = shelfCount }), HUDMessage.newQuest_type));
        this.dragStart = null;
    }

    public override void receiveRightClick(int x, int y, bool playSound = true)
    {
        if (this.returning || this.GetPanelBounds().Contains(x, y))
        {
            return;
        }

        Point tile = this.ScreenToTile(x, y);
        // Among overlapping areas, this takes the last one in the service's list, the same rule
        // the hover uses, so the highlighted area is the one that gets deleted.
        StoreAreaState? area = this.services.Store.GetStoreAreasForLocation(this._renovation.location.NameOrUniqueName)
            .LastOrDefault(candidate => StoreService.GetAreaBounds(candidate).Contains(tile));
        if (area == null)
        {
            return;
        }

        // Removes the area straight from the save data's list rather than through the store
        // service.
        this.services.Save.Current.StoreAreas.Remove(area);
        this.services.Save.Save();
        Game1.addHUDMessage(new HUDMessage(I18n.Get(
            "store_area.deleted", new { group = I18n.Get(area.DisplayNameKey) }), HUDMessage.newQuest_type));
    }

    public override void performHoverAction(int x, int y)
    {
        // Runs the base hover first, then recomputes hoveredArea, so this menu's value is the one
        // kept.
        base.performHoverAction(x, y);
        if (this.returning || this.GetPanelBounds().Contains(x, y))
        {
            this.hoveredArea = null;
            return;
        }

        Point tile = this.ScreenToTile(x, y);
        this.hoveredArea = this.services.Store.GetStoreAreasForLocation(this._renovation.location.NameOrUniqueName)
            .LastOrDefault(candidate => StoreService.GetAreaBounds(candidate).Contains(tile));
    }

    public override void draw(SpriteBatch b)
    {
        // During a fade or a return, only the cursor is drawn.
        if (!Game1.globalFade && !this.returning)
        {
            // Switches the batch to world drawing; the finally block makes sure EndWorldDrawInUI
            // runs even if an area fails to draw.
            Game1.StartWorldDrawInUI(b);
            try
            {
                foreach (StoreAreaState area in this.services.Store.GetStoreAreasForLocation(this._renovation.location.NameOrUniqueName))
                {
                    this.DrawAreaTiles(
                        b,
                        StoreService.GetAreaBounds(area),
                        this.GetGroupColor(area.DemandGroupId),
                        ReferenceEquals(area, this.hoveredArea));
                }

                if (this.dragStart.HasValue)
                {
                    // The drag preview always uses the hover look and the currently selected
                    // group's colour.
                    this.DrawAreaTiles(b, ToInclusiveRect(this.dragStart.Value, this.dragCurrent), this.GetGroupColor(this.selectedGroupId), true);
                }
            }
            finally
            {
                Game1.EndWorldDrawInUI(b);
            }

            string label = this._renovation.placementText;
            // The title is centred horizontally at a fixed 16 px from the top of the UI viewport.
            SpriteText.drawStringWithScrollBackground(
                b,
                label,
                Game1.uiViewport.Width / 2 - SpriteText.getWidthOfString(label) / 2,
                16,
                scroll_text_alignment: SpriteText.ScrollTextAlignment.Left);
            this.DrawAnimatedOkButton(b);
            this.DrawGroupPanel(b);
            this.RebuildScrollButtons();
            this.scrollButtons.Draw(b, Game1.getMousePosition(true));
        }

        // Forces the cursor fully opaque before drawing it.
        Game1.mouseCursorTransparency = 1f;
        this.drawMouse(b, false);
    }

    /// <summary>
    /// Static because it runs as the base constructor's argument; a null location throws here,
    /// before the base constructor runs.
    /// </summary>
    private static HouseRenovation CreateRenovation(GameLocation targetLocation)
    {
        return new HouseRenovation
        {
            location = targetLocation ?? throw new ArgumentNullException(nameof(targetLocation)),
            placementText = I18n.Get("store_area.editor.title"),
        };
    }

    /// <summary>
    /// The first call sets returning; any later call returns at once.
    /// </summary>
    private void BeginReturn()
    {
        if (this.returning)
        {
            return;
        }

        this.returning = true;
        // With a factory, this menu exits without sound and the factory's menu replaces it; no
        // warp happens on this path.
        if (this.returnMenuFactory != null)
        {
            System.Func<IClickableMenu> factory = this.returnMenuFactory;
            this.exitThisMenu(false);
            Game1.activeClickableMenu = factory();
            return;
        }

        // Otherwise warps back to the stored old location and position; the HUD, farmer display,
        // viewport unfreeze and menu exit all wait in OnWarp until the warp has happened.
        LocationRequest request = Game1.getLocationRequest(this._oldLocation);
        request.OnWarp += delegate
        {
            Game1.player.viewingLocation.Value = null;
            Game1.displayHUD = true;
            Game1.displayFarmer = true;
            Game1.viewportFreeze = false;
            this.exitThisMenu(false);
            Game1.player.forceCanMove();
        };
        Game1.warpFarmer(request, this._oldPosition.X, this._oldPosition.Y, Game1.player.FacingDirection);
    }

    /// <summary>
    /// Picks the average centre of the existing areas, else the tile above the first warp, else the
    /// map centre. For example, areas (2,2,4x2) and (10,6,2x2) have centres (4,3) and (11,7),
    /// giving (7.5,5).
    /// </summary>
    private void CenterViewportOnExistingAreasOrEntry()
    {
        IReadOnlyList<StoreAreaState> areas = this.services.Store.GetStoreAreasForLocation(this._renovation.location.NameOrUniqueName);
        Vector2 center;
        if (areas.Count > 0)
        {
            center = new Vector2(
                areas.Average(area => area.X + area.Width / 2f),
                areas.Average(area => area.Y + area.Height / 2f));
        }
        else if (this._renovation.location.warps.Count > 0)
        {
            Warp warp = this._renovation.location.warps[0];
            // The +0.5 targets the middle of the tile; Y is clamped so a warp on row 0 does not
            // give a negative row.
            center = new Vector2(warp.X + 0.5f, Math.Max(0, warp.Y - 1) + 0.5f);
        }
        else
        {
            center = new Vector2(
                this._renovation.location.Map.Layers[0].LayerWidth / 2f,
                this._renovation.location.Map.Layers[0].LayerHeight / 2f);
        }

        // Converts the tile centre to pixels and subtracts half the viewport, so that point lands
        // in the middle of the screen.
        Game1.viewport.Location = new xTile.Dimensions.Location(
            (int)(center.X * Game1.tileSize) - Game1.viewport.Width / 2,
            (int)(center.Y * Game1.tileSize) - Game1.viewport.Height / 2);
        Game1.panScreen(0, 0);
    }

    private void DrawAreaTiles(SpriteBatch b, Rectangle tileBounds, Color groupColor, bool hovered)
    {
        Rectangle source = hovered ? HoverSelectionSource : NormalSelectionSource;
        // Mixes the group colour into white, 48% when hovered and 30% otherwise, so overlays stay
        // pale.
        Color color = Color.Lerp(Color.White, groupColor, hovered ? 0.48f : 0.30f);
        // Right and Bottom are exclusive, so each tile is drawn once; the 16 px source at scale 4
        // covers a 64 px tile.
        for (int x = tileBounds.Left; x < tileBounds.Right; x++)
        {
            for (int y = tileBounds.Top; y < tileBounds.Bottom; y++)
            {
                b.Draw(
                    Game1.mouseCursors,
                    Game1.GlobalToLocal(Game1.viewport, new Vector2(x, y) * Game1.tileSize),
                    source,
                    color,
                    0f,
                    Vector2.Zero,
                    4f,
                    SpriteEffects.None,
                    0.999f);
            }
        }
    }

    private void DrawGroupPanel(SpriteBatch b)
    {
        Rectangle panel = this.GetPanelBounds();
        IClickableMenu.drawTextureBox(b, panel.X, panel.Y, panel.Width, panel.Height, Color.White);
        Point mouse = Game1.getMousePosition(true);
        foreach ((string groupId, Rectangle rawBounds) in this.GetGroupButtons())
        {
            // Case-insensitive, so a selected id that differs only in case still highlights its
            // button.
            bool selected = groupId.Equals(this.selectedGroupId, StringComparison.OrdinalIgnoreCase);
            // Only the drawn box grows or shrinks with hover and press; hit testing uses the raw
            // bounds from GetGroupButtons.
            Rectangle bounds = UiMotion.AnimateBounds(this, rawBounds, rawBounds.Contains(mouse), 1.018f, 0.985f);
            IClickableMenu.drawTextureBox(
                b,
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                selected ? Color.Wheat : Color.White);
            // Falls back to the raw id when the group has no definition.
            string label = this.services.Data.StoreAreaGroups.TryGetValue(groupId, out StoreAreaGroupDef? group)
                ? I18n.Get(group.DisplayNameKey)
                : groupId;
            // The text is inset 10 px left and right and 5 px top and bottom, and shrinks from
            // 0.82 down to 0.48 scale to fit.
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                label,
                new Rectangle(bounds.X + 10, bounds.Y + 5, bounds.Width - 20, bounds.Height - 10),
                selected ? new Color(98, 54, 38) : Game1.textColor,
                baseScale: 0.82f,
                minimumScale: 0.48f,
                horizontalAlignment: UiTextAlignment.Center,
                verticalAlignment: UiTextVerticalAlignment.Center,
                lineSpacing: 1);
        }

        Rectangle clear = this.GetClearButton();
        Rectangle animatedClear = UiMotion.AnimateBounds(this, clear, clear.Contains(mouse), UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        IClickableMenu.drawTextureBox(b, animatedClear.X, animatedClear.Y, animatedClear.Width, animatedClear.Height, Color.White);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("store_area.editor.clear"),
            new Rectangle(animatedClear.X + 10, animatedClear.Y + 5, animatedClear.Width - 20, animatedClear.Height - 10),
            Game1.textColor,
            baseScale: 0.82f,
            minimumScale: 0.48f,
            horizontalAlignment: UiTextAlignment.Center,
            verticalAlignment: UiTextVerticalAlignment.Center,
            lineSpacing: 1);
    }

    private void DrawAnimatedOkButton(SpriteBatch b)
    {
        if (this.okButton == null)
        {
            return;
        }

        // The animated bounds are swapped in only while drawing, then restored so clicks test
        // against the unscaled button.
        Rectangle raw = this.okButton.bounds;
        Point mouse = Game1.getMousePosition(true);
        this.okButton.bounds = UiMotion.AnimateBounds(this, raw, raw.Contains(mouse), UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        this.okButton.draw(b);
        this.okButton.bounds = raw;
    }

    /// <summary>
    /// Re-clamps the offset first because the maximum depends on the current list height. Rows are
    /// laid out every 50 px from list.Y minus the offset; with the list at y 124 and offset 50, the
    /// first row sits at 74 and is skipped, and the second at 124 is yielded.
    /// </summary>
    private IEnumerable<(string GroupId, Rectangle Bounds)> GetGroupButtons()
    {
        Rectangle panel = this.GetPanelBounds();
        Rectangle list = this.GetGroupListBounds();
        this.SetGroupScroll(this.groupScrollOffset);
        int y = list.Y - this.groupScrollOffset;
        foreach (string groupId in this.services.Data.StoreAreaGroups.Keys.OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
        {
            var rawBounds = new Rectangle(panel.X + 24, y, panel.Width - 48, GroupButtonHeight);
            if (rawBounds.Y >= list.Y && rawBounds.Bottom <= list.Bottom)
            {
                yield return (groupId, rawBounds);
            }

            y += GroupScrollStep;
        }
    }

    private Rectangle GetClearButton()
    {
        Rectangle panel = this.GetPanelBounds();
        // Sits 66 px above the panel bottom, with the same width and height as a group button.
        return new Rectangle(panel.X + 24, panel.Bottom - 66, panel.Width - 48, GroupButtonHeight);
    }

    private Rectangle GetGroupListBounds()
    {
        Rectangle panel = this.GetPanelBounds();
        // The list starts 28 px below the panel top and leaves 106 px for the clear button, but is
        // never shorter than one button.
        return new Rectangle(panel.X + 18, panel.Y + 28, panel.Width - 36, Math.Max(GroupButtonHeight, panel.Height - 106));
    }

    private Rectangle GetPanelBounds()
    {
        // Fixed position and width; the height is capped at 520 and shrinks with the UI viewport,
        // so a 600 px viewport gives 472.
        return new Rectangle(32, 96, 260, Math.Min(520, Game1.uiViewport.Height - 128));
    }

    private void SetGroupScroll(int value)
    {
        this.groupScrollOffset = Math.Clamp(value, 0, this.GetMaxGroupScroll());
    }

    /// <summary>
    /// With 12 groups the content is 600 px; a 520 px panel gives a 414 px list, so the maximum
    /// offset is 186.
    /// </summary>
    private int GetMaxGroupScroll()
    {
        int count = this.services.Data.StoreAreaGroups.Count;
        int contentHeight = count * GroupScrollStep;
        return Math.Max(0, contentHeight - this.GetGroupListBounds().Height);
    }

    private void RebuildScrollButtons()
    {
        // The callbacks let the scroll buttons ask whether scrolling is possible and perform it,
        // both in whole rows.
        this.scrollButtons.Rebuild(
            this.GetPanelBounds(),
            new CinderboxTerminalScrollButtons.Target(
                this.GetGroupListBounds(),
                this.CanScrollGroups,
                this.ScrollGroupsByButton));
    }

    /// <summary>
    /// Zero or a positive direction means down toward the maximum offset; a negative direction
    /// means up toward 0.
    /// </summary>
    private bool CanScrollGroups(int direction) => direction >= 0
        ? this.groupScrollOffset < this.GetMaxGroupScroll()
        : this.groupScrollOffset > 0;

    /// <summary>
    /// Returns true only when the clamped offset actually changed.
    /// </summary>
    private bool ScrollGroupsByButton(int direction)
    {
        int previous = this.groupScrollOffset;
        this.SetGroupScroll(this.groupScrollOffset + direction * GroupScrollStep);
        return previous != this.groupScrollOffset;
    }

    /// <summary>
    /// Undoes UI scaling, adds the viewport offset and divides by the tile size, then clamps into
    /// the first map layer. For example, x 130 at scale 1 with viewport.X 256 and 64 px tiles gives
    /// tile 6.
    /// </summary>
    private Point ScreenToTile(int x, int y)
    {
        int tileX = (int)((Utility.ModifyCoordinateFromUIScale(x) + Game1.viewport.X) / Game1.tileSize);
        int tileY = (int)((Utility.ModifyCoordinateFromUIScale(y) + Game1.viewport.Y) / Game1.tileSize);
        return new Point(
            Math.Clamp(tileX, 0, Math.Max(0, this._renovation.location.Map.Layers[0].LayerWidth - 1)),
            Math.Clamp(tileY, 0, Math.Max(0, this._renovation.location.Map.Layers[0].LayerHeight - 1)));
    }

    private Color GetGroupColor(string groupId)
    {
        // Unknown groups and malformed colours both get the same fallback colour.
        if (!this.services.Data.StoreAreaGroups.TryGetValue(groupId, out StoreAreaGroupDef? group))
        {
            return new Color(200, 157, 92);
        }

        // Accepts "RRGGBB" with or without a leading '#' and surrounding spaces; any other length
        // or a non-hex digit falls through to the fallback.
        string hex = group.Color.Trim().TrimStart('#');
        if (hex.Length == 6
            && byte.TryParse(hex[..2], NumberStyles.HexNumber, null, out byte red)
            && byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out byte green)
            && byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out byte blue))
        {
            return new Color(red, green, blue);
        }

        return new Color(200, 157, 92);
    }

    /// <summary>
    /// Both corner tiles are included, whichever order the corners come in, which is why one is
    /// added to the larger coordinates.
    /// </summary>
    private static Rectangle ToInclusiveRect(Point first, Point second)
    {
        int left = Math.Min(first.X, second.X);
        int top = Math.Min(first.Y, second.Y);
        int right = Math.Max(first.X, second.X) + 1;
        int bottom = Math.Max(first.Y, second.Y) + 1;
        return new Rectangle(left, top, right - left, bottom - top);
    }
}
