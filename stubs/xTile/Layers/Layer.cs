// Stand-in for the xTile map library: one named layer of a map, a grid of tiles (empty cells are null).
using xTile.Dimensions;
using xTile.Tiles;

namespace xTile.Layers;

public sealed class Layer
{
    public Layer(string id, Size layerSize)
    {
        if (layerSize.Width < 0 || layerSize.Height < 0)
            throw new ArgumentOutOfRangeException(nameof(layerSize));
        this.Id = id;
        this.LayerWidth = layerSize.Width;
        this.LayerHeight = layerSize.Height;
        this.Tiles = new TileArray(layerSize.Width, layerSize.Height);
    }

    public string Id { get; }

    /// <summary>Width in tiles.</summary>
    public int LayerWidth { get; }

    /// <summary>Height in tiles.</summary>
    public int LayerHeight { get; }

    public TileArray Tiles { get; }
}
