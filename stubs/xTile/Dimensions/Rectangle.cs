// Stand-in for the xTile map library: a rectangle (xTile.Dimensions.Rectangle), the type of the game's viewport.
namespace xTile.Dimensions;

public struct Rectangle
{
    public Location Location;
    public Size Size;

    public Rectangle(int x, int y, int width, int height)
    {
        this.Location = new Location(x, y);
        this.Size = new Size(width, height);
    }

    public int X
    {
        get => this.Location.X;
        set => this.Location.X = value;
    }

    public int Y
    {
        get => this.Location.Y;
        set => this.Location.Y = value;
    }

    public int Width
    {
        get => this.Size.Width;
        set => this.Size.Width = value;
    }

    public int Height
    {
        get => this.Size.Height;
        set => this.Size.Height = value;
    }

    public override string ToString() => $"{{X:{this.X} Y:{this.Y} Width:{this.Width} Height:{this.Height}}}";
}
