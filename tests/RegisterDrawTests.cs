using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>
/// A cash register is drawn facing the way the player turned it, from the three frames side by side of its art (facing
/// down the left frame, up the middle one, left or right the right one): where it would be placed while the player
/// holds it (Object.drawPlacementBounds patch), and once placed (Object.draw patch). Its art is blank here, so each
/// frame is painted its own colour, as in DrawPatchTests.
/// </summary>
public class RegisterDrawTests
{
    private const string Register = "(BC)bratelio.COS.CashRegister";

    /// <summary>The colours the left, middle and right frames are painted.</summary>
    private static readonly Color[] FrameColours = [Color.Red, Color.Yellow, Color.Blue];

    /// <summary>Some pixel of the area is the colour drawn at the opacity over the cleared screen (give or take rounding).</summary>
    private static bool Shows(Texture2D frame, Rectangle area, Color colour, float opacity)
    {
        Color seen = Color.Lerp(Color.CornflowerBlue, colour, opacity);
        return DrawPatchTests.Pixels(frame, area).Any(pixel => Math.Abs(pixel.R - seen.R) <= 3 && Math.Abs(pixel.G - seen.G) <= 3 && Math.Abs(pixel.B - seen.B) <= 3);
    }

    [Fact]
    public void ARegisterShowsTheFrameForTheWayThePlayerTurnedItWhereItWouldBePlacedAndOncePlaced()
    {
        GameThread.Run(host => DrawPatchTests.Painted(DrawPatchTests.ModArt("assets/furniture/cash_register_sheet.png"), (x, _) => FrameColours[x / 16], () =>
        {
            GameLocation shed = TestStore.Shed;
            host.Execute($"warp {shed.NameOrUniqueName} 6 11");
            host.Execute($"add {Register} 2");
            host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == Register)}");
            host.Execute("tick");
            var tile = new Vector2(9, 11);
            // A register stands on its tile and the one above.
            Rectangle drawn = DrawPatchTests.OnScreen(new Rectangle((int)tile.X * 64, (int)tile.Y * 64 - 64, 64, 128));
            Vector2 cursor = Game1.GlobalToLocal(Game1.viewport, tile * 64f + new Vector2(32f));
            Game1.setMousePositionRaw((int)cursor.X, (int)cursor.Y);
            try
            {
                using (Texture2D frame = DrawPatchTests.Frame(host))
                    Assert.True(Shows(frame, drawn, FrameColours[0], 0.75f), "facing down, where it would be placed");
                // A right click with the register in hand turns it from facing down (2) to facing left (3).
                host.Execute($"press MouseRight {(int)cursor.X} {(int)cursor.Y}");
                using (Texture2D frame = DrawPatchTests.Frame(host))
                    Assert.True(Shows(frame, drawn, FrameColours[2], 0.75f), "facing left, where it would be placed");

                host.Execute($"place {tile.X} {tile.Y}");
                Game1.setMousePositionRaw(0, 0);
                using (Texture2D frame = DrawPatchTests.Frame(host))
                    Assert.True(Shows(frame, drawn, FrameColours[2], 1f), "placed facing left");
            }
            finally
            {
                if (shed.objects.TryGetValue(tile, out StardewValley.Object? placed))
                {
                    placed.performRemoveAction();
                    shed.objects.Remove(tile);
                }

                // Turned back to facing down for the registers other tests place, and the one left over taken back.
                for (int i = 0; i < 3; i++)
                    host.Execute("press MouseRight 100 100");
                Game1.player.reduceActiveItemByOne();
            }
        }));
    }
}
