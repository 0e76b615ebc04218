using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Monsters;
using StardewValley.Objects;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of tools, machines and crafting menus, each through the host's lines that reach it as the
/// game would: the value a made item takes from its inputs (machine, forge, sewing machine), what a weapon knocks
/// off a tile or out of a monster, the kitchen's spatula, and fairy dust on a cask.
/// </summary>
public class ToolPatchTests
{
    /// <summary>
    /// Places a machine the player is given on the first free farm tile of those given, the player standing at
    /// (66, 24) beside those tiles, where the tests use the held tool on it; returns it.
    /// </summary>
    private static StardewValley.Object PlaceWithinReach(Host host, string itemId, params (int X, int Y)[] tiles)
    {
        host.Execute("warp Farm 66 24");
        host.Execute($"add {itemId}");
        host.Execute($"select {Slot(itemId)}");
        var (x, y) = tiles.First(tile => !Game1.currentLocation.objects.ContainsKey(new(tile.X, tile.Y)));
        host.Execute($"place {x} {y}");
        return Game1.currentLocation.objects[new(x, y)];
    }

    /// <summary>The player is given the item tagged organic (worth 1.2 times its price), as the only stack of it.</summary>
    private static void GiveOrganic(string itemId)
    {
        Drop(itemId);
        Item organic = ItemRegistry.Create(itemId)!;
        ServiceHub.Active!.Store.ApplyProcessValueTagToItem(organic, "organic");
        Game1.player.addItemToInventory(organic);
    }

    /// <summary>Clicks the player's item in the forge or sewing machine menu, where slot i is at (266 + 64 (i % 12), 390 + 68 (i / 12)).</summary>
    private static void ClickItem(Host host, string itemId)
    {
        int slot = Slot(itemId);
        host.Execute($"press MouseLeft {266 + 64 * (slot % 12)} {390 + 68 * (slot / 12)}");
    }

    /// <summary>
    /// An organic input's value passes to what is made of it: the preserves jar's output (machine output patch's
    /// capture of the input), a weapon enchanted at the forge and an item sewn at the sewing machine (their
    /// craft patches).
    /// </summary>
    [Fact]
    public void WhatAMachineTheForgeOrTheSewingMachineMakesTakesTheValueOfItsInputs()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            var jar = PlaceWithinReach(host, "(BC)15", (66, 20), (68, 20), (70, 20));
            GiveOrganic("(O)24");
            host.Execute($"select {Slot("(O)24")}");
            host.Execute($"action {jar.TileLocation.X} {jar.TileLocation.Y}");
            Assert.True(Carries(jar.heldObject.Value, "inherited_multiplier=1.2"));
            Game1.currentLocation.objects.Remove(jar.TileLocation);

