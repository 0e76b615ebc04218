/*
 * Shows the saved photos whose images exist on this computer in a three-column grid that scrolls
 * by rows, with a large preview of the selected one and an optional confirm button. The photo list
 * is read once, at construction. RebuildLayout recomputes every on-screen rectangle from the
 * viewport before each click and draw. It also clamps scrollRow, works out which photos are
 * visible and hands the scroll arrows delegates that read and change scrollRow. Selection is held
 * as a photo id compared case-insensitively. Images are loaded on first draw and cached until the
 * menu is left, when DisposePhotoTextures releases them once.
 */
using System.IO;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// Terminal screen listing the photos taken with the camera, newest first: thumbnails on the left,
/// the selected photo large on the right. When opened to pick a photo (the store page's upload
/// button), a confirm button hands the selected photo to the caller, which returns the screen to
/// show next; the back button returns the caller's screen without a choice.
/// </summary>
public sealed class PhotoAlbumMenu : IClickableMenu
{
    private const int PixelScale = 4;
    private const int Columns = 3;
    /// <summary>
    /// Three columns by three rows puts at most nine thumbnails on screen; scrolling moves whole
    /// rows of three.
    /// </summary>
    private const int VisibleRows = 3;
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color BackgroundColor = new(255, 211, 133);
    private static readonly Color PanelColor = new(255, 226, 159);
    private static readonly Color BorderColor = new(92, 72, 42);
    private static readonly Color SelectedBorderColor = new(226, 86, 54);
    private static readonly Color TextColor = new(111, 45, 33);

    /// <summary>Areas in unscaled background pixels, placed by ScaleFromBackground.</summary>
    private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly Rectangle BackArea = FromInclusive(7, 5, 22, 20);
    private static readonly Rectangle TitleArea = new(40, 6, 192, 16);
    private static readonly Rectangle GridArea = new(12, 32, 120, 132);
    private static readonly Rectangle PreviewArea = new(144, 32, 116, 96);
    private static readonly Rectangle ConfirmArea = new(176, 146, 52, 18);
    /// <summary>
    /// With this gap, each cell is (120 - 4*4) / 3 = 34 by (132 - 4*4) / 3 = 38 unscaled pixels
    /// after integer division, 136 by 152 on screen.
    /// </summary>
    private const int ThumbnailGap = 4;

    private readonly ServiceHub services;
    /// <summary>
    /// When null, neither the confirm button nor its click handling exists, so the album only
    /// browses.
    /// </summary>
    private readonly Func<PhotoState, IClickableMenu>? onPhotoChosen;
    private readonly Func<IClickableMenu> onBack;
    private readonly Texture2D frameTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    private readonly CinderboxTerminalScrollButtons scrollButtons;
    /// <summary>Photo textures loaded from disk, owned and disposed here; null marks a failed load.</summary>
    private readonly Dictionary<string, Texture2D?> photoTextures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(PhotoState Photo, Rectangle Bounds)> visibleThumbnails = new();
    private List<PhotoState> photos = new();
    private Rectangle viewport;
    private Rectangle backgroundBounds;
    private Rectangle closeBounds;
    private Rectangle backBounds;
    private Rectangle gridBounds;
    private Rectangle confirmBounds;
    /// <summary>
    /// Holds an id rather than an index, so the selection survives scrolling.
    /// </summary>
    private string selectedPhotoId = "";
    /// <summary>
    /// Index of the first visible grid row, kept within 0 to GetMaxScrollRow by RebuildLayout and
    /// ScrollRows.
    /// </summary>
    private int scrollRow;
    /// <summary>
    /// Set once the cached textures are released; from then on no new texture is loaded.
    /// </summary>
    private bool disposed;

    /// <param name="onPhotoChosen">Builds the screen shown after a photo is chosen; null opens the album to browse only.</param>
    /// <param name="onBack">Builds the screen the back button returns to.</param>
    public PhotoAlbumMenu(ServiceHub services, Func<PhotoState, IClickableMenu>? onPhotoChosen, Func<IClickableMenu> onBack)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.onPhotoChosen = onPhotoChosen;
        this.onBack = onBack;
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        scrollButtons = new CinderboxTerminalScrollButtons(services);
        RefreshPhotos();
        // The store's current photo starts selected when it is in the album.
        string storePhoto = services.Save.Current.StorePhotoFileName ?? "";
        // Falls back to the newest photo, or to no selection when the album is empty.
        selectedPhotoId = photos.Any(photo => photo.PhotoId.Equals(storePhoto, StringComparison.OrdinalIgnoreCase))
            ? storePhoto
            : photos.FirstOrDefault()?.PhotoId ?? "";
        RebuildLayout();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Rebuilding first makes the hit tests use the current window size and scroll position.
        RebuildLayout();
        // Arrows are tested before anything else; an arrow placed inside the grid's right edge
        // would otherwise also select the thumbnail under it.
        if (scrollButtons.ReceiveLeftClick(x, y, playSound))
            return;

