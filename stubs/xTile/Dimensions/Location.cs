// Stand-in for the xTile map library: a point in pixels or tiles (xTile.Dimensions.Location).
namespace xTile.Dimensions;

public struct Location
{
    public int X;
    public int Y;

    public Location(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }

    public override string ToString() => $"({this.X}, {this.Y})";
}
