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
        // The game draws a frame between lines: screens laid out (click areas) or updated (contract offers) as
        // they are drawn are ready for the next line. A screenshot line drew its frame already.
        if (words[0] != "screenshot")
            this.DrawFrame(null);
        return true;
    }

    private void Run(string[] words, string line)
    {
        int Arg(int i, int fallback) => words.Length > i ? int.Parse(words[i]) : fallback;
        switch (words[0])
        {
            case "tick":
                for (int i = Arg(1, 1); i > 0; i--)
                    this.Tick();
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
            case "drag":
                this.Drag(Arg(1, 0), Arg(2, 0), Arg(3, 0), Arg(4, 0), Arg(5, 30));
                break;
            case "type":
                // Typed text goes where the game's keyboard dispatcher sends it: to the selected text box.
                if (Game1.keyboardDispatcher.Subscriber is { } textBox)
                    textBox.ReceiveTextInput(line.TrimStart()[4..].TrimStart());
                else
                    Console.WriteLine("no text box is selected");
                break;
            case "title":
                Game1.exitActiveMenu();
                Context.LoadStage = LoadStage.None;
                this.Events.GameLoop.RaiseReturnedToTitle();
                break;
            case "load":
                if (Context.IsWorldReady)
                    throw new InvalidOperationException("a save is loaded; type title first");
                Context.LoadStage = LoadStage.Ready;
                this.Events.GameLoop.RaiseSaveLoaded();
                this.Events.GameLoop.RaiseDayStarted();
                break;
            case "locale":
                Locale(words[1]);
                break;
            case "peer":
                Peer(words[1], long.Parse(words[2]));
                break;
            case "message":
                long from = long.Parse(words[1]);
                if (!this.Mod.Helper.Multiplayer.Peers.Any(peer => peer.PlayerID == from))
                    throw new ArgumentException($"no peer {from} is connected");
                string json = string.Join(' ', words.Skip(3));
                this.Events.Multiplayer.RaiseModMessageReceived(new StardewModdingAPI.Events.ModMessageReceivedEventArgs(from, this.Mod.Manifest.UniqueID, words[2], json));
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

    /// <summary>One update tick of the game: the world advances, then time changed (when the clock moved) and update ticked are raised.</summary>
    private void Tick()
    {
        if (StandInWorld.UpdateTick())
            this.Events.GameLoop.RaiseTimeChanged(Game1.timeOfDay);
        this.Events.GameLoop.RaiseUpdateTicked();
    }

    /// <summary>A press: the button goes down, then comes up at the same point.</summary>
    private void Press(SButton button, int x, int y)
    {
        ButtonUp(button, x, y, this.ButtonDown(button, x, y));
    }

    /// <summary>
    /// The left button goes down at the first point, stays held over <paramref name="ticks"/> update ticks while the
    /// cursor moves evenly to the second point (the open menu gets leftClickHeld each tick), and comes up there.
    /// </summary>
    private void Drag(int x1, int y1, int x2, int y2, int ticks)
    {
        bool reachedGame = this.ButtonDown(SButton.MouseLeft, x1, y1);
        for (int i = 1; i <= ticks; i++)
        {
            Game1.setMousePositionRaw(x1 + (x2 - x1) * i / ticks, y1 + (y2 - y1) * i / ticks);
            this.Tick();
        }
        ButtonUp(SButton.MouseLeft, x2, y2, reachedGame);
    }

    /// <summary>The button goes down: the mod's button pressed, then the game's handling unless the mod suppressed it (false then).</summary>
    private bool ButtonDown(SButton button, int x, int y)
    {
        // A suppressed button stays suppressed until it comes up, as the mod loader keeps it; a new press starts unsuppressed.
        this.Mod.Helper.Input.Suppressed.Remove(button);
        Game1.setMousePositionRaw(x, y);
        if (button == SButton.MouseLeft)
            Game1.input.SetLeftButton(true);
        var tile = new Vector2((x + Game1.viewport.X) / Game1.tileSize, (y + Game1.viewport.Y) / Game1.tileSize);
        this.Events.Input.RaiseButtonPressed(button, new CursorPosition(new Vector2(x, y), tile));
        // A suppressed button never reaches the game (a left button is not held for it); otherwise the open menu gets it as the game gives it.
        // With no menu open, a left click uses the held tool on the tile under the cursor and the menu key opens
        // the game menu on its inventory page.
        if (this.Mod.Helper.Input.IsSuppressed(button))
        {
            Game1.input.SetLeftButton(false);
            return false;
        }
        if (Game1.activeClickableMenu is not { } menu)
        {
            if (button == SButton.MouseLeft)
                StandInWorld.UseToolOnTile((int)tile.X, (int)tile.Y);
            else if (Context.IsWorldReady && Game1.options.doesInputListContain(Game1.options.menuButton, (Keys)button))
                Game1.activeClickableMenu = new StardewValley.Menus.GameMenu(StardewValley.Menus.GameMenu.inventoryTab);
            return true;
        }
        if (button == SButton.MouseLeft)
            menu.receiveLeftClick(x, y);
        else if (button == SButton.MouseRight)
            menu.receiveRightClick(x, y);
        else
            menu.receiveKeyPress((Keys)button);
        this.Mod.Helper.Input.Suppressed.Clear();
        return true;
    }

    /// <summary>The button comes up: a left button whose press reached the game gives the menu open then the release at that point.</summary>
    private static void ButtonUp(SButton button, int x, int y, bool reachedGame)
    {
        Game1.setMousePositionRaw(x, y);
        if (button != SButton.MouseLeft)
            return;
        Game1.input.SetLeftButton(false);
        if (reachedGame)
            Game1.activeClickableMenu?.releaseLeftClick(x, y);
    }

    /// <summary>Switches the game's language (a code such as "zh" or "zh-CN"; "en" is the default) and raises locale changed.</summary>
    private void Locale(string code)
    {
        if (!Enum.TryParse(code.Split('-')[0], true, out LocalizedContentManager.LanguageCode language))
            throw new ArgumentException($"no language '{code}'");
        LocalizedContentManager.CurrentLanguageCode = language;
        this.Mod.Helper.Translation.SetLocale(language == LocalizedContentManager.LanguageCode.en ? "" : code);
        this.Events.Content.RaiseLocaleChanged();
    }

    /// <summary>Another player's connection: "join" brings their farmhand and the peer in (with this mod installed), "leave" takes them out.</summary>
    private void Peer(string change, long playerId)
    {
        List<IMultiplayerPeer> peers = this.Mod.Helper.Multiplayer.Peers;
        IMultiplayerPeer? known = peers.FirstOrDefault(peer => peer.PlayerID == playerId);
        if (change == "join" && known is null)
        {
            StandInWorld.AddFarmhand(playerId);
            var peer = new MultiplayerPeer(playerId, true, new[] { this.Mod.Manifest.UniqueID });
            peers.Add(peer);
            Context.IsMultiplayer = true;
            this.Events.Multiplayer.RaisePeerConnected(peer);
        }
        else if (change == "leave" && known is not null)
        {
            peers.Remove(known);
            StandInWorld.RemoveFarmhand(playerId);
            Context.IsMultiplayer = peers.Count > 0;
            this.Events.Multiplayer.RaisePeerDisconnected(known);
        }
        else
        {
            throw new ArgumentException(change is "join" or "leave" ? $"peer {playerId} is {(known is null ? "not" : "already")} connected" : $"no peer change '{change}'");
        }
    }

    private void Screenshot(string file)
    {
        using var target = new RenderTarget2D(Game1.graphics.GraphicsDevice, Game1.viewport.Width, Game1.viewport.Height);
        this.DrawFrame(target);
        using FileStream stream = File.Create(file);
        target.SaveAsPng(stream, target.Width, target.Height);
        Console.WriteLine($"saved {file}");
    }

    /// <summary>Draws one frame as the game does (the world, the HUD and the open menu), to the target or to the screen when it is null.</summary>
    private void DrawFrame(RenderTarget2D? target)
    {
        GraphicsDevice device = Game1.graphics.GraphicsDevice;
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