        if (closeBounds.Contains(x, y))
        {
            if (playSound)
                Game1.playSound("bigDeSelect");
            // Leaving through the normal exit path runs cleanupBeforeExit, which releases the
            // photo textures.
            exitThisMenu(false);
            return;
        }

        if (backBounds.Contains(x, y))
        {
            if (playSound)
                Game1.playSound("shwip");
            NavigateTo(onBack());
            return;
        }

        // Only thumbnails in the current scroll window are hit-tested; selecting plays a sound but
        // does not confirm.
        foreach ((PhotoState photo, Rectangle bounds) in visibleThumbnails)
        {
            if (!bounds.Contains(x, y))
                continue;

            selectedPhotoId = photo.PhotoId;
            if (playSound)
                Game1.playSound("smallSelect");
            return;
        }

        PhotoState? selected = GetSelectedPhoto();
        // Same condition under which draw shows the button, so a click there does nothing when the
        // button is hidden.
        if (onPhotoChosen is not null && selected is not null && confirmBounds.Contains(x, y))
        {
            if (playSound)
                Game1.playSound("bigSelect");
            NavigateTo(onPhotoChosen(selected));
        }
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // The wheel scrolls only while the pointer is over the grid.
        if (!gridBounds.Contains(Game1.getMousePosition(true)))
            return;

