using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>The panel a selected shelf shows above it, seen in the frame the host draws (its box painted, as in DrawPatchTests).</summary>
public class ShelfHudTests
{
    /// <summary>
    /// A wooden shelf has a traffic rule, so its panel holds a third row (the traffic line) under the name and the stock:
    /// the box is drawn one row taller, and a click on that row is the panel's.
    /// </summary>
    [Fact]
    public void AShelfWithATrafficRuleShowsItsTrafficLineInAPanelOneRowTallerThatTakesItsClicks()
    {
        GameThread.Run(host => DrawPatchTests.Painted(Game1.menuTexture, (_, _) => Color.Magenta, () => TestInventory.KeepingInventory(() => TestStore.KeepingShed(host, () =>
        {
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {shelf.TileX} {shelf.TileY + 1}");
            host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item is null)}");
            host.Execute($"action {shelf.TileX} {shelf.TileY}");
            try
            {
                Rectangle box;
                using (Texture2D frame = DrawPatchTests.Frame(host))
                {
                    // The box is the only thing drawn magenta: its column above the shelf's middle.
                    int x = DrawPatchTests.OnScreen(new Rectangle(shelf.TileX * 64 + 32, 0, 1, 1)).X;
                    Color[] column = DrawPatchTests.Pixels(frame, new Rectangle(x, 0, 1, frame.Height));
                    int top = Array.IndexOf(column, Color.Magenta);
                    box = new Rectangle(x, top, 1, Array.LastIndexOf(column, Color.Magenta) + 1 - top);
                }

                // A 56-pixel header and two rows of 44: the stock line and the traffic line.
                Assert.Equal(56 + 2 * 44, box.Height);
                host.Execute($"press MouseLeft {box.X} {box.Bottom - 30}");
                Assert.True(host.Mod.Helper.Input.IsSuppressed(StardewModdingAPI.SButton.MouseLeft));
            }
            finally
            {
                host.Mod.Helper.Input.Suppressed.Clear();
            }
        }))));
    }
}
