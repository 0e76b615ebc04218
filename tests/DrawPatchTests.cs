using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of the game's draw methods, seen in the frame the host draws (its screenshot line), as the player
/// sees them. The art here is blank, so each test paints the art it looks for; what shows in a place of the frame is
/// then what was drawn there. (Object.drawPlacementBounds, patched only for registers, is seen in RegisterDrawTests;
/// Game1.drawHUD in TakeoutHudTests, whose receipt that patch draws.)
/// </summary>
public class DrawPatchTests
{
    private static readonly Color Cleared = Color.CornflowerBlue;

    /// <summary>The frame the host draws now.</summary>
    internal static Texture2D Frame(Host host)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("draw-frame-").FullName, "frame.png");
        // A tick first, so the camera is on the player as in any frame the game draws.
        host.Execute("tick");
        host.Execute($"screenshot {file}");
        using FileStream png = File.OpenRead(file);
        return Texture2D.FromStream(Game1.graphics.GraphicsDevice, png);
    }

    /// <summary>The pixels of an area of the frame (the part of it on screen).</summary>
    internal static Color[] Pixels(Texture2D frame, Rectangle area)
    {
        area = Rectangle.Intersect(area, frame.Bounds);
        var pixels = new Color[area.Width * area.Height];
        frame.GetData(0, area, pixels, 0, pixels.Length);
        return pixels;
    }

    /// <summary>How many pixels of the area show something drawn over the cleared screen.</summary>
    private static int Drawn(Texture2D frame, Rectangle area) => Pixels(frame, area).Count(pixel => pixel != Cleared);

    /// <summary>Some pixel of the area is the colour.</summary>
    private static bool Shows(Texture2D frame, Rectangle area, Color colour) => Pixels(frame, area).Contains(colour);

    /// <summary>Where a world area (in pixels) is on screen.</summary>
    internal static Rectangle OnScreen(Rectangle world)
    {
        Vector2 local = Game1.GlobalToLocal(Game1.viewport, new Vector2(world.X, world.Y));
        return new Rectangle((int)local.X, (int)local.Y, world.Width, world.Height);
    }

    /// <summary>Runs the body with no HUD messages on screen, and gives back those there were.</summary>
    private static void WithoutHudMessages(Action body)
    {
        List<HUDMessage> before = Game1.hudMessages.ToList();
        Game1.hudMessages.Clear();
        try
        {
            body();
        }
        finally
        {
            Game1.hudMessages.Clear();
            Game1.hudMessages.AddRange(before);
        }
    }

    /// <summary>
    /// Runs the body with the art painted one solid colour, and gives it back blank after. The mod's art and the
    /// game's are blank placeholders here, so where they are drawn would not show in a frame otherwise.
    /// </summary>
    private static void Painted(Texture2D art, Action body) => Painted(art, (_, _) => Color.Magenta, body);

    /// <summary>As above, each pixel painted the colour for its place on the art.</summary>
    internal static void Painted(Texture2D art, Func<int, int, Color> colourAt, Action body)
    {
        var before = new Color[art.Width * art.Height];
        art.GetData(before);
        art.SetData(Enumerable.Range(0, before.Length).Select(i => colourAt(i % art.Width, i / art.Width)).ToArray());
        try
        {
            body();
        }
        finally
        {
            art.SetData(before);
        }
    }

    /// <summary>The art at a path of the mod's folder, as the mod loads it.</summary>
    internal static Texture2D ModArt(string path) => ServiceHub.Active!.Helper.ModContent.Load<Texture2D>(path);

    /// <summary>A placed prep station is drawn from the mod's art on its tile (Object.draw patch); the game has no sprite for it.</summary>
    [Fact]
    public void APlacedPrepStationIsDrawnFromTheModsArt()
    {
        GameThread.Run(host => WithoutHudMessages(() => Painted(ModArt("assets/furniture/prep_station_world.png"), () =>
        {
            // Customers other tests brought walk across the farm, and one on the tile would stop the placing.
            host.Execute("cos_customer_reset");
            host.Execute("warp Farm 60 20");
            host.Execute("add (BC)bratelio.COS.PrepStation");
            host.Execute($"select {Slot("(BC)bratelio.COS.PrepStation")}");
            var tile = new Vector2(62, 20);
            host.Execute($"place {tile.X} {tile.Y}");
            Assert.True(Game1.currentLocation.objects.ContainsKey(tile));
            Game1.hudMessages.Clear();
            Game1.setMousePositionRaw(0, 0);
            try
            {
                using Texture2D frame = Frame(host);
                Assert.True(Drawn(frame, OnScreen(new Rectangle((int)tile.X * 64, (int)tile.Y * 64 - 64, 64, 128))) > 0);
            }
            finally
            {
                Game1.currentLocation.objects.Remove(tile);
            }
        })));
    }

    /// <summary>
    /// A cooked dish shows its steam wherever the player sees it: carried over the head (drawWhenHeld patch), in the
    /// inventory (drawInMenu patch) and on a table (Furniture.draw patch).
    /// </summary>
    [Fact]
    public void ACookedDishShowsItsSteamHeldInTheInventoryAndOnATable()
    {
        GameThread.Run(host => WithoutHudMessages(() => Painted(ModArt("assets/furniture/gas_stove_smoke.png"), () =>
        {
            StoreService store = ServiceHub.Active!.Store;
            host.Execute("warp Farm 60 20");
            Assert.True(store.TryCreateCookedItem(ItemRegistry.Create("(O)24"), out StardewValley.Object? cooked));
            int slot = Game1.player.Items.ToList().FindIndex(item => item is null);
            Game1.player.Items[slot] = cooked!;
            host.Execute($"select {slot}");
            Assert.True(store.TryCreateCookedItem(ItemRegistry.Create("(O)24"), out StardewValley.Object? served));
            var table = new Furniture("1220", new Vector2(64, 18), Furniture.table, 2, 2);
            table.SetHeldObject(served);
            Game1.currentLocation.furniture.Add(table);
            Game1.setMousePositionRaw(0, 0);
            try
            {
                using (Texture2D frame = Frame(host))
                {
                    Vector2 overHead = Game1.player.getLocalPosition(Game1.viewport) + new Vector2(0f, -128f);
                    Assert.True(Drawn(frame, new Rectangle((int)overHead.X, (int)overHead.Y - 8, 64, 72)) > 0, "carried");
                    Rectangle box = table.boundingBox.Value;
                    Assert.True(Drawn(frame, OnScreen(new Rectangle(box.Center.X - 32, box.Center.Y - 93, 64, 72))) > 0, "on the table");
                }

                Game1.activeClickableMenu = new GameMenu();
                using (Texture2D frame = Frame(host))
                {
                    InventoryMenu inventory = ((InventoryPage)((GameMenu)Game1.activeClickableMenu).GetCurrentPage()).inventory;
                    int empty = Game1.player.Items.ToList().FindIndex(item => item is null);
                    Assert.NotEqual(Pixels(frame, inventory.inventory[empty].bounds), Pixels(frame, inventory.inventory[slot].bounds));
                }
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.furniture.Remove(table);
                Game1.player.Items[slot] = null!;
            }
        })));
    }

    /// <summary>While the player holds the opening poster, a villager already invited shows a bubble over the head (NPC.draw patch).</summary>
    [Fact]
    public void AnInvitedVillagerShowsABubbleWhileThePlayerHoldsTheOpeningPoster()
    {
        GameThread.Run(host => WithoutHudMessages(() => Painted(ModArt("assets/ui/hud/invitation_seen_bubble.png"), () =>
        {
            host.Execute("cos_customer_invite_all");
            GameLocation town = Game1.getLocationFromName("Town")!;
            NPC npc = town.characters.First(villager => !villager.IsInvisible);
            host.Execute($"warp Town {npc.TilePoint.X + 2} {npc.TilePoint.Y}");
            host.Execute("cos_poster give grand-opening");
            int slot = Slot("(O)bratelio.COS.Poster.grand-opening");
            host.Execute($"select {slot}");
            Game1.setMousePositionRaw(0, 0);
            try
            {
                using Texture2D frame = Frame(host);
                Vector2 local = npc.getLocalPosition(Game1.viewport);
                Assert.True(Shows(frame, new Rectangle((int)local.X - 32, (int)local.Y - 192, 128, 192), Color.Magenta));
            }
            finally
            {
                Game1.player.Items[slot] = null!;
            }
        })));
    }

    /// <summary>
    /// Hovering a chilled parsnip in a chest shows the mod's panel (its storage temperature) beside the tooltip, which a
    /// plain parsnip does not (drawHoverText patch).
    /// </summary>
    [Fact]
    public void HoveringAChilledItemShowsTheModsPanelBesideTheTooltip()
    {
        GameThread.Run(host => WithoutHudMessages(() => Painted(Game1.menuTexture, () =>
        {
            host.Execute("warp Farm 60 20");
            host.Execute("add (BC)130");
            host.Execute($"select {Slot("(BC)130")}");
            Vector2 tile = new[] { (58, 22), (60, 22), (62, 22), (58, 18) }.Select(t => new Vector2(t.Item1, t.Item2)).First(t => !Game1.currentLocation.objects.ContainsKey(t));
            host.Execute($"place {tile.X} {tile.Y}");
            var chest = (Chest)Game1.currentLocation.objects[tile];
            chest.Items.Add(ItemRegistry.Create("(O)24"));
            host.Execute($"action {tile.X} {tile.Y}");
            var menu = (ItemGrabMenu)Game1.activeClickableMenu!;
            Rectangle slot = menu.ItemsToGrabMenu.inventory[0].bounds;
            Game1.setMousePositionRaw(slot.Center.X, slot.Center.Y);
            try
            {
                using Texture2D plain = Frame(host);
                Assert.True(ServiceHub.Active!.Store.TryCreateRefrigeratedItem(chest.Items[0], out Item? chilled));
                chest.Items[0] = chilled!;
                using Texture2D chilledFrame = Frame(host);
                Assert.NotEqual(Pixels(plain, plain.Bounds), Pixels(chilledFrame, chilledFrame.Bounds));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.objects.Remove(tile);
            }
        })));
    }

    /// <summary>The colour each 16x32 cell of the player's sprite sheet is painted, so the frame shows which pose was drawn.</summary>
    private static Color PoseColour(int x, int y) => new(40 + x / 16 * 10, 40 + y / 32 * 9, 90);

    /// <summary>
    /// A player carrying a pot of food is drawn holding it: the pot in front (Farmer.draw and FarmerRenderer.draw
    /// prefixes and postfix), and the arm in the carrying pose of the sprite sheet instead of the plain one
    /// (FarmerRenderer.draw transpiler).
    /// </summary>
    [Fact]
    public void APlayerCarryingAPotOfFoodIsDrawnHoldingIt()
    {
        Texture2D sheet = null!;
        GameThread.Run(host => sheet = Game1.content.Load<Texture2D>("Characters\\Farmer\\farmer_base"));
        GameThread.Run(host => WithoutHudMessages(() => Painted(ModArt("assets/tools/pot_food.png"), () => Painted(sheet, PoseColour, () =>
        {
            host.Execute("warp Farm 60 20");
            host.Execute("add (T)bratelio.COS.Pot");
            int slot = Slot("(T)bratelio.COS.Pot");
            Game1.player.Items[slot].modData[KitchenFurnitureService.PotStateModDataKey] = "food";
            Game1.setMousePositionRaw(0, 0);
            try
            {
                host.Execute($"select {slot}");
                // The stand-in loads the player's sprite sheet in the first frame that draws the player; the game has it before.
                Frame(host).Dispose();
                using Texture2D frame = Frame(host);
                Vector2 local = Game1.player.getLocalPosition(Game1.viewport);
                var player = new Rectangle((int)local.X - 64, (int)local.Y - 256, 192, 448);
                Assert.True(Shows(frame, player, Color.Magenta), "the pot");
                // Facing down, the carrying arm is the sheet's cell in row 5, column 10.
                Assert.True(Shows(frame, player, PoseColour(9 * 16, 4 * 32)), "the carrying arm");
            }
            finally
            {
                Game1.player.Items[slot] = null!;
            }
        }))));
    }

    /// <summary>
    /// A HUD message looks the same with the mod's menu open as with no menu: drawn once, over the menu, not under it
    /// as well (HUDMessage.draw patch; the game would show it twice, the box more opaque).
    /// </summary>
    [Fact]
    public void AHudMessageLooksTheSameWithTheModsMenuOpen()
    {
        GameThread.Run(host => WithoutHudMessages(() =>
        {
            host.Execute("warp Farm 60 20");
            Game1.addHUDMessage(new HUDMessage("hello", HUDMessage.newQuest_type));
            Rectangle safe = Utility.getSafeArea();
            var box = new Rectangle(safe.Left + 16, safe.Bottom - 112, 400, 80);
            try
            {
                using Texture2D noMenu = Frame(host);
                host.Execute("cos_camera");
                Assert.Equal("CommercializationOfStardewValley.UI", Game1.activeClickableMenu?.GetType().Namespace);
                using Texture2D modMenu = Frame(host);
                Assert.True(Drawn(noMenu, box) > 0);
                Assert.Equal(Pixels(noMenu, box), Pixels(modMenu, box));
            }
            finally
            {
                Game1.activeClickableMenu = null;
            }
        }));
    }
}