            foreach (var (machineId, leftId) in new[] { ("(BC)MiniForge", "(W)0"), ("(BC)247", "(O)388") })
            {
                var machine = PlaceWithinReach(host, machineId, (66, 20), (68, 20), (70, 20));
                Drop(leftId);
                host.Execute($"add {leftId}");
                GiveOrganic("(O)74");
                host.Execute($"action {machine.TileLocation.X} {machine.TileLocation.Y}");
                try
                {
                    ClickItem(host, leftId);
                    ClickItem(host, "(O)74");
                    host.Execute("press MouseLeft 570 134");
                    Assert.True(Carries(Find(leftId), "inherited_multiplier=1.2"), machineId);
                }
                finally
                {
                    Game1.activeClickableMenu = null;
                    Game1.currentLocation.objects.Remove(machine.TileLocation);
                }
            }
        }));
    }

    /// <summary>
    /// A machine a weapon knocks off its farm tile is picked up tagged as a tool's work (the location's tool action
    /// patch), and what a slime killed in the mines drops is tagged as a monster's drop (monster drop patch).
    /// </summary>
    [Fact]
    public void WhatAWeaponKnocksOffATileOrOutOfAMonsterIsTaggedWithWhereItCameFrom()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            Drop("(W)0");
            host.Execute("add (W)0");
            var jar = PlaceWithinReach(host, "(BC)15", (66, 23), (67, 23), (65, 23));
            Drop("(BC)15");
            host.Execute($"select {Slot("(W)0")}");
            host.Execute("tick 1");
            host.Execute($"press MouseLeft {jar.TileLocation.X * 64 - Game1.viewport.X + 10} {jar.TileLocation.Y * 64 - Game1.viewport.Y + 10}");
            host.Execute("tick 1");
            Assert.True(Carries(Find("(BC)15"), "Method.ToolAction"));

            Drop("(O)382");
            GameLocation mine = Game1.getLocationFromName("UndergroundMine1")!;
            var slime = new Monster { Name = "Green Slime", Health = 3 };
            slime.Position = new Vector2(16, 20) * 64f;
            slime.modData["drops"] = "(O)382";
            mine.addCharacter(slime);
            host.Execute("warp UndergroundMine1 16 19");
            host.Execute("tick 1");
            for (int i = 0; i < 3 && mine.characters.Contains(slime); i++)
                host.Execute($"press MouseLeft {16 * 64 - Game1.viewport.X + 10} {20 * 64 - Game1.viewport.Y + 10}");
            host.Execute("tick 1");
            Assert.True(Carries(Find("(O)382"), "Source.MonsterDrop"));
        }));
    }

    /// <summary>
    /// With the spatula in hand, a click on the gas stove takes the pot once its egg is fried: the pot with its dish
    /// takes the spatula's slot (the kitchen tools' use patch; the game's own use of a tool would leave the pot on).
    /// A dish cooked in the kitchen's menu just before does not make the stove's dish a menu craft (the crafting
    /// click's patch ends with the click).
    /// </summary>
    [Fact]
    public void TheSpatulaTakesAFinishedPotOffTheStoveWhoseDishIsNoMenuCraft()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            host.Execute("add (O)176");
            host.Execute("warp FarmHouse 8 3");
            host.Execute("action 8 2");
            host.Execute("press MouseLeft 282 102");
            Assert.True(Carries(Assert.IsType<StardewValley.Menus.CraftingPage>(Game1.activeClickableMenu).heldItem, "Method.Handcrafted"));
            Game1.activeClickableMenu = null;

            var stove = PlaceWithinReach(host, "(BC)bratelio.COS.GasStove", (66, 22), (67, 23), (65, 23));
            try
            {
                foreach (string itemId in new[] { "(T)bratelio.COS.Pot", "(O)176" })
                {
                    host.Execute($"add {itemId}");
                    host.Execute($"select {Slot(itemId)}");
                    host.Execute($"action {stove.TileLocation.X} {stove.TileLocation.Y}");
                }

                host.Execute("add (T)bratelio.COS.Spatula");
                int slot = Slot("(T)bratelio.COS.Spatula");
                host.Execute($"select {slot}");
                // The egg fries on the lit stove in some 12 seconds and burns some 5 seconds later; the player clicks every half second.
                for (int i = 0; i < 40 && stove.lastInputItem.Value is not null; i++)
                {
                    host.Execute("tick 30");
                    host.Execute($"press MouseLeft {stove.TileLocation.X * 64 - Game1.viewport.X + 10} {stove.TileLocation.Y * 64 - Game1.viewport.Y + 10}");
                }

                Assert.Null(stove.lastInputItem.Value);
                Assert.Equal("(T)bratelio.COS.Pot", Game1.player.Items[slot]?.QualifiedItemId);
                Assert.True(Slot("(T)bratelio.COS.Spatula") >= 0);
                // The pot keeps its dish's own data with its cooking state.
                Assert.Contains("(O)194", Game1.player.Items[slot].modData.Values.First(value => value.Contains("FinalOutput")));
                Assert.False(Carries(Game1.player.Items[slot], "Method.Handcrafted"));
            }
            finally
            {
                Game1.currentLocation.objects.Remove(stove.TileLocation);
            }
        }));
    }

    /// <summary>Fairy dust on a cask ageing wine finishes it, and the wine collected is tagged as finished by fairy dust (the cask's fairy dust patch).</summary>
    [Fact]
    public void WineACaskFinishesWithFairyDustIsTaggedWithIt()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            var cask = PlaceWithinReach(host, "(BC)163", (66, 20), (68, 20), (70, 20));
            Assert.IsType<Cask>(cask);
            Drop("(O)348");
            host.Execute("add (O)348");
            host.Execute($"select {Slot("(O)348")}");
            host.Execute($"action {cask.TileLocation.X} {cask.TileLocation.Y}");
            host.Execute("add (O)872");
            host.Execute($"select {Slot("(O)872")}");
            host.Execute($"action {cask.TileLocation.X} {cask.TileLocation.Y}");
            host.Execute($"action {cask.TileLocation.X} {cask.TileLocation.Y}");
            Game1.currentLocation.objects.Remove(cask.TileLocation);
            Assert.True(Carries(Find("(O)348"), "Method.FairyDust"));
        }));
    }
}
