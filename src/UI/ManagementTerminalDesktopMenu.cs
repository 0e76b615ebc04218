using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The management terminal's desktop: one tile for each app the viewing player has unlocked
/// (ProgressionState.UnlockedAppIds), in a fixed order. A click on a tile replaces the desktop with
/// that app's screen; every app's back button opens a fresh desktop again, and the close button
/// closes the terminal.
/// </summary>
public sealed class ManagementTerminalDesktopMenu : IClickableMenu
{
    private const int PixelScale = 4;
    private const int AppColumns = 5;
    /// <summary>Offset of the background inside the frame, in unscaled frame pixels.</summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Color BackgroundColor = new(255, 211, 133);
    private static readonly Color TileColor = new(255, 226, 159);
    private static readonly Color TileBorderColor = new(92, 72, 42);
    private static readonly Color TextColor = new(111, 45, 33);

    /// <summary>Areas in unscaled background pixels, placed by ScaleFromBackground.</summary>
    private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly Rectangle EmptyTextArea = new(16, 64, 240, 48);
    private static readonly Point AppOrigin = new(16, 40);
    private static readonly Point AppTileSize = new(40, 44);
    private const int AppTileGap = 8;
    /// <summary>Label strip at the bottom of a tile, in unscaled tile pixels.</summary>
    private static readonly Rectangle AppLabelArea = new(2, 30, 36, 12);
    private static readonly Rectangle AppGlyphArea = new(6, 4, 28, 24);

    /// <summary>
    /// The desktop's apps in display order, each id with the screen it opens. The ids are those
    /// of the unlock command; each is matched to its screen by what that screen is:
    /// shop = the shop ledger (ShopAppMenu: revenue, likes and traffic of the stores),
    /// taobao = the online supplier market (PurchaseAppShellMenu: suppliers, cart and order),
    /// weixin = the store's own page (ComprehensiveMenu: name, photo, reviews, showcase, contracts
    /// and planning), find_shops = finding new suppliers (FindShopsMenu), contracts = the business
    /// licenses whose rewards unlock shops, suppliers and contracts (BusinessLicenseMenu),
    /// marketing = the value tag manual (MarketingManualMenu), employees = staff (EmployeeMenu),
    /// album = the camera's photos (PhotoAlbumMenu). The "showcase" id has no tile: it unlocks
    /// the showcase page inside the store's page (ShopProfileService.IsComprehensiveShowcaseUnlocked).
    /// </summary>
    private static readonly AppEntry[] Apps =
    {
        new("shop", services => new ShopAppMenu(services)),
        new("taobao", services => new PurchaseAppShellMenu(services)),
        new("weixin", services => new ComprehensiveMenu(services)),
        new("find_shops", services => new FindShopsMenu(services)),
        new("contracts", services => new BusinessLicenseMenu(services)),
        new("marketing", services => new MarketingManualMenu(services)),
        new("employees", services => new EmployeeMenu(services)),
        new("album", services => new PhotoAlbumMenu(services, null, () => new ManagementTerminalDesktopMenu(services)))
    };

    private readonly ServiceHub services;
    private readonly Texture2D frameTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly List<AppTile> tiles = new();
    private Rectangle viewport;
    private Rectangle closeBounds;

    public ManagementTerminalDesktopMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        RebuildLayout();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Unlocks can change while the desktop is open (a command, a license), so the tiles are
        // rebuilt before every hit test as well as every draw.
        RebuildLayout();
        if (closeBounds.Contains(x, y))
        {
            if (playSound)
                Game1.playSound("bigDeSelect");
            Game1.activeClickableMenu = null;
            return;
        }

        foreach (AppTile tile in tiles)
        {
            if (!tile.Bounds.Contains(x, y))
                continue;

            if (playSound)
                Game1.playSound("bigSelect");
            // The app replaces the desktop rather than stacking on it; its back button builds a
            // new desktop.
            Game1.activeClickableMenu = tile.App.Open(services);
            return;
        }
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
        Rectangle background = GetBackgroundDestination(frame);
        // The background fill goes first so the frame art overlaps its edges.
        b.Draw(Game1.staminaRect, background, BackgroundColor);
        b.Draw(frameTexture, frame, Color.White);

