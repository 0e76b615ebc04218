// Stand-in for the game (StardewValley): helpers over the world (locations, characters, inventories, time, festivals).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Menus;

namespace StardewValley;

public static partial class Utility
{
    /// <summary>Festival days of the calendar (none unless the host adds some), and the passive festivals' days.</summary>
    public static readonly HashSet<(Season Season, int Day)> FestivalDays = new();

    public static readonly HashSet<(Season Season, int Day)> PassiveFestivalDays = new();

    public static bool isFestivalDay(int day, Season season, string? locationContext = null)
    {
        return FestivalDays.Contains((season, day));
    }

    public static bool IsPassiveFestivalDay(int day, Season season, string? locationContext)
    {
        return PassiveFestivalDays.Contains((season, day));
    }

    /// <summary>A time of day (HHMM) plus some minutes, as HHMM.</summary>
    public static int ModifyTime(int timestamp, int minutesToAdd)
    {
        int minutes = timestamp / 100 * 60 + timestamp % 100 + minutesToAdd;
        return minutes / 60 * 100 + minutes % 60;
    }

    /// <summary>Calls <paramref name="action"/> on every location (building interiors too) until it returns false.</summary>
    public static void ForEachLocation(Func<GameLocation, bool> action, bool includeInteriors = true, bool includeGenerated = false)
    {
        foreach (GameLocation location in Game1.locations.ToList())
        {
            if (!action(location))
                return;
            if (!includeInteriors)
                continue;
            foreach (var building in location.buildings.ToList())
            {
                if (building.GetIndoors() is { } indoors && !action(indoors))
                    return;
            }
        }
    }

    /// <summary>Every character other than the players, in every location.</summary>
    public static List<NPC> getAllCharacters()
    {
        var all = new List<NPC>();
        ForEachLocation(location =>
        {
            all.AddRange(location.characters);
            return true;
        });
        return all;
    }

    /// <summary>Every villager, in every location.</summary>
    public static List<NPC> getAllVillagers()
    {
        return getAllCharacters().Where(npc => npc.IsVillager).ToList();
    }

    /// <summary>The pixel (x, y) is within <paramref name="tileRadius"/> tiles of the player.</summary>
    public static bool withinRadiusOfPlayer(int x, int y, int tileRadius, Farmer f)
    {
        Point standing = f.StandingPixel;
        return Math.Abs(x - standing.X) <= tileRadius * 64 && Math.Abs(y - standing.Y) <= tileRadius * 64;
    }

    /// <summary>The player can place the item on the tile at pixel (x, y): an object, on a free tile of the player's location (the stand-in has no reach limit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool playerCanPlaceItemHere(GameLocation location, Item item, int x, int y, Farmer f, bool show_error = false)
    {
        if (location is null || item is not Object || f is null)
            return false;
        var tile = new Vector2(x / 64, y / 64);
        if (!ReferenceEquals(location, f.currentLocation))
            return false;
        return location.CanItemBePlacedHere(tile);
    }

    /// <summary>
    /// Puts the item into the list: onto stacks it can join, then into an empty slot, then a new
    /// slot while the list is under <paramref name="listMaxSpace"/> (-1: no limit). Returns what
    /// did not fit (null when all went in).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item? addItemToThisInventoryList(Item i, IList<Item> list, int listMaxSpace = -1)
    {
        if (i is null)
            return null;
        foreach (Item slot in list)
        {
            if (slot is null || !slot.canStackWith(i))
                continue;
            i.Stack = slot.addToStack(i);
            if (i.Stack <= 0)
                return null;
        }

        for (int index = 0; index < list.Count; index++)
        {
            if (list[index] is null)
            {
                list[index] = i;
                return null;
            }
        }

        if (listMaxSpace < 0 || list.Count < listMaxSpace)
        {
            list.Add(i);
            return null;
        }

        return i;
    }

    /// <summary>
    /// Puts the item into one slot of the list: an empty slot takes it, a stack it can join takes
    /// what fits, another item is swapped out. Returns what the slot gave back (null for nothing).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item? addItemToInventory(Item item, int position, IList<Item> items, ItemGrabMenu.behaviorOnItemSelect? onAddFunction = null)
    {
        if (position < 0 || position >= items.Count)
            return item;
        Item? current = items[position];
        if (current is null)
        {
            items[position] = item;
            onAddFunction?.Invoke(item, Game1.player);
            return null;
        }

        if (current.canStackWith(item))
        {
            item.Stack = current.addToStack(item);
            onAddFunction?.Invoke(current, Game1.player);
            return item.Stack > 0 ? item : null;
        }

        items[position] = item;
        onAddFunction?.Invoke(item, Game1.player);
        return current;
    }
}
