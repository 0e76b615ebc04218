// The host's part: builds the stand-in world, loads the mod from its build output as the mod loader
// would, raises the loader's events and reads lines from standard input until "quit".
using System.Reflection;
using GenericModConfigMenu;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewValley;

string modFolder = args.Length > 0
    ? args[0]
    : typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value!;

Game1.InitializeGraphics();
StandInWorld.CreateNewGame();
Constants.CurrentSavePath = Path.Combine(Path.GetTempPath(), "mod-example-save", Game1.uniqueIDForThisGame.ToString());
Directory.CreateDirectory(Constants.CurrentSavePath);

var registry = new ModRegistryHelper();
var configMenu = new ConfigMenuStandIn();
registry.Register("spacechase0.GenericModConfigMenu", configMenu);
LoadedMod mod = ModLoader.Load(modFolder, registry);
var events = mod.Helper.Events;
StandInWorld.PlayerWarped += (_, to) => events.Player.RaiseWarped(to, true);

events.GameLoop.RaiseGameLaunched();
Context.LoadStage = LoadStage.Ready;
events.GameLoop.RaiseSaveLoaded();
events.GameLoop.RaiseDayStarted();

string? line;
while ((line = Console.ReadLine()) is not null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    try
    {
        Run(words, line);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}

void Run(string[] words, string line)
{
    int Arg(int i, int fallback) => words.Length > i ? int.Parse(words[i]) : fallback;
    switch (words[0])
    {
        case "tick":
            for (int i = Arg(1, 1); i > 0; i--)
            {
                if (StandInWorld.UpdateTick())
                    events.GameLoop.RaiseTimeChanged(Game1.timeOfDay);
                events.GameLoop.RaiseUpdateTicked();
            }
            break;
        case "time":
            Game1.timeOfDay = Arg(1, Game1.timeOfDay);
            events.GameLoop.RaiseTimeChanged(Game1.timeOfDay);
            break;
        case "day":
            events.GameLoop.RaiseDayEnding();
            events.GameLoop.RaiseSaving();
            events.GameLoop.RaiseSaved();
            StandInWorld.StartNewDay();
            events.GameLoop.RaiseDayStarted();
            break;
        case "press":
            Press(ParseButton(words[1]), Arg(2, Game1.getMouseX()), Arg(3, Game1.getMouseY()));
            break;
        case "scroll":
            events.Input.RaiseMouseWheelScrolled(Arg(1, 0));
            Game1.activeClickableMenu?.receiveScrollWheelAction(Arg(1, 0));
            break;
        case "warp":
            Game1.warpFarmer(words[1], Arg(2, 0), Arg(3, 0), 2);
            break;
        case "add":
            Item item = ItemRegistry.Create(words[1], Arg(2, 1)) ?? throw new ArgumentException($"no item '{words[1]}'");
            Game1.player.addItemToInventory(item);
            events.Player.RaiseInventoryChanged(Game1.player, true, new[] { item });
            break;
        case "place":
            GameLocation location = Game1.currentLocation;
            StardewValley.Object? placed = StandInWorld.PlaceHeldItem(Arg(1, 0), Arg(2, 0));
            Console.WriteLine(placed is null ? "nothing placed" : $"placed {placed.QualifiedItemId}");
            if (placed is not null)
                events.World.RaiseObjectListChanged(location, new[] { KeyValuePair.Create(placed.TileLocation, placed) }, Array.Empty<KeyValuePair<Vector2, StardewValley.Object>>());
            break;
        case "action":
            Console.WriteLine(StandInWorld.ActionOnTile(Arg(1, 0), Arg(2, 0)) ? "handled" : "nothing happened");
            break;
        case "select":
            Game1.player.CurrentToolIndex = Arg(1, 0);
            break;
        case "screenshot":
            Screenshot(words[1]);
            break;
        case "config":
            Config(words);
            break;
        case "status":
            Console.WriteLine($"{Game1.currentLocation?.Name} tile {Game1.player.TilePoint.X},{Game1.player.TilePoint.Y} "
                + $"day {Game1.dayOfMonth} {Game1.season} time {Game1.timeOfDay} money {Game1.player.Money} "
                + $"held {Game1.player.CurrentItem?.QualifiedItemId ?? "nothing"} menu {Game1.activeClickableMenu?.GetType().Name ?? "none"}");
            break;
        case "inventory":
            for (int i = 0; i < Game1.player.Items.Count; i++)
            {
                if (Game1.player.Items[i] is { } slot)
                    Console.WriteLine($"{i}: {slot.QualifiedItemId} x{slot.Stack} {slot.DisplayName}");
            }
            break;
        default:
            mod.Helper.ConsoleCommands.Run(line);
            break;
    }
}

SButton ParseButton(string name)
{
    if (Enum.TryParse(name, true, out SButton button))
        return button;
    if (Enum.TryParse(name, true, out Keys key))
        return (SButton)key;
    throw new ArgumentException($"no button '{name}'");
}

void Press(SButton button, int x, int y)
{
    Game1.setMousePositionRaw(x, y);
    var tile = new Vector2((x + Game1.viewport.X) / Game1.tileSize, (y + Game1.viewport.Y) / Game1.tileSize);
    events.Input.RaiseButtonPressed(button, new CursorPosition(new Vector2(x, y), tile));
    // A suppressed button never reaches the game; otherwise the open menu gets it as the game gives it.
    if (mod.Helper.Input.IsSuppressed(button) || Game1.activeClickableMenu is not { } menu)
        return;
    if (button == SButton.MouseLeft)
        menu.receiveLeftClick(x, y);
    else if (button == SButton.MouseRight)
        menu.receiveRightClick(x, y);
    else
        menu.receiveKeyPress((Keys)button);
    mod.Helper.Input.Suppressed.Clear();
}

void Screenshot(string file)
{
    GraphicsDevice device = Game1.graphics.GraphicsDevice;
    using var target = new RenderTarget2D(device, Game1.viewport.Width, Game1.viewport.Height);
    device.SetRenderTarget(target);
    device.Clear(Color.CornflowerBlue);
    SpriteBatch b = Game1.spriteBatch;
    b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
    StandInWorld.DrawWorld(b);
    events.Display.RaiseRenderedWorld(b);
    Game1.drawHUD();
    events.Display.RaiseRenderedHud(b);
    if (Game1.activeClickableMenu is { } menu)
    {
        menu.draw(b);
        events.Display.RaiseRenderedActiveMenu(b);
    }
    events.Display.RaiseRendered(b);
    b.End();
    device.SetRenderTarget(null);
    using FileStream stream = File.Create(file);
    target.SaveAsPng(stream, target.Width, target.Height);
    Console.WriteLine($"saved {file}");
}

void Config(string[] words)
{
    if (words.Length < 3)
    {
        foreach (ConfigOption option in configMenu.Options)
            Console.WriteLine($"{option.Name} = {option.DisplayValue}");
        return;
    }
    ConfigOption? found = configMenu.Find(words[1]) ?? throw new ArgumentException($"no option '{words[1]}'");
    Console.WriteLine(configMenu.TrySetAndSave(found, string.Join(' ', words.Skip(2)), out string error)
        ? $"{found.Name} = {found.DisplayValue}"
        : error);
}
