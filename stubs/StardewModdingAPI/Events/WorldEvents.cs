// Stand-in for the game's mod loader (SMAPI): the world events (objects, furniture, terrain features or buildings of a location changed).
using Microsoft.Xna.Framework;
using StardewValley;

namespace StardewModdingAPI.Events;

public sealed class WorldEvents
{
    private readonly EventRaiser raiser;

    internal WorldEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<ObjectListChangedEventArgs>? ObjectListChanged;
    public event EventHandler<FurnitureListChangedEventArgs>? FurnitureListChanged;
    public event EventHandler<TerrainFeatureListChangedEventArgs>? TerrainFeatureListChanged;
    public event EventHandler<LargeTerrainFeatureListChangedEventArgs>? LargeTerrainFeatureListChanged;
    public event EventHandler<BuildingListChangedEventArgs>? BuildingListChanged;

    public void RaiseObjectListChanged(GameLocation location, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> added, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> removed)
        => this.raiser.Raise(nameof(this.ObjectListChanged), this.ObjectListChanged, this, new ObjectListChangedEventArgs(location, added, removed));
    public void RaiseFurnitureListChanged(GameLocation location) => this.raiser.Raise(nameof(this.FurnitureListChanged), this.FurnitureListChanged, this, new FurnitureListChangedEventArgs(location));
    public void RaiseTerrainFeatureListChanged(GameLocation location) => this.raiser.Raise(nameof(this.TerrainFeatureListChanged), this.TerrainFeatureListChanged, this, new TerrainFeatureListChangedEventArgs(location));
    public void RaiseLargeTerrainFeatureListChanged(GameLocation location) => this.raiser.Raise(nameof(this.LargeTerrainFeatureListChanged), this.LargeTerrainFeatureListChanged, this, new LargeTerrainFeatureListChangedEventArgs(location));
    public void RaiseBuildingListChanged(GameLocation location) => this.raiser.Raise(nameof(this.BuildingListChanged), this.BuildingListChanged, this, new BuildingListChangedEventArgs(location));
}

/// <summary>
/// Lacks IsCurrentLocation, which SMAPI's args carry.
/// </summary>
public sealed class ObjectListChangedEventArgs : EventArgs
{
    public ObjectListChangedEventArgs(GameLocation location, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> added, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> removed)
    {
        this.Location = location;
        this.Added = added.ToArray();
        this.Removed = removed.ToArray();
    }

    public GameLocation Location { get; }

    /// <summary>Objects placed, by tile.</summary>
    public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Added { get; }

    /// <summary>Objects taken away, by tile.</summary>
    public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Removed { get; }
}

/// <summary>
/// Only the location is passed in this stub; in SMAPI this args class and the three below also list
/// the Added and Removed furniture, terrain features or buildings, and IsCurrentLocation.
/// </summary>
public sealed class FurnitureListChangedEventArgs : EventArgs
{
    public FurnitureListChangedEventArgs(GameLocation location)
    {
        this.Location = location;
    }

    public GameLocation Location { get; }
}

public sealed class TerrainFeatureListChangedEventArgs : EventArgs
{
    public TerrainFeatureListChangedEventArgs(GameLocation location)
    {
        this.Location = location;
    }

    public GameLocation Location { get; }
}

public sealed class LargeTerrainFeatureListChangedEventArgs : EventArgs
{
    public LargeTerrainFeatureListChangedEventArgs(GameLocation location)
    {
        this.Location = location;
    }

    public GameLocation Location { get; }
}

public sealed class BuildingListChangedEventArgs : EventArgs
{
    public BuildingListChangedEventArgs(GameLocation location)
    {
        this.Location = location;
    }

    public GameLocation Location { get; }
}
