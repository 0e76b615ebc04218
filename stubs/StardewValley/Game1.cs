// Stand-in for the game (StardewValley): the game's world state (player, locations, date and time, weather, menus, messages, sounds).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Menus;

namespace StardewValley;

public partial class Game1
{
    /// <summary>Facing directions.</summary>
    public const int up = 0;
    public const int right = 1;
    public const int down = 2;
    public const int left = 3;

    /// <summary>The local player.</summary>
    public static Farmer player = null!;

    /// <summary>The host player (the local player in single player).</summary>
    public static Farmer? MasterPlayer => player;

    /// <summary>Every location of the world (building interiors are found through their buildings).</summary>
    public static IList<GameLocation> locations = new List<GameLocation>();

    /// <summary>The location the local player is in.</summary>
    public static GameLocation currentLocation = null!;

    public static IClickableMenu? activeClickableMenu;

    /// <summary>Menus always on screen (the HUD's).</summary>
    public static readonly List<IClickableMenu> onScreenMenus = new();

    public static readonly List<HUDMessage> hudMessages = new();

    public static readonly List<DelayedAction> delayedActions = new();

    /// <summary>Every sound played, in order (the stand-in plays none).</summary>
    public static readonly List<string> soundsPlayed = new();

    public static Random random = new();

    public static ulong uniqueIDForThisGame;

    /// <summary>The farm map type.</summary>
    public static int whichFarm;

    /// <summary>The calendar: year, season and day of month; time of day as HHMM.</summary>
    public static int year = 1;

    public static Season season = Season.Spring;

    public static int dayOfMonth = 1;

    public static int timeOfDay = 600;

    /// <summary>Update ticks since the game started (60 a second).</summary>
    public static int ticks;

    public static GameTime currentGameTime = new();

    /// <summary>Weather.</summary>
    public static bool isRaining;

    public static bool isSnowing;

    public static bool isLightning;

    public static bool isDebrisWeather;

    public static bool isGreenRain;

    public static int weatherIcon;

    public static bool isTimePaused;

    public static bool paused;

    public static bool eventUp;

    public static bool freezeControls;

    public static Event? CurrentEvent;

    /// <summary>An overnight farm event in progress (the stand-in has none).</summary>
    public static object? farmEvent;

    /// <summary>Other players are connected (never in the stand-in unless the host sets it).</summary>
    public static bool IsMultiplayer { get; set; }

    public static WorldDate Date => new(year, season, dayOfMonth);

    /// <summary>The season's name in lower case ("spring"...).</summary>
    public static string currentSeason => season.ToString().ToLowerInvariant();

    /// <summary>Plays a sound: the stand-in has no audio, so the sound is only recorded in <see cref="soundsPlayed"/>.</summary>
    public static void playSound(string cueName, int? pitch = null)
    {
        if (!string.IsNullOrEmpty(cueName))
            soundsPlayed.Add(cueName);
    }

    /// <summary>Shows a message on the HUD; it is also printed as "[hud] TEXT", since the placeholder fonts draw blanks.</summary>
    public static void addHUDMessage(HUDMessage message)
    {
        hudMessages.Add(message);
        Console.WriteLine($"[hud] {message.message}");
    }

    /// <summary>Today is a festival day.</summary>
    public static bool isFestival() => Utility.isFestivalDay(dayOfMonth, season);

    /// <summary>The clock runs: no menu or event pauses it.</summary>
    public static bool shouldTimePass(bool ignore_multiplayer = false)
    {
        return !paused && !isTimePaused && !eventUp && !freezeControls && activeClickableMenu is null;
    }

    /// <summary>The farmhands of the other players who are connected, by player id.</summary>
    public static readonly Dictionary<long, Farmer> otherFarmers = new();

    public static IEnumerable<Farmer> getAllFarmers()
    {
        if (player is not null)
            yield return player;
        foreach (Farmer farmhand in otherFarmers.Values)
            yield return farmhand;
    }

    public static Farmer? GetPlayer(long id, bool onlyOnline = false)
    {
        return getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == id);
    }

    /// <summary>A location by name (or a building interior by unique name); null when there is none.</summary>
    public static GameLocation? getLocationFromName(string name, bool isStructure = false)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        GameLocation? found = null;
        Utility.ForEachLocation(location =>
        {
            if (string.Equals(location.NameOrUniqueName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(location.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                found = location;
                return false;
            }

            return true;
        });
        return found;
    }

    public static Farm getFarm() => (Farm)getLocationFromName("Farm")!;

    /// <summary>A character (other than the players) by name, in any location.</summary>
    public static NPC? getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false)
    {
        return Utility.getAllCharacters().FirstOrDefault(npc =>
            string.Equals(npc.Name, name, StringComparison.Ordinal)
            && (!mustBeVillager || npc.IsVillager)
            && (includeEventActors || !npc.EventActor));
    }

    /// <summary>Drops an item on the ground at a pixel position of a location (the player's by default).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Debris createItemDebris(Item item, Vector2 pixelOrigin, int direction, GameLocation? location = null, int groundLevel = -1, bool flopFish = false)
    {
        location ??= currentLocation;
        var debris = new Debris(item, pixelOrigin);
        location?.debris.Add(debris);
        return debris;
    }

    public static LocationRequest getLocationRequest(string locationName, bool isStructure = false)
    {
        GameLocation location = getLocationFromName(locationName, isStructure)
            ?? throw new ArgumentException($"There is no location named '{locationName}'.", nameof(locationName));
        return new LocationRequest(locationName, isStructure, location);
    }

    /// <summary>Moves the player to a tile of the requested location, then runs the request's OnWarp.</summary>
    public static void warpFarmer(LocationRequest locationRequest, int tileX, int tileY, int facingDirectionAfterWarp)
    {
        GameLocation from = player.currentLocation ?? locationRequest.Location;
        if (!ReferenceEquals(from, locationRequest.Location))
            from.cleanupBeforePlayerExit();
        player.currentLocation = locationRequest.Location;
        currentLocation = locationRequest.Location;
        player.setTileLocation(new Vector2(tileX, tileY));
        player.faceDirection(facingDirectionAfterWarp);
        player.Halt();
        locationRequest.Location.resetForPlayerEntry();
        locationRequest.Warped();
        StandInWorld.OnPlayerWarped(from, locationRequest.Location);
    }

    public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirectionAfterWarp)
    {
        warpFarmer(getLocationRequest(locationName), tileX, tileY, facingDirectionAfterWarp);
    }

    /// <summary>Moves a character to a tile of another location (or of its own).</summary>
    public static void warpCharacter(NPC character, GameLocation targetLocation, Vector2 position)
    {
        if (character.currentLocation is { } from && !ReferenceEquals(from, targetLocation))
            from.characters.Remove(character);
        if (!targetLocation.characters.Contains(character))
            targetLocation.addCharacter(character);
        character.currentLocation = targetLocation;
        character.setTileLocation(position);
        character.Halt();
    }

    public static void warpCharacter(NPC character, string targetLocationName, Point position)
    {
        GameLocation target = getLocationFromName(targetLocationName)
            ?? throw new ArgumentException($"There is no location named '{targetLocationName}'.", nameof(targetLocationName));
        warpCharacter(character, target, new Vector2(position.X, position.Y));
    }

    public static void warpCharacter(NPC character, string targetLocationName, Vector2 position)
    {
        warpCharacter(character, targetLocationName, new Point((int)position.X, (int)position.Y));
    }
}
