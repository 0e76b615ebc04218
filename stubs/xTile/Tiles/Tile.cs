// Stand-in for the xTile map library: a tile of a layer (its index in the tile sheet and its properties) and the grid of a layer's tiles.
using xTile.ObjectModel;

namespace xTile.Tiles;

public sealed class Tile
{
    public Tile(int tileIndex)
    {
        this.TileIndex = tileIndex;
    }

    /// <summary>The tile's index in its tile sheet.</summary>
    public int TileIndex { get; set; }

    /// <summary>Properties set on this tile of the map.</summary>
    public IPropertyCollection Properties { get; } = new PropertyCollection();

    /// <summary>Properties of the tile sheet's tile at this index.</summary>
    public IPropertyCollection TileIndexProperties { get; } = new PropertyCollection();
}

/// <summary>The tiles of a layer, addressed [x, y]; a cell with no tile holds null.</summary>
public sealed class TileArray
{
    private readonly Tile?[,] tiles;

    public TileArray(int width, int height)
    {
        this.tiles = new Tile?[width, height];
    }

    public Tile? this[int x, int y]
    {
        get => this.tiles[x, y];
        set => this.tiles[x, y] = value;
    }
}
