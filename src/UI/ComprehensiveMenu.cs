/*
 * Runs a full-screen terminal menu with four pages (store, reviews, showcase, contracts) plus a
 * planning button that opens a separate menu. All bounds are recomputed from the centred frame on
 * every click and draw, so the layout follows the current viewport. The store page is handled
 * here: an editable store name, a two-position ratings scrollbar and an uploaded photo loaded from
 * disk. The other pages get their clicks, drags, wheel input and drawing forwarded by index.
 * Textures this menu creates are freed before it hands control to another menu, so a fresh
 * instance is built whenever it is shown again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using Object = StardewValley.Object;
using XnaRectangle = Microsoft.Xna.Framework.Rectangle;

namespace CommercializationOfStardewValley.UI;

public sealed class ComprehensiveMenu : IClickableMenu
{
    /// <summary>
    /// Every art coordinate below is in unscaled texture pixels and is multiplied by this factor to
    /// get screen pixels, so one art pixel covers a 4x4 screen block.
    /// </summary>
    private const int PixelScale = 4;
    private const int MenuButtonCount = 5;
    private const int MenuButtonWidth = 32;
    private const int MenuButtonHeight = 15;
    private const int MenuButtonGap = 3;
    private const int MaxStoreNameLength = 18;
    private const int StoreMenuIndex = 0;
    private const int ReviewsMenuIndex = 1;
    private const int ShowcaseMenuIndex = 2;
    private const int ContractsMenuIndex = 3;
    private const int PlanningMenuIndex = 4;
    /// <summary>
    /// Indexed by menu button index, so its order must match the index constants above; each id is
    /// spliced into the tooltip title and description keys.
    /// </summary>
    private static readonly string[] MenuTooltipIds =
    {
        "store",
        "reviews",
        "showcase",
        "contracts",
        "planning"
    };

    /// <summary>
    /// Where the background art sits inside the frame art, in frame pixels; RebuildLayout scales it
    /// by PixelScale to place backgroundBounds.
    /// </summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color TextColor = new(154, 77, 39);

    /// <summary>
    /// The areas below are in background-texture pixels with inclusive corners; for example this
    /// one becomes (249, 6, 16, 16) and is only turned into screen space by ScaleFromBackground.
    /// </summary>
    private static readonly XnaRectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly XnaRectangle BackArea = FromInclusive(7, 5, 22, 20);
    /// <summary>
    /// Bounds of the first menu button; the other buttons stack below it at steps of
    /// MenuButtonHeight plus MenuButtonGap.
    /// </summary>
    private static readonly XnaRectangle MenuOrigin = new(23, 65, 32, 15);

    private static readonly XnaRectangle ShopBackgroundArea = FromInclusive(62, 59, 175, 161);
    private static readonly XnaRectangle PlayerPortraitArea = FromInclusive(70, 62, 85, 77);
    private static readonly XnaRectangle StoreNameArea = FromInclusive(87, 63, 162, 73);
    private static readonly XnaRectangle TotalRatingArea = FromInclusive(124, 78, 140, 87);
    private static readonly XnaRectangle RatingBackgroundArea = FromInclusive(74, 110, 153, 155);
    private static readonly XnaRectangle[] RatingValueAreas =
    {
        FromInclusive(121, 115, 138, 122),
        FromInclusive(121, 130, 138, 137),
        FromInclusive(121, 145, 138, 152)
    };
    private static readonly XnaRectangle ScrollbarMiddleArea = FromInclusive(154, 114, 160, 150);
    private static readonly XnaRectangle PhotoBackgroundArea = FromInclusive(190, 33, 261, 167);
    private static readonly XnaRectangle PhotoArea = FromInclusive(194, 44, 257, 139);
    private static readonly XnaRectangle UploadArea = FromInclusive(196, 158, 204, 165);

    private readonly ServiceHub services;
    private readonly ZenrovioTerminalScrollButtons scrollButtons;
    /// <summary>
    /// Set once in the constructor and used only for the dimming rectangle drawn behind the frame.
    /// </summary>
    private readonly XnaRectangle viewport;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backgroundTexture;
    private readonly Texture2D menuButtonsTexture;
    private readonly Texture2D shopBackgroundTexture;
    private readonly Texture2D ratingBackground1Texture;
    private readonly Texture2D ratingBackground2Texture;
    private readonly Texture2D storeNameEmptyTexture;
    private readonly Texture2D photoBackgroundTexture;
    private readonly Texture2D uploadButtonTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    private readonly TextBox storeNameTextBox;
    private readonly TerminalTextureScrollbar ratingScrollbar;
    private readonly ComprehensiveReviewsPage reviewsPage;
    private readonly ComprehensiveShowcasePage showcasePage;
    private readonly ComprehensiveContractsPage contractsPage;
    /// <summary>
    /// A render target created for this menu and owned by it; DisposeOwnedTextures frees it.
    /// </summary>
    private readonly Texture2D playerPortraitTexture;
    private readonly XnaRectangle[] menuButtonBounds = new XnaRectangle[MenuButtonCount];

    /// <summary>
    /// Loaded from the store photo file on disk; null when no photo is set or loading failed.
    /// loadedPhotoFileName is the cache key that decides whether it must be reloaded.
    /// </summary>
    private Texture2D? selectedPhotoTexture;
    private string loadedPhotoFileName = "";
    private XnaRectangle backgroundBounds;
    private XnaRectangle closeBounds;
    private XnaRectangle backBounds;
    private XnaRectangle storeNameBounds;
    private XnaRectangle uploadBounds;
    private int selectedMenuIndex;
    private bool editingStoreName;
    /// <summary>
    /// Set by the first DisposeOwnedTextures call so that later exits or navigation do not dispose
    /// the same textures twice.
    /// </summary>
    private bool disposed;

    public ComprehensiveMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        // The base constructor also receives the full ui viewport, so the menu's own bounds cover
        // the whole screen.
        viewport = new XnaRectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/background.png");
        menuButtonsTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/menu_buttons.png");
        shopBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/shop_background.png");
        ratingBackground1Texture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/rating_background_1.png");
        ratingBackground2Texture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/rating_background_2.png");
        var ratingCapTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_cap.png");
        var ratingMiddleTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_middle.png");
        var ratingThumbTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/scrollbar_thumb.png");
        storeNameEmptyTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/shop_name_empty.png");
        photoBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/shop_photo_background.png");
        uploadButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/upload_button.png");
        closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        scrollButtons = new ZenrovioTerminalScrollButtons(services);
        storeNameTextBox = new TextBox(Game1.content.Load<Texture2D>("LooseSprites\\textBox"), null, Game1.smallFont, Game1.textColor);
        // Starts from the viewer's saved name; a null name shows as an empty box.
        storeNameTextBox.Text = services.ProgressScopes.GetForViewer().StoreDisplayName ?? "";
        ratingScrollbar = new TerminalTextureScrollbar(
            ratingCapTexture,
            ratingMiddleTexture,
            ratingThumbTexture,
            ScrollbarMiddleArea,
            PixelScale,
            true);
        reviewsPage = new ComprehensiveReviewsPage(services);
        showcasePage = new ComprehensiveShowcasePage(services);
        contractsPage = new ComprehensiveContractsPage(services);
        // Drawn once at construction, so the portrait shows the player's look as it was when the
        // menu opened.
        playerPortraitTexture = CreatePlayerPortraitTexture();
        // Layout must exist before the first photo refresh and before any click or draw uses the
        // bounds.
        RebuildLayout();
        RefreshSelectedPhotoTexture();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Rebuilt first so hit tests use bounds for the current viewport and the current page's
        // scroll targets.
        RebuildLayout();
        // Clicking anywhere outside the name box ends editing and saves, even when the click then
        // goes on to do something else.
        if (editingStoreName && !storeNameBounds.Contains(x, y))
        {
            CommitStoreName();
        }

        // Scroll buttons take priority over every other control, and a handled click goes no
        // further.
        if (scrollButtons.ReceiveLeftClick(x, y, playSound))
        {
            return;
        }

        if (closeBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("bigDeSelect");
            }

            exitThisMenu(false);
            return;
        }

        if (backBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("shwip");
            }

            // NavigateTo commits the name, returns any picked showcase item and frees textures
            // before the desktop menu replaces this one.
            NavigateTo(new ManagementTerminalDesktopMenu(services));
            return;
        }

        for (var menuIndex = 0; menuIndex < menuButtonBounds.Length; menuIndex++)
        {
            if (!menuButtonBounds[menuIndex].Contains(x, y))
            {
                continue;
            }

            // Planning is a button, not a page: it opens a separate menu instead of changing
            // selectedMenuIndex.
            if (menuIndex == PlanningMenuIndex)
            {
                if (playSound)
                {
                    Game1.playSound("smallSelect");
                }

                OpenPlanningMenu();
                return;
            }

            // A locked showcase stays unselectable: the player gets a HUD message and a cancel
            // sound, and the current page is kept.
            if (menuIndex == ShowcaseMenuIndex && !services.ShopProfiles.IsComprehensiveShowcaseUnlocked())
            {
                Game1.addHUDMessage(new HUDMessage(I18n.Get("comprehensive.showcase.locked"), 3));
                if (playSound)
                {
                    Game1.playSound("cancel");
                }

                return;
            }

            // The remaining indices 0 to 3 are page tabs. Clicking the tab already shown still
            // plays the select sound, but SwitchPage makes no change.
            var wasPageChanged = menuIndex is >= StoreMenuIndex and <= ContractsMenuIndex;
            if (wasPageChanged)
            {
                SwitchPage(menuIndex);
            }

            if (playSound)
            {
                Game1.playSound(wasPageChanged ? "smallSelect" : "cancel");
            }

            return;
        }

        // Only clicks that missed the shared controls and every tab reach the active page's own
        // handler.
        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.ReceiveLeftClick(x, y, playSound);
            return;
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.ReceiveLeftClick(x, y, playSound);
            return;
        }

        if (selectedMenuIndex == ContractsMenuIndex)
        {
            contractsPage.ReceiveLeftClick(x, y, playSound);
            return;
        }

        // The store page checks its controls in order: name box, then a drag on the ratings
        // scrollbar, then the upload button.
        if (selectedMenuIndex == StoreMenuIndex && storeNameBounds.Contains(x, y))
        {
            BeginStoreNameEditing();
            if (playSound)
            {
                Game1.playSound("smallSelect");
            }

            return;
        }

        if (selectedMenuIndex == StoreMenuIndex && ratingScrollbar.TryBeginDrag(x, y))
        {
            if (playSound)
            {
                Game1.playSound("shwip");
            }

            return;
        }

        if (selectedMenuIndex == StoreMenuIndex && uploadBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("bigSelect");
            }

            // Clicks on the store page that hit none of these controls are ignored.
            OpenPhotoPicker();
        }
    }

    /// <summary>
    /// Drag updates go only to the active page; the contracts page gets none.
    /// </summary>
    public override void leftClickHeld(int x, int y)
    {
        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.LeftClickHeld(x, y);
            return;
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            // The showcase page takes only the vertical position while dragging.
            showcasePage.LeftClickHeld(y);
            return;
        }

        if (selectedMenuIndex == StoreMenuIndex)
        {
            ratingScrollbar.DragTo(y);
        }
    }

    /// <summary>
    /// Releases must reach the same page that started the drag, so a scrollbar drag ends and does
    /// not stay attached to the mouse.
    /// </summary>
    public override void releaseLeftClick(int x, int y)
    {
        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.ReleaseLeftClick(x, y);
            return;
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.ReleaseLeftClick();
            return;
        }

        if (selectedMenuIndex == StoreMenuIndex)
        {
            ratingScrollbar.EndDrag();
        }
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // The hover test for the store page uses the game mouse position, which is in the same ui
        // space as the scaled bounds.
        var gameMouse = Game1.getMousePosition();
        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.ReceiveScrollWheel(direction, gameMouse);
            return;
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.ReceiveScrollWheel(direction, gameMouse);
            return;
        }

        // On the store page the wheel only acts while the pointer is over the ratings background
        // or the scrollbar itself.
        if (selectedMenuIndex != StoreMenuIndex ||
            (!ScaleFromBackground(RatingBackgroundArea).Contains(gameMouse) && !ratingScrollbar.Contains(gameMouse.X, gameMouse.Y)))
        {
            return;
        }

        // Ratings have two positions: a negative wheel direction jumps to the end (1), any other
        // direction jumps to the start (0). The sound plays even when the value is already there.
        ratingScrollbar.Value = direction < 0 ? 1 : 0;
        Game1.playSound("shwip");
    }

    public override void receiveKeyPress(Keys key)
    {
        // Enter saves the edited name and does not pass the key to the base class.
        if (editingStoreName && key == Keys.Enter)
        {
            CommitStoreName();
            return;
        }

        if (key == Keys.Escape)
        {
            // While editing, Escape saves the name and keeps the menu open; a second Escape closes
            // it.
            if (editingStoreName)
            {
                CommitStoreName();
                return;
            }

            exitThisMenu();
            return;
        }

        // Other keys go to the base class only while the name is not being edited. Text entry
        // itself is routed through Game1.keyboardDispatcher to the subscribed text box.
        if (editingStoreName)
        {
            return;
        }

        base.receiveKeyPress(key);
    }

    public override void gameWindowSizeChanged(XnaRectangle oldBounds, XnaRectangle newBounds)
    {
        // The base class is updated first, then the width and height fields are reset to the full
        // viewport before the layout is rebuilt.
        base.gameWindowSizeChanged(oldBounds, newBounds);
        width = Game1.uiViewport.Width;
        height = Game1.uiViewport.Height;
        RebuildLayout();
    }

    public override void draw(SpriteBatch b)
    {
        // Layout is rebuilt every frame, so the bounds follow the viewport and the current page's
        // scroll targets.
        RebuildLayout();
        if (selectedMenuIndex == StoreMenuIndex)
        {
            // Checked every frame while the store page shows. A changed save file name swaps the
            // texture, and a name whose load failed is tried again on later frames.
            RefreshSelectedPhotoTexture();
        }

        var mouse = Game1.getMousePosition();
        // Layers are drawn back to front: dimming, background, page content, tabs, frame, back and
        // close buttons, scroll buttons, then page overlays above the frame, and the cursor last.
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);
        b.Draw(backgroundTexture, backgroundBounds, Color.White);
        if (selectedMenuIndex == StoreMenuIndex)
        {
            DrawStorePage(b, mouse);
        }
        else if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.Draw(b, mouse);
        }
        else if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.Draw(b, mouse);
        }
        else if (selectedMenuIndex == ContractsMenuIndex)
        {
            contractsPage.Draw(b, mouse);
        }

        DrawMenuButtons(b, mouse);
        b.Draw(frameTexture, GetFrameDestination(), Color.White);
        DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse));
        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse));
        TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
        TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
        scrollButtons.Draw(b, mouse);
        // Overlays are drawn after the frame so they can cover it.
        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.DrawOverlay(b, mouse);
        }

        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            reviewsPage.DrawOverlay(b, mouse);
        }

        drawMouse(b);
    }

    /// <summary>
    /// Runs the same three steps as the navigation paths before the base cleanup. The guard in
    /// DisposeOwnedTextures makes a second disposal do nothing.
    /// </summary>
    protected override void cleanupBeforeExit()
    {
        CommitStoreName();
        showcasePage.ReturnPickedItem();
        DisposeOwnedTextures();
        base.cleanupBeforeExit();
    }

    /// <summary>
    /// The button sheet has one 32x15 column per button: row 0 is normal and row 1 (y = 15) is
    /// active. For example, an active contracts button (index 3) uses source (96, 15, 32, 15).
    /// </summary>
    private void DrawMenuButtons(SpriteBatch b, Point mouse)
    {
        for (var index = 0; index < menuButtonBounds.Length; index++)
        {
            var hovered = menuButtonBounds[index].Contains(mouse);
            var isLockedShowcase = index == ShowcaseMenuIndex && !services.ShopProfiles.IsComprehensiveShowcaseUnlocked();
            // The selected tab always looks active; hovering highlights any other tab except a
            // locked showcase.
            var isActive = index == selectedMenuIndex || (hovered && !isLockedShowcase);
            var menuButtonSourceY = isActive ? MenuButtonHeight : 0;
            var sourceRectangle = new XnaRectangle(
                index * MenuButtonWidth,
                menuButtonSourceY,
                MenuButtonWidth,
                MenuButtonHeight);
            // The tooltip uses the unanimated bounds, so its hover area does not move while the
            // button grows under the mouse.
            var buttonDestinationBounds = UiMotion.AnimateBounds(this, menuButtonBounds[index], hovered);
            b.Draw(menuButtonsTexture, buttonDestinationBounds, sourceRectangle, isLockedShowcase ? Color.Gray * 0.75f : Color.White);
            var tooltipId = MenuTooltipIds[index];
            TerminalTooltip.Queue(
                services,
                menuButtonBounds[index],
                "terminal.tooltip.comprehensive." + tooltipId + ".title",
                "terminal.tooltip.comprehensive." + tooltipId + ".description",
                stateKey: isLockedShowcase ? "app.locked.short" : null);
        }
    }

    private void DrawStorePage(SpriteBatch b, Point mouse)
    {
        b.Draw(shopBackgroundTexture, ScaleFromBackground(ShopBackgroundArea), Color.White);
        // The rating background art switches with the scrollbar's page, so each position shows its
        // own set of rows.
        b.Draw(
            ratingScrollbar.IsLowerPage ? ratingBackground2Texture : ratingBackground1Texture,
            ScaleFromBackground(RatingBackgroundArea),
            Color.White);
        b.Draw(photoBackgroundTexture, ScaleFromBackground(PhotoBackgroundArea), Color.White);
        b.Draw(playerPortraitTexture, ScaleFromBackground(PlayerPortraitArea), Color.White);
        DrawStoreName(b);
        DrawRatings(b);
        ratingScrollbar.Draw(b);
        DrawSelectedPhoto(b);
        DrawTwoStateTexture(b, uploadButtonTexture, uploadBounds, uploadBounds.Contains(mouse));
        TerminalTooltip.Queue(services, uploadBounds, "terminal.tooltip.upload.title", "terminal.tooltip.upload.description");
    }

    /// <summary>
    /// Leaving a page runs that page's exit step: the store page saves a name in progress, and the
    /// showcase page returns the item it was holding.
    /// </summary>
    private void SwitchPage(int menuIndex)
    {
        if (menuIndex == selectedMenuIndex)
        {
            return;
        }

        if (selectedMenuIndex == StoreMenuIndex)
        {
            CommitStoreName();
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            showcasePage.ReturnPickedItem();
        }

        selectedMenuIndex = menuIndex;
    }

    private void DrawStoreName(SpriteBatch b)
    {
        // While editing, the live text box replaces the static name; Text is reset from progress
        // when editing begins.
        if (editingStoreName)
        {
            storeNameTextBox.Draw(b);
            return;
        }

        var storeDisplayName = services.ProgressScopes.GetForViewer().StoreDisplayName ?? "";
        // A blank or whitespace name shows the placeholder art instead of text.
        if (string.IsNullOrWhiteSpace(storeDisplayName))
        {
            b.Draw(storeNameEmptyTexture, storeNameBounds, Color.White);
            return;
        }

        // The text is fitted into the name box at a scale from 1.05 down to 0.55.
        DrawFittedCenteredText(b, storeDisplayName, storeNameBounds, TextColor, 1.05f, 0.55f);
    }

    private void DrawRatings(SpriteBatch b)
    {
    }

    private void DrawSelectedPhoto(SpriteBatch b)
    {
        if (selectedPhotoTexture is null)
        {
            return;
        }

        // The whole photo is stretched into PhotoArea, which is 64x96 art pixels (256x384 on
        // screen), so a photo with another aspect ratio is distorted.
        b.Draw(
            selectedPhotoTexture,
            ScaleFromBackground(PhotoArea),
            new XnaRectangle(0, 0, selectedPhotoTexture.Width, selectedPhotoTexture.Height),
            Color.White);
    }

    private void BeginStoreNameEditing()
    {
        editingStoreName = true;
        // Text is reloaded from progress so edits left by an earlier session that was not
        // committed do not return.
        storeNameTextBox.Text = services.ProgressScopes.GetForViewer().StoreDisplayName ?? "";
        storeNameTextBox.SelectMe();
        // Subscribing routes typed characters to the text box; CommitStoreName and
        // DisposeOwnedTextures release it again.
        Game1.keyboardDispatcher.Subscriber = storeNameTextBox;
    }

    /// <summary>
    /// Does nothing unless editing, so every exit path can call it without checking first.
    /// </summary>
    private void CommitStoreName()
    {
        if (!editingStoreName)
        {
            return;
        }

        // A null text becomes empty, then it is trimmed and cut to 18 characters. For example, "
        // My Very Long Store Name  " trims to 23 characters and is stored as "My Very Long Store".
        var storeDisplayName = (storeNameTextBox.Text ?? "").Trim();
        if (storeDisplayName.Length > MaxStoreNameLength)
        {
            storeDisplayName = storeDisplayName[..MaxStoreNameLength];
        }

        var progress = services.ProgressScopes.GetForViewer();
        // An ordinal comparison decides whether a save is needed, so changing only letter case
        // counts as a change and reopening without edits does not save.
        var shouldSave = !string.Equals(progress.StoreDisplayName, storeDisplayName, StringComparison.Ordinal);
        // Progress and the text box are both updated even when nothing changed, keeping them
        // equal.
        progress.StoreDisplayName = storeDisplayName;
        storeNameTextBox.Text = storeDisplayName;
        editingStoreName = false;
        // The subscriber is cleared only if it is still this text box, so another control that
        // took keyboard focus keeps it.
        if (Game1.keyboardDispatcher.Subscriber == storeNameTextBox)
        {
            Game1.keyboardDispatcher.Subscriber = null;
        }

        if (shouldSave)
        {
            services.Save.Save();
        }
    }

    /// <summary>
    /// Frees this menu's textures before leaving, so both the chosen-photo and cancel callbacks
    /// build a new ComprehensiveMenu instead of returning to this instance.
    /// </summary>
    private void OpenPhotoPicker()
    {
        CommitStoreName();
        showcasePage.ReturnPickedItem();
        DisposeOwnedTextures();
        Game1.activeClickableMenu = new PhotoAlbumMenu(
            services,
            photo =>
            {
                // The photo is stored first so that the new menu's constructor loads it through
                // RefreshSelectedPhotoTexture.
                services.Photos.SetStorePhoto(photo);
                return new ComprehensiveMenu(services);
            },
            () => new ComprehensiveMenu(services));
    }

    private void NavigateTo(IClickableMenu menu)
    {
        CommitStoreName();
        showcasePage.ReturnPickedItem();
        DisposeOwnedTextures();
        Game1.activeClickableMenu = menu;
    }

    private void OpenPlanningMenu()
    {
        CommitStoreName();
        showcasePage.ReturnPickedItem();
        DisposeOwnedTextures();
        Game1.activeClickableMenu = new StorePlanningMenu(services);
    }

    /// <summary>
    /// Reloads only when the saved file name differs from the cached one, compared without case.
    /// Same-name calls return early once a texture is loaded or when the name is blank.
    /// </summary>
    private void RefreshSelectedPhotoTexture()
    {
        var fileName = services.Save.Current.StorePhotoFileName ?? "";
        if (fileName.Equals(loadedPhotoFileName, StringComparison.OrdinalIgnoreCase) &&
            (selectedPhotoTexture is not null || string.IsNullOrWhiteSpace(fileName)))
        {
            return;
        }

        // The old texture is released before the cache key changes, so a failed load leaves the
        // field null instead of showing the previous photo.
        selectedPhotoTexture?.Dispose();
        selectedPhotoTexture = null;
        loadedPhotoFileName = fileName;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        // A name that does not map to a local path leaves no photo; the name is still recorded, so
        // later frames try the lookup again.
        if (!services.Photos.TryGetLocalPhotoPath(fileName, out var path))
        {
            return;
        }

        try
        {
            using var stream = File.OpenRead(path);
            selectedPhotoTexture = Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
        }
        catch (Exception exception)
        {
            services.Monitor.Log($"COS comprehensive store photo failed to load: file={fileName}, error={exception.Message}", StardewModdingAPI.LogLevel.Warn);
        }
    }

    private void RebuildLayout()
    {
        // The order matters: backgroundBounds must be set before any ScaleFromBackground call,
        // since every other area is placed relative to it.
        var frameDestination = GetFrameDestination();
        backgroundBounds = new XnaRectangle(
            frameDestination.X + BackgroundOffset.X * PixelScale,
            frameDestination.Y + BackgroundOffset.Y * PixelScale,
            backgroundTexture.Width * PixelScale,
            backgroundTexture.Height * PixelScale);
        closeBounds = ScaleFromBackground(CloseArea);
        backBounds = ScaleFromBackground(BackArea);
        storeNameBounds = ScaleFromBackground(StoreNameArea);
        uploadBounds = ScaleFromBackground(UploadArea);
        for (var index = 0; index < menuButtonBounds.Length; index++)
        {
            // Button i sits at art y = 65 + i * 18; for example index 2 lands at y 101, which is
            // 404 screen pixels below the background's top edge.
            menuButtonBounds[index] = ScaleFromBackground(new XnaRectangle(
                MenuOrigin.X,
                MenuOrigin.Y + index * (MenuButtonHeight + MenuButtonGap),
                MenuButtonWidth,
                MenuButtonHeight));
        }

        // The text box is placed exactly over the name area, so it draws in the same spot as the
        // static name it replaces.
        storeNameTextBox.X = storeNameBounds.X;
        storeNameTextBox.Y = storeNameBounds.Y;
        storeNameTextBox.Width = storeNameBounds.Width;
        storeNameTextBox.Height = storeNameBounds.Height;
        ratingScrollbar.Rebuild(backgroundBounds);
        reviewsPage.Rebuild(backgroundBounds);
        showcasePage.Rebuild(backgroundBounds);
        contractsPage.Rebuild(backgroundBounds);
        RebuildScrollButtons(frameDestination);
    }

    /// <summary>
    /// Scroll targets follow the active page: one for reviews, the showcase page's own list, the
    /// ratings area on the store page, and none for contracts.
    /// </summary>
    private void RebuildScrollButtons(XnaRectangle frame)
    {
        if (selectedMenuIndex == ReviewsMenuIndex)
        {
            scrollButtons.Rebuild(frame, new[] { reviewsPage.GetZenrovioScrollTarget() });
            return;
        }

        if (selectedMenuIndex == ShowcaseMenuIndex)
        {
            scrollButtons.Rebuild(frame, showcasePage.GetZenrovioScrollTargets());
            return;
        }

        if (selectedMenuIndex != StoreMenuIndex)
        {
            scrollButtons.Rebuild(frame, Array.Empty<ZenrovioTerminalScrollButtons.Target>());
            return;
        }

        scrollButtons.Rebuild(frame, new[]
        {
            new ZenrovioTerminalScrollButtons.Target(
                ScaleFromBackground(RatingBackgroundArea),
                CanScrollRatings,
                ScrollRatingsByButton)
        });
    }

    /// <summary>
    /// A negative direction can scroll while the value is above 0; any other direction can scroll
    /// while it is below 1.
    /// </summary>
    private bool CanScrollRatings(int direction)
    {
        return direction < 0
            ? ratingScrollbar.Value > 0f
            : ratingScrollbar.Value < 1f;
    }

    /// <summary>
    /// Jumps straight to one end, like the wheel, and reports whether the value actually moved by
    /// more than a small tolerance.
    /// </summary>
    private bool ScrollRatingsByButton(int direction)
    {
        var previousValue = ratingScrollbar.Value;
        ratingScrollbar.Value = direction < 0 ? 0f : 1f;
        return Math.Abs(previousValue - ratingScrollbar.Value) > 0.001f;
    }

    /// <summary>
    /// Centres the scaled frame in the ui viewport. For a frame 300 art pixels wide (1200 on
    /// screen) in a 1920-wide viewport, X is (1920 - 1200) / 2 = 360.
    /// </summary>
    private XnaRectangle GetFrameDestination()
    {
        var width = frameTexture.Width * PixelScale;
        var height = frameTexture.Height * PixelScale;
        return new XnaRectangle(
            (Game1.uiViewport.Width - width) / 2,
            (Game1.uiViewport.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Turns background-art coordinates into screen space: offset by backgroundBounds and scaled by
    /// PixelScale, so (62, 59) becomes backgroundBounds plus (248, 236).
    /// </summary>
    private XnaRectangle ScaleFromBackground(XnaRectangle source)
    {
        return new XnaRectangle(
            backgroundBounds.X + source.X * PixelScale,
            backgroundBounds.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    /// <summary>
    /// Draws the farmer's mini portrait into a 16x16 render target, then restores the render
    /// targets that were set before. The render target itself is returned as the texture.
    /// </summary>
    private static Texture2D CreatePlayerPortraitTexture()
    {
        var device = Game1.graphics.GraphicsDevice;
        var previousTargets = device.GetRenderTargets();
        var renderTarget = new RenderTarget2D(device, 16, 16, false, SurfaceFormat.Color, DepthFormat.None);
        device.SetRenderTarget(renderTarget);
        device.Clear(Color.Transparent);
        using (var spriteBatch = new SpriteBatch(device))
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            Game1.player.FarmerRenderer.drawMiniPortrat(spriteBatch, Vector2.Zero, 1f, 1f, 2, Game1.player);
            spriteBatch.End();
        }

        device.SetRenderTargets(previousTargets);
        return renderTarget;
    }

    /// <summary>
    /// The texture holds two states side by side. Integer division gives each half's width, so a
    /// 32-wide texture uses x 0 for idle and x 16 for active.
    /// </summary>
    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, XnaRectangle destination, bool active)
    {
        var stateWidth = texture.Width / 2;
        var sourceRectangle = new XnaRectangle(active ? stateWidth : 0, 0, stateWidth, texture.Height);
        b.Draw(
            texture,
            UiMotion.AnimateBounds(this, destination, active),
            sourceRectangle,
            Color.White);
    }

    private static void DrawFittedCenteredText(SpriteBatch b, string text, XnaRectangle bounds, Color color, float maxScale, float minScale)
    {
        UiText.DrawBounded(b, Game1.smallFont, text, bounds, color, maxScale, minScale);
    }

    /// <summary>
    /// Releases only what this menu created or owns: the photo, the portrait, the reviews page's
    /// resources and the showcase caches. Keyboard focus is also released if the name box still
    /// holds it.
    /// </summary>
    private void DisposeOwnedTextures()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        selectedPhotoTexture?.Dispose();
        selectedPhotoTexture = null;
        playerPortraitTexture.Dispose();
        reviewsPage.Dispose();
        showcasePage.ClearCaches();
        if (Game1.keyboardDispatcher.Subscriber == storeNameTextBox)
        {
            Game1.keyboardDispatcher.Subscriber = null;
        }
    }

    /// <summary>
    /// Converts inclusive corner coordinates to a width and height; for example (7, 5) to (22, 20)
    /// gives a 16x16 rectangle at (7, 5).
    /// </summary>
    private static XnaRectangle FromInclusive(int left, int top, int right, int bottom) => new(left, top, right - left + 1, bottom - top + 1);
}
