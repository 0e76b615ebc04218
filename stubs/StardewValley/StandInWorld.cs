// Stand-in for the game (StardewValley): a new game for the host's part (the world, the player, villagers) and the game's per-tick world update, day change, placement and tile actions.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Buildings;
using StardewValley.GameData.Characters;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;

namespace StardewValley;

/// <summary>
/// Builds the stand-in world and advances it as the game's loop would. The host's part calls
/// <see cref="CreateNewGame"/> once, then <see cref="UpdateTick"/> per update tick,
/// <see cref="StartNewDay"/> when a day ends, <see cref="PlaceHeldItem"/> and
/// <see cref="ActionOnTile"/> for the player's acts.
/// </summary>
public static class StandInWorld
{
    /// <summary>Game-time milliseconds per 10 minutes of the clock (7 seconds).</summary>
    public const int MillisecondsPerTenMinutes = 7000;

    /// <summary>The names of the villagers placed in town.</summary>
    public static readonly string[] VillagerNames = { "Alex", "Emily", "Haley", "Pierre", "Willy", "Gus" };

    private static double clockMilliseconds;

    /// <summary>Raised after the player moves to another location (from, to).</summary>
    public static event Action<GameLocation, GameLocation>? PlayerWarped;

    /// <summary>The farm building whose interior can hold a store.</summary>
    public static Building StoreBuilding { get; private set; } = null!;

    internal static void OnPlayerWarped(GameLocation from, GameLocation to)
    {
        PlayerWarped?.Invoke(from, to);
    }

