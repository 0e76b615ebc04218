// The host's part: builds the stand-in world, loads the mod from its build output as the mod loader
// would, raises the loader's events and carries out the host's command lines. The example program
// and the tests both drive the mod through it.
using System.Reflection;
using GenericModConfigMenu;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;

public sealed class Host
{
    private readonly ConfigMenuStandIn configMenu = new();

    /// <summary>The mod as loaded, with the helper whose events the host raises.</summary>
    public LoadedMod Mod { get; }

    /// <summary>The mod's build output, where the mod loader finds it.</summary>
    public static string DefaultModFolder => typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value!;

    private ModEvents Events => this.Mod.Helper.Events;

    /// <summary>Creates the graphics device and a new game, loads the mod and raises game launched, save loaded and day started.</summary>
    public Host(string modFolder)
    {
        Game1.InitializeGraphics();
        StandInWorld.CreateNewGame();
        // A new game has a save folder of its own, so no earlier run's save data is loaded into it.
        Constants.CurrentSavePath = Directory.CreateTempSubdirectory("mod-example-save-").FullName;

        var registry = new ModRegistryHelper();
        registry.Register("spacechase0.GenericModConfigMenu", this.configMenu);
        this.Mod = ModLoader.Load(modFolder, registry);
        StandInWorld.PlayerWarped += (_, to) => this.Events.Player.RaiseWarped(to, true);

        this.Events.GameLoop.RaiseGameLaunched();
        Context.LoadStage = LoadStage.Ready;
        this.Events.GameLoop.RaiseSaveLoaded();
        this.Events.GameLoop.RaiseDayStarted();
    }

    /// <summary>Carries out one line; false for "quit".</summary>
    public bool Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;
        if (words[0] == "quit")
            return false;
        this.Run(words, line);
        return true;
    }

    private void Run(string[] words, string line)
    {
        int Arg(int i, int fallback) => words.Length > i ? int.Parse(words[i]) : fallback;
        switch (words[0])
        {
            case "tick":
                for (int i = Arg(1, 1); i > 0; i--)
                {
                    if (StandInWorld.UpdateTick())
                        this.Events.GameLoop.RaiseTimeChanged(Game1.timeOfDay);
                    this.Events.GameLoop.RaiseUpdateTicked();
                }
                break;
            case "time":
                Game1.timeOfDay = Arg(1, Game1.timeOfDay);
                this.Events.GameLoop.RaiseTimeChanged(Game1.timeOfDay);
                break;
            case "day":
                this.Events.GameLoop.RaiseDayEnding();
                this.Events.GameLoop.RaiseSaving();
                this.Events.GameLoop.RaiseSaved();
                StandInWorld.StartNewDay();
                this.Events.GameLoop.RaiseDayStarted();
                break;
            case "press":
                Press(ParseButton(words[1]), Arg(2, Game1.getMouseX()), Arg(3, Game1.getMouseY()));
                break;
            case "scroll":
                this.Events.Input.RaiseMouseWheelScrolled(Arg(1, 0));
                Game1.activeClickableMenu?.receiveScrollWheelAction(Arg(1, 0));
                break;
            case "warp":
                Game1.warpFarmer(words[1], Arg(2, 0), Arg(3, 0), 2);
                break;
            case "add":
                Item item = ItemRegistry.Create(words[1], Arg(2, 1)) ?? throw new ArgumentException($"no item '{words[1]}'");
                Game1.player.addItemToInventory(item);
                this.Events.Player.RaiseInventoryChanged(Game1.player, true, new[] { item });
                break;
            case "place":
                GameLocation location = Game1.currentLocation;
                StardewValley.Object? placed = StandInWorld.PlaceHeldItem(Arg(1, 0), Arg(2, 0));
                Console.WriteLine(placed is null ? "nothing placed" : $"placed {placed.QualifiedItemId}");
                if (placed is not null)
                    this.Events.World.RaiseObjectListChanged(location, new[] { KeyValuePair.Create(placed.TileLocation, placed) }, Array.Empty<KeyValuePair<Vector2, StardewValley.Object>>());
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
                this.Mod.Helper.ConsoleCommands.Run(line);
                break;
        }
    }

    private static SButton ParseButton(string name)
    {
        if (Enum.TryParse(name, true, out SButton button))
            return button;
        if (Enum.TryParse(name, true, out Keys key))
            return (SButton)key;
        throw new ArgumentException($"no button '{name}'");
    }

    private void Press(SButton button, int x, int y)
    {
        // What the mod suppressed on an earlier press does not hold this one back.
        this.Mod.Helper.Input.Suppressed.Clear();
        Game1.setMousePositionRaw(x, y);
        var tile = new Vector2((x + Game1.viewport.X) / Game1.tileSize, (y + Game1.viewport.Y) / Game1.tileSize);
        this.Events.Input.RaiseButtonPressed(button, new CursorPosition(new Vector2(x, y), tile));
        // A suppressed button never reaches the game; otherwise the open menu gets it as the game gives it,
        // and with no menu open a left click uses the held tool on the tile under the cursor.
        if (this.Mod.Helper.Input.IsSuppressed(button))
            return;
        if (Game1.activeClickableMenu is not { } menu)
        {
            if (button == SButton.MouseLeft)
                StandInWorld.UseToolOnTile((int)tile.X, (int)tile.Y);
            return;
        }
        if (button == SButton.MouseLeft)
            menu.receiveLeftClick(x, y);
        else if (button == SButton.MouseRight)
            menu.receiveRightClick(x, y);
        else
            menu.receiveKeyPress((Keys)button);
        this.Mod.Helper.Input.Suppressed.Clear();
    }

    private void Screenshot(string file)
    {
        GraphicsDevice device = Game1.graphics.GraphicsDevice;
        using var target = new RenderTarget2D(device, Game1.viewport.Width, Game1.viewport.Height);
        device.SetRenderTarget(target);
        device.Clear(Color.CornflowerBlue);
        SpriteBatch b = Game1.spriteBatch;
        b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        StandInWorld.DrawWorld(b);
        this.Events.Display.RaiseRenderedWorld(b);
        Game1.drawHUD();
        this.Events.Display.RaiseRenderedHud(b);
        if (Game1.activeClickableMenu is { } menu)
        {
            menu.draw(b);
            this.Events.Display.RaiseRenderedActiveMenu(b);
        }
        this.Events.Display.RaiseRendered(b);
        b.End();
        device.SetRenderTarget(null);
        using FileStream stream = File.Create(file);
        target.SaveAsPng(stream, target.Width, target.Height);
        Console.WriteLine($"saved {file}");
    }

    private void Config(string[] words)
    {
        if (words.Length < 3)
        {
            foreach (ConfigOption option in this.configMenu.Options)
                Console.WriteLine($"{option.Name} = {option.DisplayValue}");
            return;
        }
        ConfigOption? found = this.configMenu.Find(words[1]) ?? throw new ArgumentException($"no option '{words[1]}'");
        Console.WriteLine(this.configMenu.TrySetAndSave(found, string.Join(' ', words.Skip(2)), out string error)
            ? $"{found.Name} = {found.DisplayValue}"
            : error);
    }
}
