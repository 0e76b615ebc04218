// Stand-in for the game (StardewValley): the route between locations (a list of location names joined by warps).
namespace StardewValley.Pathfinding;

public static class WarpPathfindingCache
{
    /// <summary>Location names routed as if they were another location.</summary>
    public static readonly Dictionary<string, string> OverrideTargetNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Locations a route never passes through.</summary>
    public static readonly HashSet<string> IgnoreLocationNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The shortest chain of location names from start to end following each location's warps,
    /// doors and building entrances (start and end included), or null when they are not connected.
    /// </summary>
    public static string[]? GetLocationRoute(string startingLocation, string endingLocation, Gender gender)
    {
        if (string.IsNullOrEmpty(startingLocation) || string.IsNullOrEmpty(endingLocation))
            return null;
        if (startingLocation.Equals(endingLocation, StringComparison.OrdinalIgnoreCase))
            return new[] { startingLocation };

        var previous = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) { [startingLocation] = null };
        var open = new Queue<string>();
        open.Enqueue(startingLocation);
        while (open.Count > 0)
        {
            string name = open.Dequeue();
            GameLocation? location = Game1.getLocationFromName(name);
            if (location is null)
                continue;

            IEnumerable<string> exits = location.warps.Select(warp => warp.TargetName)
                .Concat(location.doors.Values)
                .Concat(location.buildings.Select(building => building.GetIndoors()?.NameOrUniqueName).OfType<string>());
            foreach (string exit in exits)
            {
                string target = OverrideTargetNames.TryGetValue(exit, out string? overridden) ? overridden : exit;
                if (IgnoreLocationNames.Contains(target) || previous.ContainsKey(target))
                    continue;
                previous[target] = name;
                if (target.Equals(endingLocation, StringComparison.OrdinalIgnoreCase))
                {
                    var route = new List<string>();
                    for (string? step = target; step is not null; step = previous[step])
                        route.Add(step);
                    route.Reverse();
                    return route.ToArray();
                }

                open.Enqueue(target);
            }
        }

        return null;
    }
}