    /// <summary>
    /// A new game: the farm (with the farm house's door and a shed whose interior can hold a
    /// store), the bus stop and the town joined by warps, a few villagers in town, and the
    /// player on the farm with some items and money. Day 1 of spring, year 1, 6:00.
    /// </summary>
    public static Farmer CreateNewGame(int seed = 1, int startingMoney = 5000)
    {
        Game1.random = new Random(seed);
        Game1.uniqueIDForThisGame = (uint)seed * 100_003UL + 1UL;
        Game1.year = 1;
        Game1.season = Season.Spring;
        Game1.dayOfMonth = 1;
        Game1.timeOfDay = 600;
        Game1.ticks = 0;
        Game1.currentGameTime = new GameTime();
        Game1.whichFarm = 0;
        Game1.activeClickableMenu = null;
        Game1.onScreenMenus.Clear();
        Game1.hudMessages.Clear();
        Game1.delayedActions.Clear();
        Game1.soundsPlayed.Clear();
        Game1.locations.Clear();
        clockMilliseconds = 0;

        RegisterData();

        // The farm: the bus stop is off its east edge, the farm house door and a shed stand on it.
        var farm = new Farm("Farm", 80, 65);
        var farmHouse = new FarmHouse { Name = "FarmHouse", IsOutdoors = false, map = GameLocation.CreateBlankMap("FarmHouse", 12, 12) };
        farmHouse.mapPath.Value = "Maps\\FarmHouse";
        var busStop = new GameLocation("BusStop", 35, 30, true);
        var town = new GameLocation("Town", 60, 60, true);

        farm.warps.Add(new Warp(79, 17, "BusStop", 1, 23, false));
        busStop.warps.Add(new Warp(0, 23, "Farm", 78, 17, false));
        busStop.warps.Add(new Warp(34, 23, "Town", 1, 54, false));
        town.warps.Add(new Warp(0, 54, "BusStop", 33, 23, false));

        farm.doors[new Point(64, 14)] = "FarmHouse";
        farmHouse.warps.Add(new Warp(3, 11, "Farm", 64, 15, false));

        var shedInterior = new GameLocation("Shed", 13, 13, false) { uniqueName = "Shed" + Guid.NewGuid().ToString("N") };
        shedInterior.warps.Add(new Warp(6, 12, "Farm", 53, 23, false));
        var shed = new Building("Shed", new Vector2(50, 20), 7, 3);
        shed.humanDoor.Value = new Point(3, 2);
        shed.indoors.Value = shedInterior;
        shedInterior.ParentBuilding = shed;
        farm.buildings.Add(shed);

        // A pond of water on the farm (tiles 70-74, 40-44) to fish in.
        xTile.Layers.Layer farmBack = farm.map.GetLayer("Back")!;
        for (int x = 70; x <= 74; x++)
        {
            for (int y = 40; y <= 44; y++)
                farmBack.Tiles[x, y]!.Properties["Water"] = "T";
        }

        // A junimo hut (tiles 20-22, 40-41) with grown parsnips its junimo harvests each morning (tiles 20-22, 44).
        farm.buildings.Add(new JunimoHut(new Vector2(20, 40)));
        for (int x = 20; x <= 22; x++)
        {
            var parsnips = new Crop();
            parsnips.indexOfHarvest.Value = "(O)24";
            parsnips.fullyGrown.Value = true;
            farm.terrainFeatures[new Vector2(x, 44)] = new StardewValley.TerrainFeatures.HoeDirt { Location = farm, crop = parsnips };
        }

        // The shipping bin (tiles 71-72, 14).
        farm.buildings.Add(new ShippingBin(new Vector2(71, 14)));

        // A fish pond with sunfish (tiles 40-44, 30-34); it has something to collect each morning.
        var pond = new FishPond(new Vector2(40, 30));
        pond.fishType.Value = "(O)145";
        farm.buildings.Add(pond);
        farm.doors[shed.getPointForHumanDoor()] = shedInterior.NameOrUniqueName;
        StoreBuilding = shed;

        // A tilled patch on the farm whose parsnips are grown, ready to harvest (tiles 60-62, 25).
        for (int x = 60; x <= 62; x++)
        {
            var parsnips = new Crop();
            parsnips.indexOfHarvest.Value = "(O)24";
            parsnips.fullyGrown.Value = true;
            farm.terrainFeatures[new Vector2(x, 25)] = new StardewValley.TerrainFeatures.HoeDirt { Location = farm, crop = parsnips };
        }

        Game1.locations.Add(farm);
        Game1.locations.Add(farmHouse);
        Game1.locations.Add(busStop);
        Game1.locations.Add(town);

        // The first level of the mines: three stones to break (tiles 12-14, 10) and a slime that drops coal (tile 10, 14).
        var mine = new MineShaft("UndergroundMine1", 30, 30);
        for (int x = 12; x <= 14; x++)
        {
            var stone = (Object)ItemRegistry.Create("(O)390")!;
            stone.placementAction(mine, x * 64, 10 * 64);
        }

        var slime = new StardewValley.Monsters.Monster { Name = "Green Slime", Health = 3 };
        slime.Position = new Vector2(10, 14) * 64f;
        slime.modData["drops"] = "(O)382";
        mine.addCharacter(slime);
        Game1.locations.Add(mine);

        // The villagers stand in a row in town.
        for (int i = 0; i < VillagerNames.Length; i++)
        {
            string name = VillagerNames[i];
            var villager = new NPC(new AnimatedSprite("Characters\\" + name, 0, 16, 32), new Vector2(20 + i * 4, 30) * 64f, "Town", 2, name, false, null)
            {
                Gender = name is "Emily" or "Haley" ? Gender.Female : Gender.Male,
            };
            town.addCharacter(villager);
        }

        // The player, on the farm in front of the house.
        var player = new Farmer { Name = "Player", displayName = "Player", MaxItems = 36 };
        Game1.player = player;
        player.Money = startingMoney;
        player.currentLocation = farm;
        player.setTileLocation(new Vector2(64, 16));
        player.faceDirection(Game1.down);
        Game1.currentLocation = farm;
        player.cookingRecipes["Fried Egg"] = 0;
        player.addItemToInventory(ItemRegistry.Create("(O)24", 15)!);
        player.addItemToInventory(ItemRegistry.Create("(O)388", 50)!);
        player.addItemToInventory(ItemRegistry.Create("(O)390", 30)!);
        player.addItemToInventory(ItemRegistry.Create("(BC)130", 2)!);
        Game1.hudMessages.Clear();
        return player;
    }

