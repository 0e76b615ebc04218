// Stand-in for the game's network-sync library (Netcode): the base of a synchronized field, which here just holds its value.
namespace Netcode;

/// <summary>A field that holds one value. There is no network here, so reading gives back what was last written.</summary>
public abstract class NetFieldBase<T, TSelf> where TSelf : NetFieldBase<T, TSelf>
{
    private T value;

    protected NetFieldBase()
    {
        this.value = default!;
    }

    protected NetFieldBase(T value)
    {
        this.value = value;
    }

    public T Value
    {
        get => this.value;
        set => this.value = value;
    }

    public static implicit operator T(NetFieldBase<T, TSelf> field)
    {
        return field.Value;
    }

    public override string? ToString()
    {
        return this.value?.ToString();
    }
}
