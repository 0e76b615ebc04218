using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The up and down arrows a terminal screen shows beside each of its scrolling lists. A screen
/// rebuilds them with the frame and its list areas (targets); each target brings delegates, so
/// the arrows always read and move the screen's current scroll. Direction is -1 toward the top of
/// a list and 1 toward its end.
/// </summary>
internal class CinderboxTerminalScrollButtons
{
    private const int PixelScale = 4;
    /// <summary>Arrow size and gap, in unscaled terminal pixels.</summary>
    private const int RawArrowSize = 10;
    private const int RawGap = 2;
    private const int ArrowSize = RawArrowSize * PixelScale;
    private const int Gap = RawGap * PixelScale;

    private readonly ServiceHub services;
    private readonly Texture2D arrowTexture;
    private readonly List<ArrowButton> buttons = new();

    /// <summary>
    /// One scrolling area of a screen. CanScroll tells whether the list can move that way; Scroll
    /// moves it one step and tells whether it moved.
    /// </summary>
    public sealed record Target(Rectangle Bounds, Func<int, bool> CanScroll, Func<int, bool> Scroll);

    public CinderboxTerminalScrollButtons(ServiceHub services)
    {
        this.services = services;
        // The terminal's left arrow, turned a quarter either way: normal state on the left half of
        // the texture, hovered state on the right half.
        arrowTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/button_left.png");
    }

    /// <summary>
    /// Places a pair of arrows just right of each target, the up arrow level with its top and the
    /// down arrow level with its bottom. A pair that would leave the frame goes inside the target's
    /// right edge instead.
    /// </summary>
    public void Rebuild(Rectangle frame, params Target[] targets)
    {
        buttons.Clear();
        foreach (Target target in targets ?? Array.Empty<Target>())
        {
            Rectangle area = target.Bounds;
            if (area.Width <= 0 || area.Height <= 0)
                continue;

            int x = area.Right + Gap;
            if (frame.Width > 0 && x + ArrowSize > frame.Right)
                x = area.Right - ArrowSize;
            int size = Math.Min(ArrowSize, Math.Max(1, area.Height / 2));
            buttons.Add(new ArrowButton(target, -1, new Rectangle(x, area.Y, size, size)));
            buttons.Add(new ArrowButton(target, 1, new Rectangle(x, area.Bottom - size, size, size)));
        }
    }

    /// <summary>
    /// True when the click hit an arrow, whether or not the list moved, so the click goes no
    /// further.
    /// </summary>
    public bool ReceiveLeftClick(int x, int y, bool playSound = true)
    {
        foreach (ArrowButton button in buttons)
        {
            if (!button.Bounds.Contains(x, y))
                continue;

            bool moved = button.Target.CanScroll(button.Direction) && button.Target.Scroll(button.Direction);
            if (playSound)
                Game1.playSound(moved ? "shwip" : "cancel");
            return true;
        }

        return false;
    }

    public void Draw(SpriteBatch b, Point mouse)
    {
        int frameWidth = arrowTexture.Width / 2;
        foreach (ArrowButton button in buttons)
        {
            bool enabled = button.Target.CanScroll(button.Direction);
            bool hovered = enabled && button.Bounds.Contains(mouse);
            Rectangle destination = UiMotion.AnimateBounds(this, button.Bounds, hovered);
            Rectangle source = new(hovered ? frameWidth : 0, 0, frameWidth, arrowTexture.Height);
            // The art points left; a quarter turn clockwise points it up, anticlockwise down. The
            // texture is turned about its centre, which is placed on the button's centre.
            float rotation = button.Direction < 0 ? MathHelper.PiOver2 : -MathHelper.PiOver2;
            b.Draw(
                arrowTexture,
                new Rectangle(destination.Center.X, destination.Center.Y, destination.Width, destination.Height),
                source,
                enabled ? Color.White : Color.White * 0.35f,
                rotation,
                new Vector2(frameWidth / 2f, arrowTexture.Height / 2f),
                SpriteEffects.None,
                1f);
            if (enabled)
            {
                TerminalTooltip.Queue(
                    services,
                    button.Bounds,
                    button.Direction < 0 ? "terminal.tooltip.previous.title" : "terminal.tooltip.next.title",
                    button.Direction < 0 ? "terminal.tooltip.previous.description" : "terminal.tooltip.next.description");
            }
        }
    }

    private sealed record ArrowButton(Target Target, int Direction, Rectangle Bounds);
}
