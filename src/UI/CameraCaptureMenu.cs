/*
 * Lets the player position a frame on screen and request a photo of the area inside it.
 * SetFramePosition is the only place that places the frame, so the frame, the 512x768 capture area
 * inset 32 pixels within it, and the OK button beside it always move together. A left click on the
 * frame border starts a drag, held clicks move the frame, and releasing ends the drag. Clicking OK
 * passes the capture area to the photo service. While that service reports a pending capture,
 * clicks are ignored, the menu refuses to close, and nothing is drawn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class CameraCaptureMenu : IClickableMenu
{
    private const int OkButtonWidth = 96;
    private const int OkButtonHeight = 64;
    private const int OkButtonGap = 16;

    private readonly ServiceHub services;
    private Rectangle frameBounds;
    private Rectangle captureBounds;
    private Rectangle okBounds;
    private bool dragging;
    /// <summary>
    /// Cursor offset from the frame's top-left corner when the drag starts, so the frame keeps that
    /// grip point instead of jumping under the cursor.
    /// </summary>
    private Point dragOffset;

    public CameraCaptureMenu(ServiceHub services) : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, false)
    {
        this.services = services;
        // The width used for centering is the frame (32 + 512 + 32 = 576) plus the gap and the OK
        // button, 688 in all, so the pair is centered together; 832 is the frame height.
        int frameWidth = 512 + 32 + 32 + OkButtonGap + OkButtonWidth;
        int x = Math.Max(0, (Game1.uiViewport.Width - frameWidth) / 2);
        int y = Math.Max(0, (Game1.uiViewport.Height - 832) / 2);
        this.SetFramePosition(x, y);
    }

    public override bool readyToClose()
    {
        return !this.services.Photos.IsCapturePending;
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (this.services.Photos.IsCapturePending)
        {
            return;
        }

        // OK is tested first, so a click on it never also starts a drag when the button has been
        // moved inside the frame.
        if (this.okBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("cameraNoise");
            }

            this.services.Photos.QueueCapture(this.captureBounds);
            return;
        }

        if (this.frameBounds.Contains(x, y) && !this.captureBounds.Contains(x, y))
        {
            this.dragging = true;
            this.dragOffset = new Point(x - this.frameBounds.X, y - this.frameBounds.Y);
            if (playSound)
            {
                Game1.playSound("shiny4");
            }
        }
    }

    public override void leftClickHeld(int x, int y)
    {
        if (!this.dragging || this.services.Photos.IsCapturePending)
        {
            return;
        }

        this.SetFramePosition(x - this.dragOffset.X, y - this.dragOffset.Y);
    }

    public override void releaseLeftClick(int x, int y)
    {
        this.dragging = false;
    }

    public override void receiveRightClick(int x, int y, bool playSound = true)
    {
        if (this.services.Photos.IsCapturePending)
        {
            return;
        }

        if (playSound)
        {
            Game1.playSound("bigDeSelect");
        }

        Game1.exitActiveMenu();
    }

    public override void draw(SpriteBatch b)
    {
        if (this.services.Photos.IsCapturePending)
        {
            return;
        }

        var frame = this.services.Photos.GetCameraFrameTexture();
        if (frame is null)
        {
            IClickableMenu.drawTextureBox(b, this.frameBounds.X, this.frameBounds.Y, this.frameBounds.Width, this.frameBounds.Height, Color.White);
        }
        else
        {
            b.Draw(frame, this.frameBounds, frame.Bounds, Color.White);
        }

        this.DrawOkButton(b);
        this.drawMouse(b);
    }

    private void SetFramePosition(int x, int y)
    {
        // On a viewport smaller than the 576x832 frame, min and max swap, so the frame can slide
        // into negative coordinates up to 0; e.g. width 500 allows X from -76 to 0, and height
        // 1000 allows Y from 0 to 168.
        int minX = Math.Min(0, Game1.uiViewport.Width - 576);
        int minY = Math.Min(0, Game1.uiViewport.Height - 832);
        int maxX = Math.Max(0, Game1.uiViewport.Width - 576);
        int maxY = Math.Max(0, Game1.uiViewport.Height - 832);

        int clampedX = Math.Clamp(x, minX, maxX);
        int clampedY = Math.Clamp(y, minY, maxY);
        this.frameBounds = new Rectangle(clampedX, clampedY, 576, 832);
        this.captureBounds = new Rectangle(this.frameBounds.X + 32, this.frameBounds.Y + 32, 512, 768);
        int okX = this.frameBounds.Right + OkButtonGap;
        // If the button would pass the viewport's right edge, it moves inside the frame's right
        // edge; e.g. frame Right 1280 on a 1280-wide viewport gives 1296 + 96 > 1280, so okX
        // becomes 1280 - 96 - 16 = 1168.
        if (okX + OkButtonWidth > Game1.uiViewport.Width)
        {
            okX = this.frameBounds.Right - OkButtonWidth - OkButtonGap;
        }

        this.okBounds = new Rectangle(okX, this.captureBounds.Center.Y - (OkButtonHeight / 2), OkButtonWidth, OkButtonHeight);
    }

    private void DrawOkButton(SpriteBatch b)
    {
        bool hover = this.okBounds.Contains(Game1.getMousePosition(true));
        Rectangle animated = UiMotion.AnimateBounds(this, this.okBounds, hover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        IClickableMenu.drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), animated.X, animated.Y, animated.Width, animated.Height, hover ? Color.Wheat : Color.White);

        string text = I18n.Get("camera.ok");
        float scale = 0.9f;
        // OkButtonGap also serves as the total horizontal padding (8 on each side), and the label
        // may shrink to half size to fit.
        UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle(animated.X + 8, animated.Y + 6, animated.Width - OkButtonGap, animated.Height - 12), Game1.textColor, scale, minScale: 0.5f, alignment: UiTextAlignment.Center, verticalAlignment: UiTextVerticalAlignment.Center);
    }
}
