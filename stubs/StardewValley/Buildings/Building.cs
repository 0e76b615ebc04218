// Stand-in for the game (StardewValley): a building on a location's map, which may have an interior location.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Buildings;

public class Building
{
    public readonly NetString buildingType = new(string.Empty);
    public readonly NetInt tileX = new();
    public readonly NetInt tileY = new();
    public readonly NetInt tilesWide = new(1);
    public readonly NetInt tilesHigh = new(1);

    /// <summary>The door tile, relative to the building's top-left tile.</summary>
    public readonly NetPoint humanDoor = new(new Point(-1, -1));

    /// <summary>The interior, if any.</summary>
    public readonly NetRef<GameLocation> indoors = new();

    /// <summary>The tint the building is drawn with.</summary>
    public Color color = Color.White;

    public Building()
    {
    }

    public Building(string type, Vector2 tile, int tilesWide, int tilesHigh)
    {
        this.buildingType.Value = type;
        this.tileX.Value = (int)tile.X;
        this.tileY.Value = (int)tile.Y;
        this.tilesWide.Value = tilesWide;
        this.tilesHigh.Value = tilesHigh;
    }

    public bool HasIndoors() => this.indoors.Value is not null;

    public GameLocation? GetIndoors() => this.indoors.Value;

    /// <summary>The door's tile on the outer map.</summary>
    public Point getPointForHumanDoor()
    {
        return new Point(this.tileX.Value + this.humanDoor.Value.X, this.tileY.Value + this.humanDoor.Value.Y);
    }

    /// <summary>The building covers the tile.</summary>
    public bool occupiesTile(Vector2 tile)
    {
        return tile.X >= this.tileX.Value && tile.X < this.tileX.Value + this.tilesWide.Value
            && tile.Y >= this.tileY.Value && tile.Y < this.tileY.Value + this.tilesHigh.Value;
    }

    /// <summary>An action on one of the building's tiles. Returns true when handled.</summary>
    public virtual bool doAction(Vector2 tileLocation, Farmer who)
    {
        return false;
    }

    /// <summary>The building's update when a new day starts (nothing for a plain building).</summary>
    public virtual void dayUpdate(int dayOfMonth)
    {
    }
}
