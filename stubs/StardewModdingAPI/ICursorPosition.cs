// Stand-in for the game's mod loader (SMAPI): where the cursor was when a button was pressed.
using Microsoft.Xna.Framework;

namespace StardewModdingAPI;

public interface ICursorPosition
{
    /// <summary>The cursor position in screen pixels.</summary>
    Vector2 ScreenPixels { get; }

    /// <summary>The tile the player would act on (the cursor's tile, or a tile next to the player when the cursor is out of reach).</summary>
    Vector2 GrabTile { get; }
}

public sealed class CursorPosition : ICursorPosition
{
    public CursorPosition(Vector2 screenPixels, Vector2 grabTile)
    {
        this.ScreenPixels = screenPixels;
        this.GrabTile = grabTile;
    }

    public Vector2 ScreenPixels { get; }

    public Vector2 GrabTile { get; }
}
