// Stand-in for the game's network-sync library (Netcode): the simple value fields (int, float, bool, string, enum, reference, vector, colour, point, rectangle), each holding its value.
using Microsoft.Xna.Framework;

namespace Netcode;

public sealed class NetInt : NetFieldBase<int, NetInt>
{
    public NetInt() { }
    public NetInt(int value) : base(value) { }
}

public sealed class NetFloat : NetFieldBase<float, NetFloat>
{
    public NetFloat() { }
    public NetFloat(float value) : base(value) { }
}

public sealed class NetBool : NetFieldBase<bool, NetBool>
{
    public NetBool() { }
    public NetBool(bool value) : base(value) { }
}

public sealed class NetString : NetFieldBase<string?, NetString>
{
    public NetString() { }
    public NetString(string? value) : base(value) { }
}

public sealed class NetEnum<T> : NetFieldBase<T, NetEnum<T>> where T : struct, Enum
{
    public NetEnum() { }
    public NetEnum(T value) : base(value) { }
}

/// <summary>An enum field that may hold no value.</summary>
public sealed class NetNullableEnum<T> : NetFieldBase<T?, NetNullableEnum<T>> where T : struct, Enum
{
    public NetNullableEnum() { }
    public NetNullableEnum(T? value) : base(value) { }
}

/// <summary>A field holding a reference to an object (or null).</summary>
public sealed class NetRef<T> : NetFieldBase<T?, NetRef<T>> where T : class
{
    public NetRef() { }
    public NetRef(T? value) : base(value) { }
}

public sealed class NetVector2 : NetFieldBase<Vector2, NetVector2>
{
    public NetVector2() { }
    public NetVector2(Vector2 value) : base(value) { }
}

public sealed class NetColor : NetFieldBase<Color, NetColor>
{
    public NetColor() { }
    public NetColor(Color value) : base(value) { }
}

public sealed class NetPoint : NetFieldBase<Point, NetPoint>
{
    public NetPoint() { }
    public NetPoint(Point value) : base(value) { }
}

public sealed class NetRectangle : NetFieldBase<Rectangle, NetRectangle>
{
    public NetRectangle() { }
    public NetRectangle(Rectangle value) : base(value) { }
}
