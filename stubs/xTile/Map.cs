// Stand-in for the xTile map library: a map made of named layers of tiles.
using xTile.Layers;

namespace xTile;

public sealed class Map
{
    private readonly List<Layer> layers = new();

    public Map(string id)
    {
        this.Id = id;
    }

    public string Id { get; }

    /// <summary>The layers in the order they were added.</summary>
    public IReadOnlyList<Layer> Layers => this.layers;

    public void AddLayer(Layer layer)
    {
        if (this.GetLayer(layer.Id) is not null)
            throw new ArgumentException($"The map '{this.Id}' already has a layer named '{layer.Id}'.", nameof(layer));
        this.layers.Add(layer);
    }

    /// <summary>Finds a layer by its name (exact match), or null.</summary>
    public Layer? GetLayer(string layerId)
    {
        return this.layers.FirstOrDefault(layer => string.Equals(layer.Id, layerId, StringComparison.Ordinal));
    }
}
