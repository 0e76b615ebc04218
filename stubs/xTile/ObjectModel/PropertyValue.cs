// Stand-in for the xTile map library: a map/tile property value (kept as text) and the property collection.
namespace xTile.ObjectModel;

public sealed class PropertyValue
{
    private readonly string value;

    public PropertyValue(string value)
    {
        this.value = value ?? "";
    }

    public static implicit operator PropertyValue(string value) => new(value);

    public static implicit operator string(PropertyValue value) => value.value;

    public override string ToString() => this.value;
}

/// <summary>Named properties of a tile.</summary>
public interface IPropertyCollection : IDictionary<string, PropertyValue>
{
}

public sealed class PropertyCollection : Dictionary<string, PropertyValue>, IPropertyCollection
{
}
