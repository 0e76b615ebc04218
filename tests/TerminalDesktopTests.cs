/*
 * Opens the management terminal with only the employees app unlocked, then checks that it shows
 * one tile, clicks into the employee menu and clicks back again. Tiles reads the desktop's
 * non-public tile list by reflection and returns each tile as a pair of app id and bounds.
 */
using System.Collections;
using System.Reflection;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace Tests;

public class TerminalDesktopTests
{
    internal static List<(string Id, Rectangle Bounds)> Tiles(ManagementTerminalDesktopMenu desktop)
    {
        // Reads the non-public field, then each tile's App.Id and Bounds through reflection.
        var tiles = (IEnumerable)typeof(ManagementTerminalDesktopMenu).GetField("tiles", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(desktop)!;
        return tiles.Cast<object>().Select(tile =>
        {
            object app = tile.GetType().GetProperty("App")!.GetValue(tile)!;
            return ((string)app.GetType().GetProperty("Id")!.GetValue(app)!, (Rectangle)tile.GetType().GetProperty("Bounds")!.GetValue(tile)!);
        }).ToList();
    }

    [Fact]
    public void TheDesktopShowsOnlyTheUnlockedAppAndItsTileOpensTheAppThatComesBack()
    {
        GameThread.Run(host =>
        {
            List<string> unlocked = ServiceHub.Active!.ProgressScopes.GetForViewer().UnlockedAppIds;
            // The viewer's list is changed in place, so a copy is kept and its contents are
            // written back into the same list in finally.
            List<string> saved = unlocked.ToList();
            try
            {
                unlocked.Clear();
                unlocked.Add("employees");
                host.Execute("cos_terminal");
                var desktop = Assert.IsType<ManagementTerminalDesktopMenu>(Game1.activeClickableMenu);
                (string id, Rectangle tile) = Assert.Single(Tiles(desktop));
                Assert.Equal("employees", id);

                host.Execute($"press MouseLeft {tile.Center.X} {tile.Center.Y}");
                var app = Assert.IsType<EmployeeMenu>(Game1.activeClickableMenu);

                // The back button's bounds come from a non-public field. Clicking its center must
                // return to a desktop that again shows only the employees tile.
                Rectangle back = (Rectangle)typeof(EmployeeMenu).GetField("backBounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
                host.Execute($"press MouseLeft {back.Center.X} {back.Center.Y}");
                Assert.Equal("employees", Assert.Single(Tiles(Assert.IsType<ManagementTerminalDesktopMenu>(Game1.activeClickableMenu))).Id);
            }
            finally
            {
                Game1.activeClickableMenu = null;
                unlocked.Clear();
                unlocked.AddRange(saved);
            }
        });
    }
}