    /// <summary>The item types and game data the new game uses.</summary>
    private static void RegisterData()
    {
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)24", InternalName = "Parsnip", DisplayName = "Parsnip", Description = "A spring tuber.", Category = Object.VegetableCategory }, price: 35, edibility: 10);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)388", InternalName = "Wood", DisplayName = "Wood", Description = "A sturdy material.", Category = -16 }, price: 2);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)390", InternalName = "Stone", DisplayName = "Stone", Description = "A common material.", Category = -16 }, price: 2);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)382", InternalName = "Coal", DisplayName = "Coal", Description = "A fuel.", Category = -15 }, price: 15);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)176", InternalName = "Egg", DisplayName = "Egg", Description = "A white egg.", Category = Object.EggCategory }, price: 50, edibility: 10);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)194", InternalName = "Fried Egg", DisplayName = "Fried Egg", Description = "Sunny side up.", Category = Object.CookingCategory }, price: 35, edibility: 20);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(BC)130", InternalName = "Chest", DisplayName = "Chest", Description = "A place to store items.", Category = Object.BigCraftableCategory }, price: 50);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)145", InternalName = "Sunfish", DisplayName = "Sunfish", Description = "A common river fish.", Category = Object.FishCategory }, price: 30, edibility: 5);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(BC)MiniForge", InternalName = "Mini-Forge", DisplayName = "Mini-Forge", Description = "Forges and enchants tools.", Category = Object.BigCraftableCategory }, price: 0);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(BC)247", InternalName = "Sewing Machine", DisplayName = "Sewing Machine", Description = "Sews two items into one.", Category = Object.BigCraftableCategory }, price: 0);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)74", InternalName = "Prismatic Shard", DisplayName = "Prismatic Shard", Description = "A rare gem.", Category = -2 }, price: 2000);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(BC)163", InternalName = "Cask", DisplayName = "Cask", Description = "Ages wine.", Category = Object.BigCraftableCategory }, price: 0);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)348", InternalName = "Wine", DisplayName = "Wine", Description = "Drink in moderation.", Category = -26 }, price: 100, edibility: 13);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(BC)15", InternalName = "Preserves Jar", DisplayName = "Preserves Jar", Description = "Turns vegetables into pickles.", Category = Object.BigCraftableCategory }, price: 50);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)342", InternalName = "Pickles", DisplayName = "Pickles", Description = "A jar of pickled vegetables.", Category = -26 }, price: 100, edibility: 20);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)872", InternalName = "Fairy Dust", DisplayName = "Fairy Dust", Description = "Finishes a machine's work at once.", Category = 0 }, price: 500);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)195", InternalName = "Omelet", DisplayName = "Omelet", Description = "A folded egg dish.", Category = Object.CookingCategory }, price: 125, edibility: 20);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)216", InternalName = "Bread", DisplayName = "Bread", Description = "A loaf of bread.", Category = Object.CookingCategory }, price: 60, edibility: 20);
        ItemRegistry.Register(new ParsedItemData { QualifiedItemId = "(O)634", InternalName = "Apricot", DisplayName = "Apricot", Description = "A sweet fruit.", Category = Object.FruitsCategory }, price: 50, edibility: 10);
        ItemContextTagManager.AddBaseTag("(O)24", "category_vegetable");
        ItemContextTagManager.AddBaseTag("(O)634", "category_fruits");
        ItemContextTagManager.AddBaseTag("(O)388", "not_giftable");
        ItemContextTagManager.AddBaseTag("(O)390", "not_giftable");

        Game1.content.Add("Data\\Characters", () => VillagerNames.ToDictionary(name => name, _ => new CharacterData(), StringComparer.Ordinal));
        Game1.content.Add("Data\\CookingRecipes", () => new Dictionary<string, string> { ["Fried Egg"] = "(O)176 1/(O)194/Fried Egg" });
        Game1.content.Add("Data\\animationDescriptions", () => new Dictionary<string, string>());
        Game1.content.Add("Data\\AquariumFish", () => new Dictionary<string, string>());
        Game1.content.Add("Data\\Fish", () => new Dictionary<string, string>());
        // The preserves jar pickles a vegetable in 4000 minutes (ready the next morning); the cask ages wine in 14000.
        Game1.content.Add("Data\\Machines", () => new Dictionary<string, StardewValley.GameData.Machines.MachineData>
        {
            ["(BC)163"] = new()
            {
                HasInput = true,
                HasOutput = true,
                AllowFairyDust = true,
                OutputRules = new()
                {
                    new()
                    {
                        Id = "AgedWine",
                        Triggers = new() { new() { Trigger = StardewValley.GameData.Machines.MachineOutputTrigger.ItemPlacedInMachine, RequiredItemId = "(O)348" } },
                        OutputItem = new() { new() { ItemId = "(O)348" } },
                        MinutesUntilReady = 14000,
                    },
                },
            },
            ["(BC)15"] = new()
            {
                HasInput = true,
                HasOutput = true,
                AllowFairyDust = true,
                OutputRules = new()
                {
                    new()
                    {
                        Id = "Pickles",
                        Triggers = new() { new() { Trigger = StardewValley.GameData.Machines.MachineOutputTrigger.ItemPlacedInMachine, RequiredTags = new() { "category_vegetable" } } },
                        OutputItem = new() { new() { ItemId = "(O)342" } },
                        MinutesUntilReady = 4000,
                    },
                },
            },
        });
        Game1.content.Add("Data\\Crops", () => new Dictionary<string, StardewValley.GameData.Crops.CropData>());
        CraftingRecipe.cookingRecipes = null;
    }

    /// <summary>
    /// One update tick (1/60 s): delayed actions, the open menu (hover, held button, update), characters walking, the player picking up
    /// items next to them, the cursor over a character, HUD messages fading, and the clock (10 minutes every 7 seconds while
    /// time passes, up to 2:00). Returns true when the time of day changed.
    /// </summary>
    public static bool UpdateTick()
    {
        var elapsed = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
        Game1.currentGameTime = new GameTime(Game1.currentGameTime.TotalGameTime + elapsed, elapsed);
        GameTime time = Game1.currentGameTime;
        Game1.ticks++;

        foreach (DelayedAction action in Game1.delayedActions.ToList())
        {
            if (action.update(time))
                Game1.delayedActions.Remove(action);
        }

        // The open menu gets the cursor's hover, the held left button and its update each tick, as the game gives them.
        if (Game1.activeClickableMenu is { } menu)
        {
            menu.performHoverAction(Game1.getMouseX(), Game1.getMouseY());
            if (Game1.input.GetMouseState().LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
                menu.leftClickHeld(Game1.getMouseX(), Game1.getMouseY());
            menu.update(time);
        }

        foreach (GameLocation location in AllLocations())
            location.UpdateWhenCurrentLocation(time);

        if (Game1.player is { currentLocation: { } here } player)
        {
            player.update(time, here);
            // The camera follows the player, as the game's viewport does, unless it is frozen (a menu pans it by hand).
            if (!Game1.viewportFreeze)
            {
                Game1.viewport.X = Math.Max(0, player.StandingPixel.X - Game1.viewport.Width / 2);
                Game1.viewport.Y = Math.Max(0, player.StandingPixel.Y - Game1.viewport.Height / 2);
            }
            foreach (Debris debris in here.debris.ToList())
            {
                if (Vector2.Distance(debris.Position, player.getStandingPosition()) <= 96f && debris.collect(player))
                    here.debris.Remove(debris);
            }
        }

        // With no menu open, the cursor over a character shows the gift cursor when the character would take
        // the held object (asked without giving it).
        var cursorTile = new Rectangle((int)Game1.currentCursorTile.X * 64, (int)Game1.currentCursorTile.Y * 64, 64, 64);
        Game1.giftCursor = Game1.activeClickableMenu is null
            && Game1.player is { currentLocation: { } at, ActiveObject: not null } giver
            && at.characters.ToList().Any(npc => !npc.IsInvisible && npc.GetBoundingBox().Intersects(cursorTile) && npc.tryToReceiveActiveObject(giver, probe: true));

        for (int i = Game1.hudMessages.Count - 1; i >= 0; i--)
        {
            if (Game1.hudMessages[i].update(time))
                Game1.hudMessages.RemoveAt(i);
        }

        if (!Game1.shouldTimePass() || Game1.timeOfDay >= 2600)
            return false;
        clockMilliseconds += elapsed.TotalMilliseconds;
        if (clockMilliseconds < MillisecondsPerTenMinutes)
            return false;
        clockMilliseconds -= MillisecondsPerTenMinutes;
        Game1.timeOfDay = Utility.ModifyTime(Game1.timeOfDay, 10);
        return true;
    }

    /// <summary>
    /// The world part of a frame, as the game draws it: the current location's placed objects and
    /// furniture, its villagers and the player, each through its own draw method.
    /// </summary>
    public static void DrawWorld(SpriteBatch b)
    {
        if (Game1.currentLocation is not { } location)
            return;
        foreach ((Vector2 tile, Object obj) in location.objects.Pairs)
            obj.draw(b, (int)tile.X, (int)tile.Y);
        foreach (Furniture furniture in location.furniture)
            furniture.draw(b, (int)furniture.TileLocation.X, (int)furniture.TileLocation.Y);
        foreach (NPC npc in location.characters)
            npc.draw(b);
        if (Game1.player?.currentLocation == location)
        {
            Game1.player.draw(b);
            // With no menu open, the held object shows where it would be placed.
            if (Game1.activeClickableMenu is null && Game1.player.ActiveObject is { } held)
                held.drawPlacementBounds(b, location);
        }
    }

    /// <summary>The next day at 6:00 (28 days a season, four seasons a year): shipped items are sold, the villagers go home and the day's gift counts reset.</summary>
    public static void StartNewDay()
    {
        // What was shipped is sold at the price the store pays.
        foreach (Farm farm in AllLocations().OfType<Farm>())
        {
            IList<Item> shipped = farm.getShippingBin(Game1.player);
            Game1.player.Money += shipped.Sum(item => item.sellToStorePrice() * item.Stack);
            shipped.Clear();
        }

        Game1.dayOfMonth++;
        if (Game1.dayOfMonth > WorldDate.DaysPerSeason)
        {
            Game1.dayOfMonth = 1;
            if (Game1.season == Season.Winter)
            {
                Game1.season = Season.Spring;
                Game1.year++;
            }
            else
            {
                Game1.season++;
            }
        }

        Game1.timeOfDay = 600;
        clockMilliseconds = 0;
        foreach (Farmer farmer in Game1.getAllFarmers())
        {
            foreach (Friendship friendship in farmer.friendshipData.Values)
            {
                friendship.GiftsToday = 0;
                if (Game1.Date.DayOfWeek == DayOfWeek.Monday)
                    friendship.GiftsThisWeek = 0;
            }
        }

        foreach (NPC npc in Utility.getAllCharacters())
        {
            npc.controller = null;
            npc.temporaryController = null;
            if (!string.IsNullOrEmpty(npc.DefaultMap) && Game1.getLocationFromName(npc.DefaultMap) is { } home)
                Game1.warpCharacter(npc, home, npc.DefaultPosition / 64f);
        }

        foreach (GameLocation location in AllLocations())
        {
            foreach (Building building in location.buildings)
                building.dayUpdate(Game1.dayOfMonth);
            foreach (Object obj in location.objects.Values)
            {
                if (obj.heldObject.Value is not null && obj.MinutesUntilReady > 0)
                {
                    obj.MinutesUntilReady = 0;
                    obj.readyForHarvest.Value = true;
                }
            }
        }
    }

    /// <summary>
    /// Places the held item on a tile of the player's location as the game does: the placement
    /// check, then the object's placement action, then one of the held stack is used up. Returns
    /// the placed object, or null when it could not be placed.
    /// </summary>
    public static Object? PlaceHeldItem(int tileX, int tileY)
    {
        Farmer player = Game1.player;
        GameLocation location = player.currentLocation!;
        if (player.ActiveObject is not { } held)
            return null;
        int x = tileX * 64 + 32;
        int y = tileY * 64 + 32;
        if (!Utility.playerCanPlaceItemHere(location, held, x, y, player))
            return null;
        Object placed = (Object)held.getOne();
        if (!placed.placementAction(location, x, y, player))
            return null;
        player.reduceActiveItemByOne();
        return placed;
    }

    /// <summary>The player's action on a tile of the current location (the game's checkAction). True when something handled it.</summary>
    public static bool ActionOnTile(int tileX, int tileY)
    {
        Farmer player = Game1.player;
        player.faceGeneralDirection(new Vector2(tileX * 64 + 32, tileY * 64 + 32));
        return player.currentLocation!.checkAction(new xTile.Dimensions.Location(tileX, tileY), Game1.viewport, player);
    }

    /// <summary>The player uses the held tool on a tile of the current location (the game's tool button). True when a tool was used.</summary>
    public static bool UseToolOnTile(int tileX, int tileY)
    {
        Farmer player = Game1.player;
        if (player.CurrentTool is not { } tool)
            return false;
        player.faceGeneralDirection(new Vector2(tileX * 64 + 32, tileY * 64 + 32));
        return tool.beginUsing(player.currentLocation!, tileX * 64 + 32, tileY * 64 + 32, player);
    }

    /// <summary>Another player connects: their farmhand comes into the world, on the farm in front of the house.</summary>
    public static Farmer AddFarmhand(long playerId)
    {
        var farmhand = new Farmer { Name = "Farmhand " + playerId, displayName = "Farmhand " + playerId, UniqueMultiplayerID = playerId, MaxItems = 36 };
        farmhand.currentLocation = Game1.getFarm();
        farmhand.setTileLocation(new Vector2(64, 16));
        Game1.otherFarmers[playerId] = farmhand;
        Game1.IsMultiplayer = true;
        return farmhand;
    }

    /// <summary>Another player disconnects: their farmhand leaves the world.</summary>
    public static void RemoveFarmhand(long playerId)
    {
        Game1.otherFarmers.Remove(playerId);
        Game1.IsMultiplayer = Game1.otherFarmers.Count > 0;
    }

    /// <summary>Every location, building interiors included.</summary>
    public static List<GameLocation> AllLocations()
    {
        var all = new List<GameLocation>();
        Utility.ForEachLocation(location =>
        {
            all.Add(location);
            return true;
        });
        return all;
    }
}