        if (tiles.Count == 0)
        {
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("terminal.desktop.empty"), ScaleFromBackground(background, EmptyTextArea), TextColor, 1f, 0.55f, UiTextAlignment.Center, UiTextVerticalAlignment.Center, 2);
        }

        foreach (AppTile tile in tiles)
        {
            bool hovered = tile.Bounds.Contains(mouse);
            Rectangle drawn = UiMotion.AnimateBounds(this, tile.Bounds, hovered, 1.04f, 0.97f);
            b.Draw(Game1.staminaRect, drawn, hovered ? Color.White : TileColor);
            DrawBorder(b, drawn, TileBorderColor, 3);
            string title = I18n.Get("terminal.app." + tile.App.Id + ".title");
            // The tile shows the app's initial large and its name below it.
            string glyph = string.IsNullOrWhiteSpace(title) ? "?" : title.Trim()[..1].ToUpperInvariant();
            UiText.DrawBounded(b, Game1.dialogueFont, glyph, ScaleLocal(drawn, AppGlyphArea), TextColor, 1.2f, 0.6f, UiTextAlignment.Center, showOverflowTooltip: false);
            UiText.DrawBounded(b, Game1.smallFont, title, ScaleLocal(drawn, AppLabelArea), TextColor, 0.8f, 0.45f, UiTextAlignment.Center);
            TerminalTooltip.Queue(services, tile.Bounds, "terminal.app." + tile.App.Id + ".title", "terminal.app." + tile.App.Id + ".description");
        }

        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse));
        TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");
        drawMouse(b);
    }

    private void RebuildLayout()
    {
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        Rectangle background = GetBackgroundDestination(GetFrameDestination());
        closeBounds = ScaleFromBackground(background, CloseArea);
        ProgressionState progression = services.ProgressScopes.GetForViewer();
        tiles.Clear();
        foreach (AppEntry app in Apps)
        {
            if (!progression.UnlockedAppIds.Contains(app.Id, StringComparer.OrdinalIgnoreCase))
                continue;

            int index = tiles.Count;
            var raw = new Rectangle(
                AppOrigin.X + index % AppColumns * (AppTileSize.X + AppTileGap),
                AppOrigin.Y + index / AppColumns * (AppTileSize.Y + AppTileGap),
                AppTileSize.X,
                AppTileSize.Y);
            tiles.Add(new AppTile(app, ScaleFromBackground(background, raw)));
        }
    }

    private Rectangle GetFrameDestination()
    {
        int frameWidth = frameTexture.Width * PixelScale;
        int frameHeight = frameTexture.Height * PixelScale;
        return new Rectangle((Game1.uiViewport.Width - frameWidth) / 2, (Game1.uiViewport.Height - frameHeight) / 2, frameWidth, frameHeight);
    }

    private static Rectangle GetBackgroundDestination(Rectangle frame)
    {
        // The same 272x176 background (1088x704 on screen) every terminal app draws in.
        return new Rectangle(frame.X + BackgroundOffset.X * PixelScale, frame.Y + BackgroundOffset.Y * PixelScale, 272 * PixelScale, 176 * PixelScale);
    }

    private static Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
    {
        return new Rectangle(background.X + source.X * PixelScale, background.Y + source.Y * PixelScale, source.Width * PixelScale, source.Height * PixelScale);
    }

    /// <summary>Places an area given in unscaled tile pixels inside a (possibly animated) tile.</summary>
    private static Rectangle ScaleLocal(Rectangle tile, Rectangle source)
    {
        float scaleX = tile.Width / (float)AppTileSize.X;
        float scaleY = tile.Height / (float)AppTileSize.Y;
        return new Rectangle(
            tile.X + (int)MathF.Round(source.X * scaleX),
            tile.Y + (int)MathF.Round(source.Y * scaleY),
            (int)MathF.Round(source.Width * scaleX),
            (int)MathF.Round(source.Height * scaleY));
    }

    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered)
    {
        // Normal state on the left half of the texture, hovered state on the right half.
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

    private static Rectangle FromInclusive(int left, int top, int right, int bottom) => new(left, top, right - left + 1, bottom - top + 1);

    private sealed record AppEntry(string Id, Func<ServiceHub, IClickableMenu> Open);

    private sealed record AppTile(AppEntry App, Rectangle Bounds);
}
