// Stand-in for the game (StardewValley): the screen helpers of Utility (safe area, on-screen test, UI scale, centring).
using Microsoft.Xna.Framework;

namespace StardewValley;

public static partial class Utility
{
    /// <summary>The part of the screen the UI may use, in UI pixels (the whole UI viewport).</summary>
    public static Rectangle getSafeArea()
    {
        return new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
    }

    /// <summary>Whether a world pixel position lies on the world view, or within some pixels of it.</summary>
    public static bool isOnScreen(Vector2 positionNonTile, int acceptableDistanceFromScreen)
    {
        xTile.Dimensions.Rectangle view = Game1.viewport;
        return positionNonTile.X > view.X - acceptableDistanceFromScreen
            && positionNonTile.X < view.X + view.Width + acceptableDistanceFromScreen
            && positionNonTile.Y > view.Y - acceptableDistanceFromScreen
            && positionNonTile.Y < view.Y + view.Height + acceptableDistanceFromScreen;
    }

    /// <summary>A UI pixel coordinate as a screen pixel coordinate. The stand-in's UI scale is 1.</summary>
    public static float ModifyCoordinateFromUIScale(float coordinate)
    {
        return coordinate;
    }

    /// <summary>The top-left corner at which a box of the given size is centred on a view.</summary>
    public static Vector2 getTopLeftPositionForCenteringOnScreen(xTile.Dimensions.Rectangle viewport, int width, int height, int xOffset = 0, int yOffset = 0)
    {
        return new Vector2(viewport.Width / 2 - width / 2 + xOffset, viewport.Height / 2 - height / 2 + yOffset);
    }
}
