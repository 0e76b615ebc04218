/*
 * Shows a full-screen menu with a centered pixel-art frame scaled four times, a colored panel
 * behind it, a title, and a bordered content box holding two localized text blocks. A back button
 * returns the player to ManagementTerminalDesktopMenu. Every rectangle is worked out from the
 * frame texture's size: the frame is centered, the panel is placed at a fixed offset inside it,
 * and the content box and back button sit at source-pixel positions relative to the panel. The
 * constructor fixes the content box and back button from the viewport size at that moment, while
 * draw works out the frame and panel again on every call.
 */
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class RenovationAppMenu : IClickableMenu
{
    /// <summary>
    /// Each source pixel of the frame art and of the area rectangles below covers 4×4 screen
    /// pixels.
    /// </summary>
    private const int PixelScale = 4;
    /// <summary>
    /// Panel origin inside the frame, in frame-texture pixels; scaled, it lies (192, 212) screen
    /// pixels from the frame's top-left corner.
    /// </summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    private static readonly Rectangle BackArea = new(7, 5, 16, 16);
    /// <summary>
    /// Panel-space pixels; ScaleFromBackground turns this into a 960×432 box starting 64 px right
    /// of and 192 px below the panel's origin.
    /// </summary>
    private static readonly Rectangle ContentArea = new(16, 48, 240, 108);

    private readonly ServiceHub services;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backButtonTexture;
    /// <summary>
    /// Covers the whole UI viewport and is used only for the dimming overlay in draw.
    /// </summary>
    private readonly Rectangle viewport;
    private readonly Rectangle contentRect;
    private readonly ClickableComponent backButton;

    public RenovationAppMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        // Only the panel's position is needed here, so the frame rectangle is passed straight
        // through.
        Rectangle backgroundDestination = GetBackgroundDestination(GetFrameDestination());
        contentRect = ScaleFromBackground(backgroundDestination, ContentArea);
        backButton = new ClickableComponent(ScaleFromBackground(backgroundDestination, BackArea), "back");
    }

    /// <summary>
    /// Clicks outside the back button are ignored; a hit replaces the active menu rather than
    /// closing this one.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (!backButton.bounds.Contains(x, y))
            return;

        if (playSound)
            Game1.playSound("smallSelect");
        Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);

        Rectangle frame = GetFrameDestination();
        Rectangle background = GetBackgroundDestination(frame);
        // The panel is filled before the frame so the frame texture is drawn over its edges.
        b.Draw(Game1.staminaRect, background, new Color(255, 211, 133));
        b.Draw(frameTexture, frame, Color.White);

        string title = I18n.Get("renovation_app.title");
        // The title box is inset 96 px from each side of the panel and starts 72 px below its top.
        UiText.DrawBounded(b, Game1.smallFont, title, new Rectangle(background.X + 96, background.Y + 72, background.Width - 192, 112), new Color(111, 45, 33), 1f, 0.55f, UiTextAlignment.Center);

        b.Draw(Game1.staminaRect, contentRect, new Color(255, 226, 159));
        DrawBorder(b, contentRect, new Color(92, 72, 42), 3);
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("renovation_app.placeholder"), new Rectangle(contentRect.X + 52, contentRect.Y + 40, contentRect.Width - 104, 88), new Color(42, 57, 61), 0.85f, 0.5f, UiTextAlignment.Left);
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("renovation_app.next_module_notice"), new Rectangle(contentRect.X + 52, contentRect.Y + 128, contentRect.Width - 104, contentRect.Height - 168), new Color(75, 87, 89), 0.78f, 0.48f, UiTextAlignment.Left, UiTextVerticalAlignment.Top, 3, true);

        Point mouse = Game1.getMousePosition(true);
        // The button is shown in its hovered state while the mouse is inside its bounds.
        DrawTwoStateTexture(b, backButtonTexture, backButton.bounds, backButton.bounds.Contains(mouse));
        // The tooltip is queued again on every draw call for the button's current bounds.
        TerminalTooltip.Queue(services, backButton.bounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");

        // The cursor is drawn last so it stays above everything else in the menu.
        drawMouse(b, false);
    }

    private Rectangle GetFrameDestination()
    {
        int width = frameTexture.Width * PixelScale;
        int height = frameTexture.Height * PixelScale;
        // Integer division centers the scaled frame; if the frame is larger than the viewport, X
        // or Y becomes negative.
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }

    private Rectangle GetBackgroundDestination(Rectangle frame)
    {
        // The size is fixed at 1088×704 (272×176 source pixels) whatever the frame texture's size.
        return new Rectangle(frame.X + BackgroundOffset.X * PixelScale, frame.Y + BackgroundOffset.Y * PixelScale, 1088, 704);
    }

    private Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
    {
        // For example, BackArea (7, 5, 16, 16) becomes a 64×64 rectangle 28 px right of and 20 px
        // below the panel origin.
        return new Rectangle(background.X + source.X * PixelScale, background.Y + source.Y * PixelScale, source.Width * PixelScale, source.Height * PixelScale);
    }

    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered)
    {
        // The texture holds two equal states side by side, normal on the left and hovered on the
        // right; an odd width loses its last column.
        int stateWidth = texture.Width / 2;
        Rectangle source = new(hovered ? stateWidth : 0, 0, stateWidth, texture.Height);
        // The destination goes through UiMotion.AnimateBounds with the hover flag and the default
        // hover and pressed scales before the draw.
        b.Draw(texture, UiMotion.AnimateBounds(this, destination, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale), source, Color.White);
    }

    private void DrawBorder(SpriteBatch b, Rectangle rect, Color color, int thickness)
    {
        // Four strips, top, bottom, left and right, all lie inside rect and overlap at the
        // corners.
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        b.Draw(Game1.staminaRect, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }
}
