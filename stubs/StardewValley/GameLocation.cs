// Stand-in for the game (StardewValley): a location (its map, placed objects and furniture, characters, warps, doors, buildings).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.Tools;
using xTile;
using xTile.Dimensions;
using xTile.Layers;
using xTile.Tiles;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace StardewValley;

public class GameLocation
{
    public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);

    /// <summary>The layers every stand-in map has.</summary>
    public static readonly string[] MapLayerNames = { "Back", "Buildings", "Paths", "Front", "AlwaysFront" };

    /// <summary>Objects placed on tiles.</summary>
    public readonly TileDictionary<Vector2, Object> objects = new();

    /// <summary>Features on the ground of tiles (tilled soil...).</summary>
    public readonly TileDictionary<Vector2, StardewValley.TerrainFeatures.TerrainFeature> terrainFeatures = new();

    public readonly NetCollection<Furniture> furniture = new();

    public readonly NetCollection<NPC> characters = new();

    public readonly NetCollection<Building> buildings = new();

    public readonly NetCollection<Debris> debris = new();

    public readonly List<Warp> warps = new();

    /// <summary>Door tiles and the name of the location each leads into.</summary>
    public readonly TileDictionary<Point, string> doors = new();

    /// <summary>Data mods keep on the location.</summary>
    public readonly ModDataDictionary modData = new();

    /// <summary>The location's map.</summary>
    public Map map;

    public Map Map => this.map;

    public bool IsOutdoors;

    /// <summary>The asset the map was loaded from ("Maps\\NAME"); the stand-in's maps are made in code.</summary>
    public readonly NetString mapPath = new();

    /// <summary>The building whose interior this is, if any.</summary>
    public Building? ParentBuilding;

    /// <summary>The question asked with <see cref="createQuestionDialogue(string, Response[], afterQuestionBehavior, NPC?)"/> and what runs on its answer.</summary>
    public afterQuestionBehavior? afterQuestion;

    public Response[]? lastQuestionResponses;

    public GameLocation()
        : this("Location", 1, 1, false)
    {
    }

    /// <summary>A location with a blank map of the given size in tiles: every tile has a floor and nothing that blocks.</summary>
    public GameLocation(string name, int widthInTiles, int heightInTiles, bool isOutdoors)
    {
        this.Name = name;
        this.IsOutdoors = isOutdoors;
        this.map = CreateBlankMap(name, widthInTiles, heightInTiles);
        this.mapPath.Value = "Maps\\" + name;
    }

    public string Name { get; set; }

    /// <summary>A unique name for a building interior, else the name.</summary>
    public string? uniqueName { get; set; }

    public string NameOrUniqueName => string.IsNullOrEmpty(this.uniqueName) ? this.Name : this.uniqueName;

    /// <summary>The players in this location.</summary>
    public IEnumerable<Farmer> farmers => Game1.getAllFarmers().Where(farmer => ReferenceEquals(farmer.currentLocation, this));

    public string locationContextId = "Default";

    /// <summary>A map with the stand-in's layers; the floor ("Back") has a tile everywhere, the others are empty.</summary>
    public static Map CreateBlankMap(string id, int widthInTiles, int heightInTiles)
    {
        var map = new Map(id);
        var size = new Size(Math.Max(1, widthInTiles), Math.Max(1, heightInTiles));
        foreach (string layerName in MapLayerNames)
            map.AddLayer(new Layer(layerName, size));
        Layer back = map.GetLayer("Back")!;
        for (int x = 0; x < size.Width; x++)
        {
            for (int y = 0; y < size.Height; y++)
                back.Tiles[x, y] = new Tile(0);
        }

        return map;
    }

    public string GetLocationContextId() => this.locationContextId;

    /// <summary>
    /// Reads a map property ("X Y") as a tile. The stand-in's xTile maps carry no map properties,
    /// so there is never one to read: false (an error when <paramref name="required"/>).
    /// </summary>
    public bool TryGetMapPropertyAs(string name, out Point parsed, bool required = false)
    {
        parsed = Point.Zero;
        if (required)
            throw new InvalidOperationException($"The map of '{this.NameOrUniqueName}' has no valid '{name}' property.");
        return false;
    }

    public bool isTileOnMap(int x, int y)
    {
        Layer? back = this.map?.Layers.Count > 0 ? this.map.Layers[0] : null;
        return back is not null && x >= 0 && y >= 0 && x < back.LayerWidth && y < back.LayerHeight;
    }

    public bool isTileOnMap(Point tile) => this.isTileOnMap(tile.X, tile.Y);

    public bool isTileOnMap(Vector2 tile) => this.isTileOnMap((int)tile.X, (int)tile.Y);

    /// <summary>A property of the tile at (x, y) of a layer (the tile's own, else its tile sheet entry's); null when it has none.</summary>
    public string? doesTileHaveProperty(int xTile, int yTile, string propertyName, string layerName)
    {
        Layer? layer = this.map?.GetLayer(layerName);
        if (layer is null || !this.isTileOnMap(xTile, yTile))
            return null;
        Tile? tile = layer.Tiles[xTile, yTile];
        if (tile is null)
            return null;
        if (tile.Properties.TryGetValue(propertyName, out var value) || tile.TileIndexProperties.TryGetValue(propertyName, out value))
            return value.ToString();
        return null;
    }

    public void addCharacter(NPC character)
    {
        character.currentLocation = this;
        this.characters.Add(character);
    }

    public Furniture? GetFurnitureAt(Vector2 tile)
    {
        var point = new Point((int)tile.X * 64 + 32, (int)tile.Y * 64 + 32);
        return this.furniture.FirstOrDefault(f => f.boundingBox.Value.Contains(point));
    }

    /// <summary>The building covering the tile, if any.</summary>
    public Building? getBuildingAt(Vector2 tile) => this.buildings.FirstOrDefault(building => building.occupiesTile(tile));

    /// <summary>The first warp players can take.</summary>
    public Warp? GetFirstPlayerWarp() => this.warps.FirstOrDefault(warp => !warp.npcOnly.Value);

    /// <summary>The tile of this location's warp to the named location; (-1, -1) when there is none.</summary>
    public Point getWarpPointTo(string location, Character? character = null)
    {
        foreach (Warp warp in this.warps)
        {
            if (string.Equals(warp.TargetName, location, StringComparison.OrdinalIgnoreCase))
                return new Point(warp.X, warp.Y);
        }

        foreach (var door in this.doors)
        {
            if (string.Equals(door.Value, location, StringComparison.OrdinalIgnoreCase))
                return door.Key;
        }

        return new Point(-1, -1);
    }

    /// <summary>The warp a door leads through: into the location the door names, one tile in from that location's way back here.</summary>
    public Warp? getWarpFromDoor(Point door, Character? character = null)
    {
        if (!this.doors.TryGetValue(door, out string? target) || Game1.getLocationFromName(target) is not { } inside)
            return null;
        Point back = inside.getWarpPointTo(this.NameOrUniqueName, character);
        if (back.X < 0)
            return null;
        return new Warp(door.X, door.Y, inside.NameOrUniqueName, back.X, back.Y - 1, false);
    }

    /// <summary>The warp (or door) the box stands on, if any.</summary>
    public Warp? isCollidingWithWarpOrDoor(Rectangle position, Character? character = null)
    {
        foreach (Warp warp in this.warps)
        {
            if (!(warp.npcOnly.Value && character is Farmer) && position.Intersects(new Rectangle(warp.X * 64, warp.Y * 64, 64, 64)))
                return warp;
        }

        foreach (var door in this.doors)
        {
            if (position.Intersects(new Rectangle(door.Key.X * 64, door.Key.Y * 64, 64, 64)))
                return this.getWarpFromDoor(door.Key, character);
        }

        return null;
    }

    /// <summary>
    /// The box collides with something solid: the map's edge, a tile of the "Buildings" layer, a
    /// placed object, furniture or a building; a moving character also collides with the
    /// players unless it passes through them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool isCollidingPosition(Rectangle position, xTile.Dimensions.Rectangle viewport, bool isFarmer, int damagesFarmer, bool glider, Character? character, bool pathfinding = false, bool projectile = false, bool ignoreCharacterRequirement = false, bool skipCollisionEffects = false)
    {
        int left = position.Left / 64;
        int top = position.Top / 64;
        int right = (position.Right - 1) / 64;
        int bottom = (position.Bottom - 1) / 64;
        if (position.Left < 0 || position.Top < 0)
            return true;
        Layer? buildingsLayer = this.map?.GetLayer("Buildings");
        for (int x = left; x <= right; x++)
        {
            for (int y = top; y <= bottom; y++)
            {
                if (!this.isTileOnMap(x, y))
                    return true;
                if (!glider && buildingsLayer?.Tiles[x, y] is { } tile
                    && !tile.Properties.ContainsKey("Passable") && !tile.TileIndexProperties.ContainsKey("Passable"))
                    return true;
                if (this.objects.TryGetValue(new Vector2(x, y), out Object? obj) && obj is not null)
                    return true;
                foreach (Building building in this.buildings)
                {
                    if (building.occupiesTile(new Vector2(x, y)) && building.getPointForHumanDoor() != new Point(x, y))
                        return true;
                }
            }
        }

        foreach (Furniture item in this.furniture)
        {
            if (item.boundingBox.Value.Intersects(position))
                return true;
        }

        if (!pathfinding && character is NPC npc && !npc.farmerPassesThrough)
        {
            foreach (Farmer farmer in this.farmers)
            {
                if (farmer.GetBoundingBox().Intersects(position))
                    return true;
            }
        }

        return false;
    }

    /// <summary>The box collides with nothing the map or placed things put there.</summary>
    public bool isTilePassable(Rectangle nextPosition, xTile.Dimensions.Rectangle viewport)
    {
        return !this.isCollidingPosition(nextPosition, viewport, false, 0, false, null, true);
    }

    /// <summary>An item could be placed on the tile: on the map, no wall, and nothing placed or standing there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanItemBePlacedHere(Vector2 tile, bool itemIsPassable = false, CollisionMask collisionMask = CollisionMask.All, CollisionMask ignorePassables = ~CollisionMask.Objects, bool useFarmerTile = false, bool ignorePassablesExactly = false)
    {
        int x = (int)tile.X;
        int y = (int)tile.Y;
        if (!this.isTileOnMap(x, y))
            return false;
        if (collisionMask.HasFlag(CollisionMask.Buildings)
            && this.doesTileHaveProperty(x, y, "Passable", "Buildings") is null && this.map.GetLayer("Buildings")?.Tiles[x, y] is not null)
            return false;
        return !this.IsTileOccupiedBy(tile, itemIsPassable ? collisionMask & ~(CollisionMask.Characters | CollisionMask.Farmers) : collisionMask);
    }

    /// <summary>Something of the mask stands on the tile: a building, an object, furniture, a character or a player.</summary>
    public bool IsTileOccupiedBy(Vector2 tile, CollisionMask collisionMask = CollisionMask.All)
    {
        if (collisionMask.HasFlag(CollisionMask.Buildings) && this.getBuildingAt(tile) is not null)
            return true;
        if (collisionMask.HasFlag(CollisionMask.Objects) && this.objects.ContainsKey(tile))
            return true;
        if (collisionMask.HasFlag(CollisionMask.Furniture) && this.GetFurnitureAt(tile) is not null)
            return true;
        var tileBox = new Rectangle((int)tile.X * 64, (int)tile.Y * 64, 64, 64);
        return (collisionMask.HasFlag(CollisionMask.Characters) && this.characters.Any(npc => npc.GetBoundingBox().Intersects(tileBox)))
            || (collisionMask.HasFlag(CollisionMask.Farmers) && this.farmers.Any(farmer => farmer.GetBoundingBox().Intersects(tileBox)));
    }

    /// <summary>
    /// The player acts on a tile: a character standing there, then an object, furniture, a
    /// building, then a door (which leads inside). Returns true when something handled it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool checkAction(Location tileLocation, xTile.Dimensions.Rectangle viewport, Farmer who)
    {
        var tile = new Vector2(tileLocation.X, tileLocation.Y);
        var tileBox = new Rectangle(tileLocation.X * 64, tileLocation.Y * 64, 64, 64);
        foreach (NPC npc in this.characters.ToList())
        {
            if (npc.GetBoundingBox().Intersects(tileBox) && npc.checkAction(who, this))
                return true;
        }

        if (this.objects.TryGetValue(tile, out Object? obj)
            && (obj.checkForAction(who) || (who.ActiveObject is { } held && obj.performObjectDropInAction(held, false, who))))
            return true;
        if (this.terrainFeatures.TryGetValue(tile, out var feature) && feature.performUseAction(tile))
            return true;
        if (this.GetFurnitureAt(tile) is { } item && item.checkForAction(who))
            return true;
        foreach (Building building in this.buildings)
        {
            if (building.occupiesTile(tile) && building.doAction(tile, who))
                return true;
        }

        var door = new Point(tileLocation.X, tileLocation.Y);
        if (this.getWarpFromDoor(door, who) is { } warp)
        {
            Game1.warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY, who.FacingDirection);
            return true;
        }

        return false;
    }

    /// <summary>A tool hits a tile: an object there may come off it (and drop as an item on the ground).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool performToolAction(Tool t, int tileX, int tileY)
    {
        var tile = new Vector2(tileX, tileY);
        if (!this.objects.TryGetValue(tile, out Object? obj))
            return false;
        if (!obj.performToolAction(t))
            return false;
        this.objects.Remove(tile);
        // A stone broken in the mines drops what the mine gives for it, not itself.
        if (this is StardewValley.Locations.MineShaft mine && obj.Name == "Stone" && t.getLastFarmerToUse() is { } miner)
            mine.checkStoneForItems(obj.ItemId, tileX, tileY, miner);
        else
            Game1.createItemDebris(obj, tile * 64f + new Vector2(32f), -1, this);
        return true;
    }

    /// <summary>
    /// Damages the monsters in the area: each takes a damage between the bounds; those left
    /// without health are removed and drop their items. Returns true when one was hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool damageMonster(Rectangle areaOfEffect, int minDamage, int maxDamage, bool isBomb, float knockBackModifier, int addedPrecision, float critChance, float critMultiplier, bool triggerMonsterInvincibleTimer, Farmer who, bool isProjectile = false)
    {
        bool hit = false;
        foreach (Monster monster in this.characters.OfType<Monster>().ToList())
        {
            if (!monster.TakesDamageFromHitbox(areaOfEffect))
                continue;
            hit = true;
            int damage = Game1.random.Next(Math.Min(minDamage, maxDamage), Math.Max(minDamage, maxDamage) + 1);
            if (Game1.random.NextDouble() < critChance)
                damage = (int)(damage * critMultiplier);
            monster.Health -= Math.Max(1, damage);
            if (monster.ShouldMonsterBeRemoved())
            {
                this.characters.Remove(monster);
                this.monsterDrop(monster, monster.StandingPixel.X, monster.StandingPixel.Y, who);
            }
        }

        return hit;
    }

    /// <summary>A defeated monster drops its items at pixel (x, y); the stand-in's monsters carry theirs in <see cref="Monster"/>'s mod data "drops" (qualified ids, comma-separated).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void monsterDrop(Monster monster, int x, int y, Farmer who)
    {
        if (!monster.modData.TryGetValue("drops", out string? drops))
            return;
        foreach (string id in drops.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (ItemRegistry.Create(id, allowNull: true) is { } item)
                Game1.createItemDebris(item, new Vector2(x, y), -1, this);
        }
    }

    /// <summary>Plays a sound at the location (recorded by <see cref="Game1.playSound(string, int?)"/>).</summary>
    public void playSound(string audioName)
    {
        Game1.playSound(audioName);
    }

    /// <summary>"Yes" and "No" answers.</summary>
    public Response[] createYesNoResponses()
    {
        return new[] { new Response("Yes", "Yes"), new Response("No", "No") };
    }

    /// <summary>Asks the player a question; <see cref="answerDialogue"/> runs the behavior with the chosen answer.</summary>
    public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior, NPC? speaker = null)
    {
        this.afterQuestion = afterDialogueBehavior;
        this.lastQuestionResponses = answerChoices;
        Game1.activeClickableMenu = new DialogueBox(question, answerChoices);
        Game1.dialogueUp = true;
    }

    /// <summary>The player answers the open question. Returns true when a question was waiting.</summary>
    public bool answerDialogue(Response answer)
    {
        var behavior = this.afterQuestion;
        this.afterQuestion = null;
        this.lastQuestionResponses = null;
        if (Game1.activeClickableMenu is DialogueBox)
            Game1.exitActiveMenu();
        Game1.dialogueUp = false;
        if (behavior is null)
            return false;
        behavior(Game1.player, answer.responseKey);
        return true;
    }

    /// <summary>Called when the player arrives: the stand-in has no per-entry map state to reset, so nothing changes.</summary>
    public virtual void resetForPlayerEntry()
    {
    }

    /// <summary>Called before the player leaves: the player's own movement stops.</summary>
    public virtual void cleanupBeforePlayerExit()
    {
        Game1.player?.Halt();
    }

    /// <summary>One update of the location: its characters move and its items on the ground wait to be picked up.</summary>
    public virtual void UpdateWhenCurrentLocation(GameTime time)
    {
        foreach (NPC npc in this.characters.ToList())
        {
            if (ReferenceEquals(npc.currentLocation, this) || npc.currentLocation is null)
                npc.update(time, this);
        }
    }

    public override string ToString() => this.NameOrUniqueName;
}