        // Wheel down (negative) moves one row toward the older photos.
        if (ScrollRows(direction < 0 ? 1 : -1))
            Game1.playSound("shwip");
    }

    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds)
    {
        base.gameWindowSizeChanged(oldBounds, newBounds);
        width = Game1.uiViewport.Width;
        height = Game1.uiViewport.Height;
        RebuildLayout();
    }

    public override void draw(SpriteBatch b)
    {
        RebuildLayout();
        Point mouse = Game1.getMousePosition(true);
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);
        Rectangle frame = GetFrameDestination();
        b.Draw(Game1.staminaRect, backgroundBounds, BackgroundColor);
        b.Draw(frameTexture, frame, Color.White);
        // The title strip sits between the back and close buttons.
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("photo_album.title"), Scale(TitleArea), TextColor, 1f, 0.55f, UiTextAlignment.Center);

        b.Draw(Game1.staminaRect, gridBounds, PanelColor);
        DrawBorder(b, gridBounds, BorderColor, 3);
        // Empty-album text; visibleThumbnails is then empty as well, so nothing else is drawn in
        // the grid.
        if (photos.Count == 0)
        {
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("photo_album.empty"), gridBounds, TextColor, 0.85f, 0.5f, UiTextAlignment.Center, UiTextVerticalAlignment.Center, 3);
        }

        foreach ((PhotoState photo, Rectangle bounds) in visibleThumbnails)
        {
            bool hovered = bounds.Contains(mouse);
            Rectangle drawn = UiMotion.AnimateBounds(this, bounds, hovered, 1.025f, 0.98f);
            DrawPhoto(b, photo, drawn);
            bool selected = photo.PhotoId.Equals(selectedPhotoId, StringComparison.OrdinalIgnoreCase);
            // The selected thumbnail gets a thicker, red-orange border.
            DrawBorder(b, drawn, selected ? SelectedBorderColor : BorderColor, selected ? 4 : 2);
        }

        Rectangle preview = Scale(PreviewArea);
        b.Draw(Game1.staminaRect, preview, PanelColor);
        PhotoState? selectedPhoto = GetSelectedPhoto();
        if (selectedPhoto is not null)
        {
            DrawPhoto(b, selectedPhoto, preview);
        }

        DrawBorder(b, preview, BorderColor, 3);
        // The confirm button is drawn only when the caller wants a choice and a photo is selected.
        if (onPhotoChosen is not null && selectedPhoto is not null)
        {
            bool hovered = confirmBounds.Contains(mouse);
            Rectangle drawn = UiMotion.AnimateBounds(this, confirmBounds, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
            b.Draw(Game1.staminaRect, drawn, hovered ? Color.White : PanelColor);
            DrawBorder(b, drawn, BorderColor, 3);
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("terminal.tooltip.upload.title"), drawn, TextColor, 0.9f, 0.5f, UiTextAlignment.Center);
            TerminalTooltip.Queue(services, confirmBounds, "terminal.tooltip.upload.title", "terminal.tooltip.upload.description");
        }

        DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse));
        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse));
        TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
        TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
        // Drawn after the panels so the arrows sit on top of the grid.
        scrollButtons.Draw(b, mouse);
        drawMouse(b);
    }

    protected override void cleanupBeforeExit()
    {
        DisposePhotoTextures();
        base.cleanupBeforeExit();
    }

    /// <summary>
    /// The next screen is installed by assigning activeClickableMenu directly, not by exiting. The
    /// textures are therefore released here first.
    /// </summary>
    private void NavigateTo(IClickableMenu menu)
    {
        DisposePhotoTextures();
        Game1.activeClickableMenu = menu;
    }

    /// <summary>
    /// The album holds every saved photo whose image is on this computer, newest first.
    /// </summary>
    private void RefreshPhotos()
    {
        // A photo without an id, or without a readable local path, is left out. Ties on creation
        // time are ordered by id so the order is stable.
        photos = services.Save.Current.Photos
            .Where(photo => !string.IsNullOrWhiteSpace(photo.PhotoId) && services.Photos.TryGetLocalPhotoPath(photo.PhotoId, out _))
            .OrderByDescending(photo => photo.CreatedUtcTicks)
            .ThenBy(photo => photo.PhotoId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private PhotoState? GetSelectedPhoto()
    {
        // Returns null when nothing is selected or the selected id is not among the listed photos.
        return photos.FirstOrDefault(photo => photo.PhotoId.Equals(selectedPhotoId, StringComparison.OrdinalIgnoreCase));
    }

    private void RebuildLayout()
    {
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        Rectangle frame = GetFrameDestination();
        // The background is 272 by 176 unscaled pixels at (48, 53) inside the centred frame. Every
        // Scale call is relative to it.
        backgroundBounds = new Rectangle(frame.X + BackgroundOffset.X * PixelScale, frame.Y + BackgroundOffset.Y * PixelScale, 272 * PixelScale, 176 * PixelScale);
        closeBounds = Scale(CloseArea);
        backBounds = Scale(BackArea);
        gridBounds = Scale(GridArea);
        confirmBounds = Scale(ConfirmArea);
        // Keeps scrollRow valid before it picks the first visible photo.
        scrollRow = Math.Clamp(scrollRow, 0, GetMaxScrollRow());

        visibleThumbnails.Clear();
        int cellWidth = (GridArea.Width - ThumbnailGap * (Columns + 1)) / Columns;
        int cellHeight = (GridArea.Height - ThumbnailGap * (VisibleRows + 1)) / VisibleRows;
        // First visible index; scrollRow 1 shows photos 3 through 11.
        int first = scrollRow * Columns;
        // Stops at the end of the list, so a partly filled last row leaves its cells empty.
        for (int index = first; index < photos.Count && index < first + Columns * VisibleRows; index++)
        {
            int visibleIndex = index - first;
            var raw = new Rectangle(
                GridArea.X + ThumbnailGap + visibleIndex % Columns * (cellWidth + ThumbnailGap),
                GridArea.Y + ThumbnailGap + visibleIndex / Columns * (cellHeight + ThumbnailGap),
                cellWidth,
                cellHeight);
            visibleThumbnails.Add((photos[index], Scale(raw)));
        }

        // The grid is the only scroll target. The arrows call CanScrollRows and ScrollRows against
        // the live scrollRow.
        scrollButtons.Rebuild(frame, new CinderboxTerminalScrollButtons.Target(gridBounds, CanScrollRows, ScrollRows));
    }

    private int GetMaxScrollRow()
    {
        // Rows rounded up: 10 photos make (10 + 2) / 3 = 4 rows. The maximum is then 4 - 3 = 1,
        // and 0 for nine or fewer photos.
        int rows = (photos.Count + Columns - 1) / Columns;
        return Math.Max(0, rows - VisibleRows);
    }

    private bool CanScrollRows(int direction)
    {
        // Direction below zero asks about moving toward the newest photos, anything else toward
        // the oldest.
        return direction < 0 ? scrollRow > 0 : scrollRow < GetMaxScrollRow();
    }

    private bool ScrollRows(int direction)
    {
        int previous = scrollRow;
        // Math.Sign limits any direction to one row per call. The return tells the caller whether
        // a sound should play.
        scrollRow = Math.Clamp(scrollRow + Math.Sign(direction), 0, GetMaxScrollRow());
        return scrollRow != previous;
    }

    /// <summary>
    /// Draws a photo fitted inside the bounds, keeping its proportions; a photo that can't be
    /// read leaves the area blank.
    /// </summary>
    private void DrawPhoto(SpriteBatch b, PhotoState photo, Rectangle bounds)
    {
        Texture2D? texture = GetPhotoTexture(photo);
        if (texture is null || texture.Width <= 0 || texture.Height <= 0)
            return;

        // Uniform scale that fits the smaller ratio. A 1920 by 1080 image in the 464 by 384
        // preview scales by min(0.242, 0.356) = 0.242. It is drawn 464 by 261 and centred
        // vertically.
        float scale = Math.Min(bounds.Width / (float)texture.Width, bounds.Height / (float)texture.Height);
        // Truncation can round a tiny image down to zero, so each side is kept at least one pixel.
        int drawnWidth = Math.Max(1, (int)(texture.Width * scale));
        int drawnHeight = Math.Max(1, (int)(texture.Height * scale));
        b.Draw(texture, new Rectangle(bounds.Center.X - drawnWidth / 2, bounds.Center.Y - drawnHeight / 2, drawnWidth, drawnHeight), Color.White);
    }

    private Texture2D? GetPhotoTexture(PhotoState photo)
    {
        // After disposal, returning null keeps draw from creating textures that would never be
        // released.
        if (disposed)
            return null;
        // A cached null also counts as a hit, so a missing or failed image is not looked up again.
        if (photoTextures.TryGetValue(photo.PhotoId, out Texture2D? cached))
            return cached;

        Texture2D? texture = null;
        if (services.Photos.TryGetLocalPhotoPath(photo.PhotoId, out var path))
        {
            try
            {
                using var stream = File.OpenRead(path);
                texture = Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
            }
            catch (Exception exception)
            {
                // An unreadable image stays blank and is not retried while the album is open.
                services.Monitor.Log($"COS photo album image failed to load: photo={photo.PhotoId}, error={exception.Message}", StardewModdingAPI.LogLevel.Warn);
            }
        }

        // Stored even when null, covering both a missing local path and a failed read.
        photoTextures[photo.PhotoId] = texture;
        return texture;
    }

    private void DisposePhotoTextures()
    {
        // Both the exit path and NavigateTo may call this; the flag makes the second call do
        // nothing.
        if (disposed)
            return;

        disposed = true;
        foreach (Texture2D? texture in photoTextures.Values)
            texture?.Dispose();
        photoTextures.Clear();
    }

    private Rectangle GetFrameDestination()
    {
        int frameWidth = frameTexture.Width * PixelScale;
        int frameHeight = frameTexture.Height * PixelScale;
        // Centres the frame at four times its texture size on the UI viewport.
        return new Rectangle((Game1.uiViewport.Width - frameWidth) / 2, (Game1.uiViewport.Height - frameHeight) / 2, frameWidth, frameHeight);
    }

    private Rectangle Scale(Rectangle source)
    {
        // Converts an unscaled background rectangle to screen space: each coordinate and size
        // times four, offset by the background's corner.
        return new Rectangle(backgroundBounds.X + source.X * PixelScale, backgroundBounds.Y + source.Y * PixelScale, source.Width * PixelScale, source.Height * PixelScale);
    }

    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered)
    {
        // Left half of the texture is the normal state, right half the hovered state.
        int stateWidth = texture.Width / 2;
        Rectangle source = new(hovered ? stateWidth : 0, 0, stateWidth, texture.Height);
        b.Draw(texture, UiMotion.AnimateBounds(this, destination, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale), source, Color.White);
    }

    private static void DrawBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
    {
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    /// <summary>
    /// Converts inclusive corner pixels to a size, so 249 to 264 gives a 16-pixel-wide area.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom) => new(left, top, right - left + 1, bottom - top + 1);
}
