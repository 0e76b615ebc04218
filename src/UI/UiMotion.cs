using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The shared button motion of the mod's screens: a hovered element grows a little, a pressed one
/// shrinks a little, and both ease back. State is kept per owner (a menu, or a type for static
/// HUDs) and per resting bounds, so every button of a screen moves on its own.
/// </summary>
internal static class UiMotion
{
    public const float DefaultHoverScale = 1.03f;
    public const float DefaultPressedScale = 0.975f;

    /// <summary>Share of the remaining distance to the target scale covered each tick.</summary>
    private const float EaseRate = 0.35f;

    /// <summary>Entries not drawn for this many ticks are dropped when an owner holds many.</summary>
    private const int StaleTicks = 120;
    private const int PruneThreshold = 64;

    /// <summary>
    /// Weak keys, so a closed menu's motion state goes with the menu.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Dictionary<Rectangle, MotionState>> States = new();

    /// <summary>
    /// The bounds to draw this frame for an element resting at <paramref name="bounds"/>. Hit
    /// tests should keep using the resting bounds.
    /// </summary>
    public static Rectangle AnimateBounds(object owner, Rectangle bounds, bool hovered, float hoverScale = DefaultHoverScale, float pressedScale = DefaultPressedScale)
    {
        if (owner is null || bounds.Width <= 0 || bounds.Height <= 0)
            return bounds;

        float target = !hovered
            ? 1f
            : Game1.input.GetMouseState().LeftButton == ButtonState.Pressed ? pressedScale : hoverScale;
        Dictionary<Rectangle, MotionState> states = States.GetOrCreateValue(owner);
        int tick = Game1.ticks;
        if (!states.TryGetValue(bounds, out MotionState? state))
        {
            if (states.Count >= PruneThreshold)
                Prune(states, tick);
            state = new MotionState { Scale = 1f, Tick = tick };
            states[bounds] = state;
        }

        // The scale moves once per tick, whatever the number of draws in it; a long gap (a menu
        // reopened) is capped so the element does not jump.
        int steps = Math.Clamp(tick - state.Tick, 0, 10);
        for (int step = 0; step < steps; step++)
            state.Scale += (target - state.Scale) * EaseRate;
        if (Math.Abs(target - state.Scale) < 0.001f)
            state.Scale = target;
        state.Tick = tick;
        state.LastDrawnTick = tick;
        return ScaleAroundCenter(bounds, state.Scale);
    }

    /// <summary>
    /// Scales a rectangle about its centre. With anti-aliasing on, the growth is kept even on each
    /// axis so both sides move by whole pixels and pixel art is not smeared; off, the size is
    /// simply rounded.
    /// </summary>
    public static Rectangle ScaleAroundCenter(Rectangle bounds, float scale, bool enableAntiAliasing = true)
    {
        int width = (int)MathF.Round(bounds.Width * scale);
        int height = (int)MathF.Round(bounds.Height * scale);
        if (enableAntiAliasing)
        {
            width = bounds.Width + (width - bounds.Width) / 2 * 2;
            height = bounds.Height + (height - bounds.Height) / 2 * 2;
        }

        width = Math.Max(1, width);
        height = Math.Max(1, height);
        return new Rectangle(
            bounds.Center.X - width / 2,
            bounds.Center.Y - height / 2,
            width,
            height);
    }

    private static void Prune(Dictionary<Rectangle, MotionState> states, int tick)
    {
        foreach (Rectangle key in states.Where(pair => tick - pair.Value.LastDrawnTick > StaleTicks).Select(pair => pair.Key).ToList())
            states.Remove(key);
    }

    private sealed class MotionState
    {
        public float Scale { get; set; } = 1f;
        public int Tick { get; set; }
        public int LastDrawnTick { get; set; }
    }
}
