/*
 * Shows a full-screen view of the farm where the player picks a building and assigns it a store
 * branch number and name, then either leaves or continues into an area editor for that building's
 * interior. The public constructor records where the player stood and whether the HUD and farmer
 * were shown. SetupForBuildingSelection then switches the current location to the farm, hides the
 * HUD and farmer, and freezes the viewport. Clicking an eligible building opens an in-menu dialog;
 * the dialog's state lives in the selected* and name fields until CloseBranchDialog clears it.
 * Saving goes through StoreService.TrySetPlannedStoreBranch. Leaving goes through
 * BeginReturnToOrigin or BeginAreaEditor, and either sets transitioning so later input and drawing
 * are ignored.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Buildings;
using StardewValley.Menus;
using System;
using System.Linq;
using TextBox = StardewValley.Menus.TextBox;

namespace CommercializationOfStardewValley.UI;

public sealed class StorePlanningMenu : IClickableMenu
{
    private readonly ServiceHub services;
    private readonly Farm targetFarm;
    /// <summary>
    /// The origin fields hold the player's place and display flags from before the camera moved.
    /// BeginReturnToOrigin warps back with them and restores the flags, and BeginAreaEditor passes
    /// them on so a rebuilt planning menu returns to the same first origin.
    /// </summary>
    private readonly string originLocationName;
    private readonly Point originTile;
    private readonly int originFacingDirection;
    private readonly bool originDisplayHud;
    private readonly bool originDisplayFarmer;
    private readonly ClickableTextureComponent okButton;
    private readonly TextBox branchNameTextBox;
    /// <summary>
    /// OpenBranchDialog sets these and CloseBranchDialog nulls them. selectedBranch stays null when
    /// the building has no branch yet, which DrawBranchDialog uses to pick between the "number
    /// used" and "number swap" warnings.
    /// </summary>
    private Building? selectedBuilding;
    private StoreBranchState? selectedBranch;
    /// <summary>
    /// Recomputed on every hover call and kept null while the dialog is open, so the hover tooltip
    /// and hover tint only apply in selection mode.
    /// </summary>
    private Building? hoveredBuilding;
    /// <summary>
    /// ChangeBranchNumber keeps this at 1 or above; there is no upper bound here.
    /// </summary>
    private int selectedBranchNumber = 1;
    /// <summary>
    /// Once true, changing the branch number no longer overwrites the typed name. It is set when
    /// the text differs from lastProgrammaticName, or when the existing branch already has a custom
    /// name.
    /// </summary>
    private bool branchNameCustomized;
    private string lastProgrammaticName = "";
    private bool dialogOpen;
    /// <summary>
    /// Set once by BeginAreaEditor or BeginReturnToOrigin and never cleared, so this instance stops
    /// reacting after either hand-off starts.
    /// </summary>
    private bool transitioning;
    /// <summary>
    /// Enforced twice: it trims the text box live in update, and it truncates again after trimming
    /// whitespace in TrySaveBranch.
    /// </summary>
    private const int MaxBranchNameLength = 28;
    /// <summary>
    /// The constructor arguments are evaluated before the private constructor runs
    /// SetupForBuildingSelection. That order captures the real location, tile, facing and HUD and
    /// farmer flags before they are switched to the farm and hidden.
    /// </summary>
    public StorePlanningMenu(ServiceHub services)
        : this(
            services,
            (Game1.player.currentLocation ?? Game1.currentLocation).NameOrUniqueName,
            Game1.player.TilePoint,
            Game1.player.FacingDirection,
            Game1.displayHUD,
            Game1.displayFarmer)
    {
    }
    /// <summary>
    /// Also used by the factory in BeginAreaEditor, so the origin from the first opening carries
    /// over instead of being read again from the farm view.
    /// </summary>
    private StorePlanningMenu(
        ServiceHub services,
        string originLocationName,
        Point originTile,
        int originFacingDirection,
        bool originDisplayHud,
        bool originDisplayFarmer)
                : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        targetFarm = Game1.getFarm();
        this.originLocationName = originLocationName;
        this.originTile = originTile;
        this.originFacingDirection = originFacingDirection;
        this.originDisplayHud = originDisplayHud;
        this.originDisplayFarmer = originDisplayFarmer;
        // The OK button sits 128 px in from the bottom-right corner, and gameWindowSizeChanged
        // reapplies the same offsets.
        okButton = new ClickableTextureComponent(new Rectangle(Game1.uiViewport.Width - 128, Game1.uiViewport.Height - 128, 64, 64), Game1.mouseCursors, Game1.getSourceRectForStandardTileSheet(Game1.mouseCursors, 47), 1f);
        branchNameTextBox = new TextBox(Game1.content.Load<Texture2D>("LooseSprites\\textBox"), null, Game1.smallFont, Game1.textColor);
        // Runs last so that targetFarm and services are already assigned.
        SetupForBuildingSelection();
    }
    public override bool shouldClampGamePadCursor() => true;
    /// <summary>
    /// Clicks are dropped during fades and hand-offs. While the dialog is open, it takes every
    /// click. Otherwise the OK button returns to the origin and opens ComprehensiveMenu, and a
    /// click on a building opens the dialog.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (Game1.IsFading() || transitioning)
        {
            return;
        }
        if (dialogOpen)
        {
            ReceiveDialogClick(x, y, playSound);
            return;
        }
        if (okButton.containsPoint(x, y) && readyToClose())
        {
            if (playSound)
            {
                Game1.playSound("smallSelect");
            }
            BeginReturnToOrigin(() => new ComprehensiveMenu(services));
            return;
        }
        // A click on a tile with no building does nothing.
        Building? building = GetBuildingAtScreenPosition(x, y);
        if (building is null)
        {
            return;
        }
        // An ineligible building shows an error message and never opens the dialog.
        if (!StoreService.IsPlanningEligibleBuilding(building))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("planning.building_unavailable"), HUDMessage.error_type));
            Game1.playSound("cancel");
            return;
        }
        OpenBranchDialog(building);
        if (playSound)
        {
            Game1.playSound("smallSelect");
        }
    }
    public override void receiveKeyPress(Keys key)
    {
        if (Game1.globalFade || transitioning)
        {
            return;
        }
        if (dialogOpen)
        {
            // The menu key closes the dialog only when it is Escape or when the name box is not
            // focused. This lets a menu key that is also a letter still be typed into the name.
            if (Game1.options.doesInputListContain(Game1.options.menuButton, key)
                && (key == Keys.Escape || Game1.keyboardDispatcher.Subscriber != branchNameTextBox))
            {
                CloseBranchDialog();
                Game1.playSound("smallSelect");
            }
            return;
        }
        if (Game1.options.doesInputListContain(Game1.options.menuButton, key) && readyToClose())
        {
            BeginReturnToOrigin(() => new ComprehensiveMenu(services));
            return;
        }
        // Outside the dialog, each movement-key press pans the view by 4 px.
        PanForMovementKey(key, 4);
    }
    public override void update(GameTime time)
    {
        base.update(time);
        if (transitioning)
        {
            return;
        }
        if (dialogOpen)
        {
            // Example: pasting a 30-character name leaves only the first 28 characters in the box.
            string text = branchNameTextBox.Text ?? "";
            if (text.Length > MaxBranchNameLength)
            {
                branchNameTextBox.Text = text.Substring(0, MaxBranchNameLength);
            }
            // Any difference from the last name set by code counts as a user edit, which stops
            // later number changes from replacing the name.
            if (!branchNameCustomized && !string.Equals(branchNameTextBox.Text, lastProgrammaticName, StringComparison.CurrentCulture))
            {
                branchNameCustomized = true;
            }
            return;
        }
        // Adding viewport.X and then subtracting it again leaves the screen position. Each test
        // therefore asks whether the cursor is within 64 px of an edge. Example: with a width of
        // 1280 and a mouse at 1230, 1230 - 1280 = -50 >= -64, so the view pans right by 8.
        int mouseX = Game1.getOldMouseX() + Game1.viewport.X;
        int mouseY = Game1.getOldMouseY() + Game1.viewport.Y;
        if (mouseX - Game1.viewport.X < 64)
        {
            Game1.panScreen(-8, 0);
        }
        else if (mouseX - (Game1.viewport.X + Game1.viewport.Width) >= -64)
        {
            Game1.panScreen(8, 0);
        }
        if (mouseY - Game1.viewport.Y < 64)
        {
            Game1.panScreen(0, -8);
        }
        else if (mouseY - (Game1.viewport.Y + Game1.viewport.Height) >= -64)
        {
            Game1.panScreen(0, 8);
        }
        // Held movement keys pan 4 px on every update, in addition to the edge scrolling above.
        foreach (Keys key in Game1.oldKBState.GetPressedKeys())
        {
            PanForMovementKey(key, 4);
        }
    }
    /// <summary>
    /// The D-pad moves the raw mouse cursor instead of the camera, and the edge scrolling in update
    /// then pans the view. The step is 12 px, or 20 px while the right trigger or right shoulder is
    /// held.
    /// </summary>
    public override void gamePadButtonHeld(Buttons button)
    {
        base.gamePadButtonHeld(button);
        if (dialogOpen || transitioning)
        {
            return;
        }
        if (button is not (Buttons.DPadUp or Buttons.DPadDown or Buttons.DPadLeft or Buttons.DPadRight))
        {
            return;
        }
        GamePadState pad = Game1.input.GetGamePadState();
        MouseState mouse = Game1.input.GetMouseState();
        int speed = 12 + (pad.IsButtonDown(Buttons.RightTrigger) || pad.IsButtonDown(Buttons.RightShoulder) ? 8 : 0);
        Game1.setMousePositionRaw(
            mouse.X + (button == Buttons.DPadRight ? speed : button == Buttons.DPadLeft ? -speed : 0),
            mouse.Y + (button == Buttons.DPadDown ? speed : button == Buttons.DPadUp ? -speed : 0));
    }
    public override void performHoverAction(int x, int y)
    {
        if (Game1.IsFading() || transitioning)
        {
            return;
        }
        // The OK button grows by 0.05 per hover call up to 1.1 and shrinks back to 1 the same way.
        okButton.scale = okButton.containsPoint(x, y) ? Math.Min(1.1f, okButton.scale + 0.05f) : Math.Max(1f, okButton.scale - 0.05f);
        // While the dialog is open this passes null, so only the gold planned tint is drawn.
        hoveredBuilding = dialogOpen ? null : GetBuildingAtScreenPosition(x, y);
        RefreshBuildingColors(hoveredBuilding);
    }
    /// <summary>
    /// Keeps the full-screen bounds, the OK button corner offset and the text box aligned with the
    /// new viewport size.
    /// </summary>
    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds)
    {
        base.gameWindowSizeChanged(oldBounds, newBounds);
        width = Game1.uiViewport.Width;
        height = Game1.uiViewport.Height;
        okButton.bounds.X = Game1.uiViewport.Width - 128;
        okButton.bounds.Y = Game1.uiViewport.Height - 128;
        UpdateTextBoxLayout();
    }
    /// <summary>
    /// During a fade or a hand-off, only the cursor is drawn.
    /// </summary>
    public override void draw(SpriteBatch b)
    {
        if (!Game1.IsFading() && !transitioning)
        {
            string title = I18n.Get("planning.title");
            SpriteText.drawStringWithScrollBackground(
                b,
                title,
                Game1.uiViewport.Width / 2 - SpriteText.getWidthOfString(title) / 2,
                16);
            okButton.draw(b);
            // All() is true for an empty building list, so a farm with no buildings also shows the
            // "no buildings" notice.
            if (targetFarm.buildings.All(building => !StoreService.IsPlanningEligibleBuilding(building)))
            {
                DrawCenteredText(b, I18n.Get("planning.no_buildings"), new Rectangle(32, 88, Game1.uiViewport.Width - 64, 64), Game1.textColor);
            }
            if (!dialogOpen && hoveredBuilding is not null)
            {
                StoreBranchState? branch = services.Store.GetBranchForBuilding(hoveredBuilding);
                // Only buildings that already have a branch get a name tooltip.
                if (branch is not null)
                {
                    drawHoverText(
                        b,
                        services.Store.GetBranchDisplayName(branch),
                        Game1.smallFont);
                }
            }
            if (dialogOpen)
            {
                DrawBranchDialog(b);
            }
        }
        // The cursor is hidden while a fade is running.
        Game1.mouseCursorTransparency = Game1.IsFading() ? 0f : 1f;
        drawMouse(b);
    }
    /// <summary>
    /// Releases the keyboard and resets every building to white so the planning tints do not stay
    /// on the farm after the menu closes.
    /// </summary>
    protected override void cleanupBeforeExit()
    {
        DetachTextBox();
        RefreshBuildingColors(null, plannedTint: false);
        base.cleanupBeforeExit();
    }
    private void SetupForBuildingSelection()
    {
        // The old location is cleaned up before currentLocation changes, and the farm is reset for
        // entry after it changes, matching a normal location switch.
        Game1.currentLocation.cleanupBeforePlayerExit();
        Game1.displayFarmer = false;
        Game1.currentLocation = targetFarm;
        Game1.player.viewingLocation.Value = targetFarm.NameOrUniqueName;
        Game1.currentLocation.resetForPlayerEntry();
        Game1.globalFadeToClear(null, 0.02f);
        Game1.displayHUD = false;
        Game1.viewportFreeze = true;
        // A descending sort on a bool puts buildings with a branch first. OrderByDescending is
        // stable, so the farm's own order decides ties. The result is null when no building is
        // eligible.
        Building? focusTarget = targetFarm.buildings
            .Where(StoreService.IsPlanningEligibleBuilding)
            .OrderByDescending(building => services.Store.GetBranchForBuilding(building) is not null)
            .FirstOrDefault();
        if (focusTarget is not null)
        {
            Game1.viewport.Location = GetTopLeftPixelToCenterBuilding(focusTarget);
        }
        else
        {
            // With no building to focus, the camera centers on the map. Example: an 80x65-tile map
            // is 5120x4160 px, and with a 1280x720 viewport the top-left becomes (1920, 1720).
            int mapWidth = targetFarm.Map.Layers[0].LayerWidth * 64;
            int mapHeight = targetFarm.Map.Layers[0].LayerHeight * 64;
            Game1.viewport.Location = new xTile.Dimensions.Location(mapWidth / 2 - Game1.viewport.Width / 2, mapHeight / 2 - Game1.viewport.Height / 2);
        }
        Game1.panScreen(0, 0);
        RefreshBuildingColors(null);
    }
    /// <summary>
    /// An existing branch keeps its number, while a new building gets the first free number from
    /// the store service. The name starts as the branch's display name or the default name for that
    /// number. The text box is then focused and receives keyboard input.
    /// </summary>
    private void OpenBranchDialog(Building building)
    {
        StoreBranchState? branch = services.Store.GetBranchForBuilding(building);
        int preferredNumber = branch?.BranchNumber ?? services.Store.GetFirstAvailableBranchNumber();
        selectedBuilding = building;
        selectedBranch = branch;
        selectedBranchNumber = preferredNumber;
        // A branch with a custom name counts as customized from the start, so paging numbers will
        // not replace that name.
        branchNameCustomized = !string.IsNullOrWhiteSpace(branch?.CustomDisplayName);
        string defaultName = branch is null
            ? services.Store.GetDefaultBranchDisplayName(preferredNumber)
            : services.Store.GetBranchDisplayName(branch);
        SetProgrammaticName(defaultName);
        dialogOpen = true;
        UpdateTextBoxLayout();
        branchNameTextBox.SelectMe();
        Game1.keyboardDispatcher.Subscriber = branchNameTextBox;
        RefreshBuildingColors(building);
    }
    private void CloseBranchDialog()
    {
        DetachTextBox();
        dialogOpen = false;
        selectedBuilding = null;
        selectedBranch = null;
        RefreshBuildingColors(null);
    }
    /// <summary>
    /// The text box is re-laid out first so the name hit test matches where it is drawn. A click on
    /// the name focuses it; any other click unfocuses it before the buttons are tested. A click on
    /// empty dialog space leaves the dialog open.
    /// </summary>
    private void ReceiveDialogClick(int x, int y, bool playSound)
    {
        UpdateTextBoxLayout();
        if (GetNameBounds().Contains(x, y))
        {
            branchNameTextBox.SelectMe();
            Game1.keyboardDispatcher.Subscriber = branchNameTextBox;
            return;
        }
        if (Game1.keyboardDispatcher.Subscriber == branchNameTextBox)
        {
            branchNameTextBox.Selected = false;
            Game1.keyboardDispatcher.Subscriber = null;
        }
        if (GetPreviousNumberBounds().Contains(x, y))
        {
            ChangeBranchNumber(-1);
            if (playSound)
            {
                Game1.playSound("shwip");
            }
            return;
        }
        if (GetNextNumberBounds().Contains(x, y))
        {
            ChangeBranchNumber(1);
            if (playSound)
            {
                Game1.playSound("shwip");
            }
            return;
        }
        if (GetSaveBounds().Contains(x, y))
        {
            TrySaveBranch(enterAreaEditor: false);
            return;
        }
        if (GetEnterBounds().Contains(x, y))
        {
            TrySaveBranch(enterAreaEditor: true);
            return;
        }
        if (GetCancelBounds().Contains(x, y))
        {
            CloseBranchDialog();
            if (playSound)
            {
                Game1.playSound("smallSelect");
            }
        }
    }
    /// <summary>
    /// The text is trimmed and then cut to the length limit. An empty result is still sent to the
    /// store service, which decides whether to accept it.
    /// </summary>
    private void TrySaveBranch(bool enterAreaEditor)
    {
        if (selectedBuilding is null)
        {
            return;
        }
        string name = (branchNameTextBox.Text ?? "").Trim();
        if (name.Length > MaxBranchNameLength)
        {
            name = name.Substring(0, MaxBranchNameLength);
        }
        if (!services.Store.TrySetPlannedStoreBranch(selectedBuilding, selectedBranchNumber, name, out string resultKey))
        {
            // A false result with this key is not treated as a failure. It shows an info message
            // and then either opens the area editor or closes the dialog, just like a save.
            if (resultKey == "planning.request_sent")
            {
                Game1.addHUDMessage(new HUDMessage(I18n.Get(resultKey), HUDMessage.newQuest_type));
                Game1.playSound("smallSelect");
                GameLocation? areaEditorTarget = enterAreaEditor ? selectedBuilding.GetIndoors() : null;
                if (areaEditorTarget is not null)
                {
                    BeginAreaEditor(areaEditorTarget);
                }
                else
                {
                    CloseBranchDialog();
                }
                return;
            }
            // Any other failure key is shown as an error and the dialog stays open for another
            // try.
            Game1.addHUDMessage(new HUDMessage(I18n.Get(resultKey), HUDMessage.error_type));
            Game1.playSound("cancel");
            return;
        }
        // The branch is read again so the saved message uses the name that was just stored.
        StoreBranchState? branch = services.Store.GetBranchForBuilding(selectedBuilding);
        Game1.addHUDMessage(new HUDMessage(I18n.Get("planning.saved", new { name = services.Store.GetBranchDisplayName(branch) }), HUDMessage.newQuest_type));
        Game1.playSound("bigSelect");
        if (!enterAreaEditor)
        {
            CloseBranchDialog();
            return;
        }
        // When Enter is chosen but the building has no interior, the saved message still shows and
        // the dialog stays open.
        GameLocation? indoors = selectedBuilding.GetIndoors();
        if (indoors is null)
        {
            return;
        }
        BeginAreaEditor(indoors);
    }
    private void ChangeBranchNumber(int delta)
    {
        // Example: at 1, pressing "<" computes 0 and is clamped back to 1.
        selectedBranchNumber = Math.Max(1, selectedBranchNumber + delta);
        if (!branchNameCustomized)
        {
            SetProgrammaticName(services.Store.GetDefaultBranchDisplayName(selectedBranchNumber));
        }
    }
    /// <summary>
    /// The name is recorded before the text is set, so update sees the two as equal and does not
    /// mark the name as customized.
    /// </summary>
    private void SetProgrammaticName(string value)
    {
        lastProgrammaticName = value;
        branchNameTextBox.Text = value;
    }
    private void BeginAreaEditor(GameLocation targetLocation)
    {
        if (transitioning)
        {
            return;
        }
        transitioning = true;
        // The local function closes over these copies rather than over this menu. Any menu built
        // from it gets the same origin and runs SetupForBuildingSelection again.
        ServiceHub services = this.services;
        string originLocationName = this.originLocationName;
        Point originTile = this.originTile;
        int originFacingDirection = this.originFacingDirection;
        bool originDisplayHud = this.originDisplayHud;
        bool originDisplayFarmer = this.originDisplayFarmer;
        IClickableMenu returnFactory() => new StorePlanningMenu(
            services,
            originLocationName,
            originTile,
            originFacingDirection,
            originDisplayHud,
            originDisplayFarmer);
        exitThisMenu(false);
        Game1.activeClickableMenu = new StoreAreaEditorMenu(
            services,
            targetLocation,
            returnFactory);
    }
    /// <summary>
    /// The text box and tints are released at once. Restoring the HUD, farmer, viewport and next
    /// menu is deferred to OnWarp, so this menu stays active until the player has arrived back at
    /// the origin.
    /// </summary>
    private void BeginReturnToOrigin(System.Func<IClickableMenu> nextMenuFactory)
    {
        if (transitioning)
        {
            return;
        }
        transitioning = true;
        DetachTextBox();
        RefreshBuildingColors(null, plannedTint: false);
        LocationRequest request = Game1.getLocationRequest(originLocationName, isStructure: false);
        request.OnWarp += () =>
        {
            Game1.player.viewingLocation.Value = null;
            Game1.displayHUD = originDisplayHud;
            Game1.displayFarmer = originDisplayFarmer;
            Game1.viewportFreeze = false;
            exitThisMenu(false);
            Game1.activeClickableMenu = nextMenuFactory();
        };
        Game1.warpFarmer(request, originTile.X, originTile.Y, originFacingDirection);
    }
    /// <summary>
    /// Converts a UI-space click to world pixels and then truncates to a tile. Example: x = 200 at
    /// UI scale 1 with viewport.X = 1000 gives 1200 / 64 = 18.75, so the tile column is 18.
    /// </summary>
    private Building? GetBuildingAtScreenPosition(int x, int y)
    {
        Vector2 tile = new(
            (int)((Utility.ModifyCoordinateFromUIScale(x) + Game1.viewport.X) / 64f),
            (int)((Utility.ModifyCoordinateFromUIScale(y) + Game1.viewport.Y) / 64f));
        return targetFarm.getBuildingAt(tile);
    }
    /// <summary>
    /// Every call resets all buildings first: gold for buildings that have a branch when
    /// plannedTint is true, and white otherwise. The hovered building then overrides its tint with
    /// green when eligible or red when not.
    /// </summary>
    private void RefreshBuildingColors(Building? hovered, bool plannedTint = true)
    {
        foreach (Building building in targetFarm.buildings)
        {
            building.color = plannedTint
                && services.Store.GetBranchForBuilding(building) is not null
                ? Color.Gold * 0.72f
                : Color.White;
        }
        if (hovered is null)
        {
            return;
        }
        hovered.color = StoreService.IsPlanningEligibleBuilding(hovered)
            ? Color.LightGreen * 0.8f
            : Color.Red * 0.8f;
    }
    /// <summary>
    /// Only the first matching direction applies, checked in the order down, right, up, left.
    /// </summary>
    private void PanForMovementKey(Keys key, int amount)
    {
        if (Game1.options.doesInputListContain(Game1.options.moveDownButton, key))
        {
            Game1.panScreen(0, amount);
        }
        else if (Game1.options.doesInputListContain(Game1.options.moveRightButton, key))
        {
            Game1.panScreen(amount, 0);
        }
        else if (Game1.options.doesInputListContain(Game1.options.moveUpButton, key))
        {
            Game1.panScreen(0, -amount);
        }
        else if (Game1.options.doesInputListContain(Game1.options.moveLeftButton, key))
        {
            Game1.panScreen(-amount, 0);
        }
    }
    private void DrawBranchDialog(SpriteBatch b)
    {
        Rectangle r = GetDialogBounds();
        // Dims the whole screen behind the dialog box.
        b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.68f);
        drawTextureBox(b, r.X, r.Y, r.Width, r.Height, Color.White);
        DrawCenteredText(b, I18n.Get("planning.dialog.title"), new Rectangle(r.X + 24, r.Y + 18, r.Width - 48, 44), Game1.textColor);
        Rectangle numberRow = GetNumberRowBounds();
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("planning.branch_number"), new Rectangle(numberRow.X, numberRow.Y - 32, numberRow.Width, 28), Game1.textColor, 0.86f, 0.5f, UiTextAlignment.Left, UiTextVerticalAlignment.Center, 1, true, 1f);
        DrawButton(b, GetPreviousNumberBounds(), "<");
        DrawCenteredText(b, selectedBranchNumber.ToString(), new Rectangle(numberRow.Center.X - 48, numberRow.Y, 96, numberRow.Height), Game1.textColor);
        DrawButton(b, GetNextNumberBounds(), ">");
        Rectangle nameBounds = GetNameBounds();
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("planning.branch_name"), new Rectangle(nameBounds.X, nameBounds.Y - 32, nameBounds.Width, 28), Game1.textColor, 0.86f, 0.5f, UiTextAlignment.Left, UiTextVerticalAlignment.Center, 1, true, 1f);
        branchNameTextBox.Draw(b);
        // Warns about another branch that already has the chosen number. When wallets are
        // separate, only the current player's branches count.
        StoreBranchState? existing = services.Save.Current.StoreBranches.FirstOrDefault(branch =>
            branch != selectedBranch
            && (!services.ProgressScopes.UsesSeparateWallets || branch.OwnerPlayerId == Game1.player.UniqueMultiplayerID)
            && branch.BranchNumber == selectedBranchNumber);
        if (existing is not null)
        {
            DrawCenteredText(b, I18n.Get(selectedBranch is null ? "planning.number_used" : "planning.number_swap", new { name = services.Store.GetBranchDisplayName(existing) }), new Rectangle(r.X + 32, nameBounds.Bottom + 8, r.Width - 64, 32), Color.Firebrick);
        }
        DrawButton(b, GetSaveBounds(), I18n.Get("planning.save"));
        DrawButton(b, GetEnterBounds(), I18n.Get("planning.enter"));
        DrawButton(b, GetCancelBounds(), I18n.Get("planning.cancel"));
    }
    private void UpdateTextBoxLayout()
    {
        Rectangle nameBounds = GetNameBounds();
        branchNameTextBox.X = nameBounds.X;
        branchNameTextBox.Y = nameBounds.Y;
        branchNameTextBox.Width = nameBounds.Width;
        branchNameTextBox.Height = nameBounds.Height;
    }
    /// <summary>
    /// The width is viewport minus 64, clamped to 360..680, and then capped at the larger of 320
    /// and viewport minus 24; the height works the same way with 360..390. Example: at 1280x720 the
    /// dialog is 680x390. At a width of 400 it is 360 wide, centered at x = 20.
    /// </summary>
    private Rectangle GetDialogBounds()
    {
        int width = Math.Min(680, Math.Max(360, Game1.uiViewport.Width - 64));
        int height = Math.Min(390, Math.Max(360, Game1.uiViewport.Height - 64));
        width = Math.Min(width, Math.Max(320, Game1.uiViewport.Width - 24));
        height = Math.Min(height, Math.Max(360, Game1.uiViewport.Height - 24));
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }
    private Rectangle GetNumberRowBounds()
    {
        Rectangle r = GetDialogBounds();
        // The number row sits 112 px below the dialog's top and is inset 64 px on each side.
        return new Rectangle(r.X + 64, r.Y + 112, r.Width - 128, 48);
    }
    private Rectangle GetPreviousNumberBounds()
    {
        Rectangle row = GetNumberRowBounds();
        // Each arrow button is 52 px wide, or a third of the row width if that is smaller.
        return new Rectangle(row.X, row.Y, Math.Min(52, row.Width / 3), row.Height);
    }
    private Rectangle GetNextNumberBounds()
    {
        Rectangle row = GetNumberRowBounds();
        int width = Math.Min(52, row.Width / 3);
        return new Rectangle(row.Right - width, row.Y, width, row.Height);
    }
    private Rectangle GetNameBounds()
    {
        Rectangle r = GetDialogBounds();
        // The name row offset is the dialog height minus 170, clamped to 190..214. A height of 390
        // gives 220, which clamps to 214; a height of 360 gives 190.
        int nameY = Math.Clamp(r.Height - 170, 190, 214);
        return new Rectangle(r.X + 64, r.Y + nameY, r.Width - 128, 52);
    }
    private Rectangle GetSaveBounds()
    {
        Rectangle r = GetDialogBounds();
        // The three buttons share the width minus 100, with 12 px gaps. Example: a width of 680
        // gives 193 px each at 38, 243 and 448 from the left edge.
        return new Rectangle(r.X + 38, r.Bottom - 76, (r.Width - 100) / 3, 48);
    }
    private Rectangle GetEnterBounds()
    {
        Rectangle save = GetSaveBounds();
        return new Rectangle(save.Right + 12, save.Y, save.Width, save.Height);
    }
    private Rectangle GetCancelBounds()
    {
        Rectangle enter = GetEnterBounds();
        return new Rectangle(enter.Right + 12, enter.Y, enter.Width, enter.Height);
    }
    /// <summary>
    /// The dispatcher is cleared only if this menu's box holds it, so another subscriber is left
    /// alone.
    /// </summary>
    private void DetachTextBox()
    {
        branchNameTextBox.Selected = false;
        if (Game1.keyboardDispatcher.Subscriber == branchNameTextBox)
        {
            Game1.keyboardDispatcher.Subscriber = null;
        }
    }
    /// <summary>
    /// Takes the building's world pixel position minus the screen offset that centers its
    /// footprint. The result is the viewport top-left that puts the building in the middle of the
    /// screen.
    /// </summary>
    private static xTile.Dimensions.Location GetTopLeftPixelToCenterBuilding(Building building)
    {
        Vector2 center = Utility.getTopLeftPositionForCenteringOnScreen(Game1.viewport, building.tilesWide.Value * 64, building.tilesHigh.Value * 64);
        return new xTile.Dimensions.Location(building.tileX.Value * 64 - (int)center.X, building.tileY.Value * 64 - (int)center.Y);
    }
    private void DrawButton(SpriteBatch b, Rectangle bounds, string text)
    {
        // The hover test uses the UI-scaled mouse position so it matches UI-space bounds. The
        // hover and press scale comes from UiMotion, and hovered buttons use a wheat fill with
        // brown text.
        bool hovered = bounds.Contains(Game1.getMousePosition(true));
        Rectangle animated = UiMotion.AnimateBounds(this, bounds, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        drawTextureBox(b, animated.X, animated.Y, animated.Width, animated.Height, hovered ? Color.Wheat : Color.White);
        DrawCenteredText(b, text, animated, hovered ? new Color(98, 54, 38) : Game1.textColor);
    }
    private static void DrawCenteredText(SpriteBatch b, string text, Rectangle bounds, Color color)
    {
        // Insets the text 6 px on each side and 4 px at top and bottom, then centers it on both
        // axes.
        UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle(bounds.X + 6, bounds.Y + 4, bounds.Width - 12, bounds.Height - 8), color, 1f, 0.5f, UiTextAlignment.Center, UiTextVerticalAlignment.Center, 1, true, 1f);
    }
}
