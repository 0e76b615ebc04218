// Stand-in for the xTile map library: a width and height (xTile.Dimensions.Size), used to build layers.
namespace xTile.Dimensions;

public struct Size
{
    public int Width;
    public int Height;

    public Size(int width, int height)
    {
        this.Width = width;
        this.Height = height;
    }

    public override string ToString() => $"{this.Width}x{this.Height}";
}
